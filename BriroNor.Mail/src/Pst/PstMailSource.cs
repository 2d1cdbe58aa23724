using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;
using BriroNor.Core.Ndb;
using BriroNor.Core.Preview;
using BriroNor.Mail.Pdf;

namespace BriroNor.Mail.Pst;

/// <summary>
/// A Microsoft Exchange mailbox (<c>.pst</c>/<c>.ost</c>) as seen by the exporters.
///
/// It also reads the mail itself (<see cref="ReadDocument"/>): HTML or text bodies,
/// attachments and embedded messages.
/// </summary>
public sealed class PstMailSource : IMailSource, IPreviewSource, IDisposable
{
    /// <summary>
    /// Top-level mail is depth 0, so at most five nested levels of attached emails are kept; deeper
    /// ones are silently dropped.
    /// </summary>
    private const int MaxEmbeddingDepth = 5;

    private readonly PreviewSession _session;
    public IReadOnlyList<string> Warnings { get; } = Array.Empty<string>();

    private PstMailSource(PreviewSession session) => _session = session;

    public static PstMailSource Open(string path) => new(PreviewSession.OpenForConversion(path));

    public static bool IsPstFile(string path) =>
        path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".ost", StringComparison.OrdinalIgnoreCase);

    public string DisplayName => _session.RootFolder.Name;
    public PreviewFolder RootFolder => _session.RootFolder;

    public IReadOnlyList<uint> ItemIds(uint folderId) => _session.MessageNids(folderId);

    public List<PreviewItem> GetItems(uint folderId, int max = 5000, CancellationToken ct = default) =>
        _session.GetItems(folderId, max, ct);

    public PreviewDetail GetDetail(uint itemId) => _session.GetDetail(itemId);

    public MailDocument ReadDocument(uint itemId) =>
        ToDocument(_session.File.GetMessage(itemId), 0);

    private static MailDocument ToDocument(PstMessage m, int depth)
    {
        var props = m.Properties;
        // HTML wins; plain text is read only when there is no HTML, so a document never carries
        // both bodies.
        string? body = BodyExtractor.GetHtml(m);
        // The sender address falls back from the sent-representing SMTP address to the sender SMTP
        // address, the sent-representing email address, then the message's own sender email. The
        // date prefers client submit time over delivery time.
        var doc = new MailDocument
        {
            Subject = m.Subject,
            From = Person(props.GetString(PropIds.SentRepresentingName) ?? m.SenderName,
                          props.GetString(PropIds.SentRepresentingSmtpAddress) ?? props.GetString(PropIds.SenderSmtpAddress) ?? props.GetString(PropIds.SentRepresentingEmailAddress) ?? m.SenderEmail),
            Date = props.GetTime(PropIds.ClientSubmitTime) ?? m.DeliveryTime,
            Html = body,
            Text = body == null ? BodyExtractor.GetText(m) : null,
        };
        SetRecipients(doc, m);

        IList<PstAttachment>? atts;
        // An unreadable attachment table leaves the mail without attachments instead of failing
        // the whole message.
        try { atts = m.Attachments(); }
        catch (Exception ex) when (ex is PstFormatException or InvalidDataException) { atts = new List<PstAttachment>(); }

        foreach (var a in atts)
        {
            try
            {
                if (a.Method == AttachMethod.EmbeddedMessage)
                {
                    // A message inside the mail, not a file: keep it as an attached email rather
                    // than flattening it into the text.
                    if (depth < MaxEmbeddingDepth && a.EmbeddedMessage is { } inner)
                        doc.AttachedEmails.Add(ToDocument(inner, depth + 1));
                    continue;
                }

                // Falls back to the OLE object data when there is no plain data stream.
                byte[]? data = a.Data ?? a.ObjectData;
                if (data == null) continue; // nothing that can be written

                string name = a.FileName;
                string? cid = a.ContentId?.Trim('<', '>');
                // Example: content id "<img1>" is trimmed to "img1" and counts as inline when the
                // HTML contains "cid:IMG1", compared case-insensitively; OLE attachments are
                // always inline.
                bool inline = a.Method == AttachMethod.Ole
                              || (cid != null && body != null && body.Contains("cid:" + cid, StringComparison.OrdinalIgnoreCase));
                // Without a stored MIME type, MimeKit guesses one from the file name.
                doc.Attachments.Add(new DocumentAttachment(name, a.MimeType ?? MimeKit.MimeTypes.GetMimeType(name), data, cid, inline));
            }
            catch (Exception ex) when (ex is PstFormatException or InvalidDataException)
            {
                // One broken attachment doesn't cost the rest of the mail.
            }
        }

        return doc;
    }

    private static void SetRecipients(MailDocument doc, PstMessage m)
    {
        var to = new List<string>();
        var cc = new List<string>();
        foreach (var r in m.Recipients())
        {
            string person = Person(r.GetString(PropIds.DisplayName), r.GetString(PropIds.SmtpAddress) ?? r.GetString(PropIds.EmailAddress));
            // Recipients with neither a name nor a usable address are skipped.
            if (person.Length == 0) continue;
            // A recipient without a type property is treated as To.
            switch (r.GetInt32(PropIds.RecipientType) ?? MapiTypes.MAPI_TO)
            {
                case MapiTypes.MAPI_TO: to.Add(person); break;
                case MapiTypes.MAPI_CC: cc.Add(person); break;
                // Bcc and other recipient types are left out.
            }
        }

        // Only when no To or Cc recipient survived does the message's stored display string take
        // over, or an empty string.
        doc.To = to.Count > 0 ? string.Join("; ", to) : (m.Properties.GetString(PropIds.DisplayTo) ?? "");
        doc.Cc = cc.Count > 0 ? string.Join("; ", cc) : (m.Properties.GetString(PropIds.DisplayCc) ?? "");
    }

    /// <summary>"Name &lt;addr&gt;", with the address dropped when it is really an X500 DN.</summary>
    private static string Person(string? name, string? email)
    {
        name = name?.Trim();
        // An Exchange X500 address is noise to the reader.
        if (string.IsNullOrEmpty(email) || email.StartsWith("/O=", StringComparison.OrdinalIgnoreCase)) return name ?? "";
        return string.IsNullOrEmpty(name) || string.Equals(name, email, StringComparison.OrdinalIgnoreCase)
            ? email : $"{name} <{email}>";
    }

    public void Dispose() => _session.Dispose();
}

/// <summary>Values of PR_RECIPIENT_TYPE.</summary>
internal static class MapiTypes
{
    /// <summary>
    /// Only these two types are matched in SetRecipients; any other type is ignored.
    /// </summary>
    public const int MAPI_TO = 1;
    public const int MAPI_CC = 2;
}
