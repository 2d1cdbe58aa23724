/*
 * Converts a parsed MimeKit message into three shapes: PST message contents (properties,
 * recipients, attachments), list and detail preview rows, and a printable MailDocument. Every path
 * starts with BodyParts.Find, which walks the MIME tree once and picks the first plain and HTML
 * body parts, the first convertible winmail (TNEF) part and everything else as attachments. The
 * BodyParts value is disposed when each method returns, because it owns the converted TNEF message
 * whose attachment entities are read before that point. Attached messages are converted
 * recursively up to MaxEmbeddingDepth, and the same depth counter decides whether transport
 * headers are stored. Dates come from the Date header, the topmost Received header or a
 * caller-supplied fallback, in an order that differs per output.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Tnef;
using MimeKit.Utils;
using BriroNor.Core.Messaging;
using BriroNor.Core.Preview;
using BriroNor.Core.Ltp;
using BriroNor.Core.Writer;
using BriroNor.Mail.Pdf;

namespace BriroNor.Mail;

/// <summary>Converts MIME messages to PST message contents, preview rows and printable documents.</summary>
public static class MimeConverter
{
    /// <summary>
    /// Nested messages at this depth or deeper are stored as raw bytes instead of being converted.
    /// ToPst starts at depth 1 when headers are not kept, so that path allows one level fewer of
    /// conversion.
    /// </summary>
    private const int MaxEmbeddingDepth = 10;
    /// <summary>
    /// 65001 is the Windows code page for UTF-8. It matches the UTF-8 bytes written for the HTML
    /// body.
    /// </summary>
    private const int Utf8CodePage = 65001;
    /// <summary>
    /// Group 1 captures the meta tag up to and including "charset=" and any opening quote, and only
    /// the charset name after it is replaced. For example, &lt;meta charset="iso-8859-1"&gt;
    /// becomes &lt;meta charset="utf-8"&gt;, and the closing quote is kept.
    /// </summary>
    private static readonly Regex MetaCharset = new(@"(<meta\b[^>]*?charset\s*=\s*[""']?)[A-Za-z0-9_:.\-]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The words are matched case-insensitively and without their colon. ConversationTopic only
    /// considers segments of at most four characters before a colon.
    /// </summary>
    private static readonly string[] Prefixes = ["RE", "FW", "FWD", "AW", "WG", "SV", "VS", "TR", "RIF", "ENC", "R"];

    /// <param name="keepHeaders">false for recipient-folder copies, whose readers show metadata and hide transport headers.</param>
    public static MessageContent ToPst(MimeMessage m, bool isRead, DateTime? fallbackDate = null, bool keepHeaders = true)
        => ToPst(m, isRead, keepHeaders ? 0 : 1, fallbackDate);

    /// <summary>
    /// Depth 0 marks a top-level message whose transport headers are kept. Any greater depth marks
    /// a nested message or a headerless copy.
    /// </summary>
    private static MessageContent ToPst(MimeMessage m, bool isRead, int depth, DateTime? fallbackDate = null)
    {
        var c = new MessageContent();
        var p = c.Properties;
        using var body = BodyParts.Find(m);
        var subject = m.Subject ?? "";
        // "RE: FW: Lunch" yields the topic "Lunch" and the prefix "RE: FW: ". The prefix property
        // is set only when something was stripped.
        var topic = ConversationTopic(subject, out var topicPrefix);
        p.Set(PropValue.FromString(PropIds.Subject, subject));
        p.Set(PropValue.FromString(PropIds.ConversationTopic, topic));
        if (topicPrefix.Length > 0) p.Set(PropValue.FromString(PropIds.SubjectPrefix, topicPrefix));
        p.Set(PropValue.FromString(PropIds.MessageClass, "IPM.Note"));
        // The sent time falls back to the caller's date. The received time falls back to the sent
        // time. A message with no Date and no Received header therefore takes fallbackDate for all
        // four time properties.
        var sent = SentDate(m) ?? fallbackDate;
        var received = ReceivedDate(m) ?? sent;
        if (sent is DateTime s) p.Set(PropValue.FromTime(PropIds.ClientSubmitTime, s));
        if (received is DateTime r)
        {
            p.Set(PropValue.FromTime(PropIds.MessageDeliveryTime, r));
            p.Set(PropValue.FromTime(PropIds.LastModificationTime, r));
            p.Set(PropValue.FromTime(PropIds.CreationTime, r));
        }
        // Only the first From mailbox becomes the author. A missing Sender header is passed as
        // null, and SetPeople then falls back to the author.
        SetPeople(c, People(m.From).FirstOrDefault(), m.Sender is { } sender ? MailPerson.From(sender) : null,
            People(m.To), People(m.Cc), People(m.Bcc), People(m.ReplyTo));
        // The ids are wrapped in angle brackets to match their header form.
        if (!string.IsNullOrEmpty(m.MessageId)) p.Set(PropValue.FromString(PropIds.InternetMessageId, "<" + m.MessageId + ">"));
        if (!string.IsNullOrEmpty(m.InReplyTo)) p.Set(PropValue.FromString(PropIds.InReplyToId, "<" + m.InReplyTo + ">"));
        if (m.References.Count > 0) p.Set(PropValue.FromString(PropIds.InternetReferences, string.Join(" ", m.References.Select(x => "<" + x + ">"))));
        if (depth == 0) p.Set(PropValue.FromString(PropIds.TransportMessageHeaders, HeaderText(m)));
        p.Set(PropValue.FromInt32(PropIds.Importance, Importance(m)));
        // Urgent maps to 1, non-urgent to -1 and anything else to 0.
        p.Set(PropValue.FromInt32(PropIds.Priority, m.Priority == MessagePriority.Urgent ? 1 : m.Priority == MessagePriority.NonUrgent ? -1 : 0));
        p.Set(PropValue.FromInt32(PropIds.Sensitivity, Sensitivity(m)));
        string? text = body.Text?.Text, html = body.Html?.Text;
        // The TNEF body is used only when the MIME tree has neither a plain nor an HTML body.
        if (html is null && text is null && body.Tnef is { } tn) { text = tn.TextBody; html = tn.HtmlBody; }
        if (html is not null)
        {
            // The HTML is stored as UTF-8 bytes, so any meta charset is rewritten and the code
            // page is set to UTF-8. Otherwise a reader would decode the bytes with the originally
            // declared charset.
            p.Set(PropValue.FromBinary(PropIds.Html, Encoding.UTF8.GetBytes(DeclareUtf8(html))));
            p.Set(PropValue.FromInt32(PropIds.InternetCodepage, Utf8CodePage));
            p.Set(PropValue.FromInt32(PropIds.NativeBody, 3)); // html
        }
        else p.Set(PropValue.FromInt32(PropIds.NativeBody, 1)); // plain text
        // The plain body is the text part if there is one, else text derived from the HTML, else
        // empty.
        p.Set(PropValue.FromString(PropIds.Body, text ?? (html is not null ? BodyExtractor.HtmlToText(html) : "")));
        p.Set(PropValue.FromInt32(PropIds.MessageFlags, isRead ? 0x0001 : 0));
        // MIME attachments come before TNEF ones. The HTML is passed along so that parts it
        // references by cid are marked hidden.
        foreach (var entity in body.Attachments)
            AddAttachment(c, entity, html, depth);
        if (body.Tnef is { } tnef)
            foreach (var entity in tnef.Attachments)
                AddAttachment(c, entity, html, depth);
        return c;
    }

    private static IEnumerable<MailPerson> People(InternetAddressList list) => list.Mailboxes.Select(MailPerson.From);

    /// <summary>Writes the author, sender, recipient and reply-to address properties.</summary>
    public static void SetPeople(MessageContent content, MailPerson? from, MailPerson? sender,
        IEnumerable<MailPerson> to, IEnumerable<MailPerson> cc, IEnumerable<MailPerson> bcc,
        IEnumerable<MailPerson> replyTo)
    {
        var p = content.Properties;
        sender ??= from; // RFC 5322 Sender omitted → sender is the author
        SetPerson(p, from, PropIds.SentRepresentingName, PropIds.SentRepresentingEmailAddress,
            PropIds.SentRepresentingAddressType, PropIds.SentRepresentingEntryId, PropIds.SentRepresentingSearchKey);
        SetPerson(p, sender, PropIds.SenderName, PropIds.SenderEmailAddress, PropIds.SenderAddressType,
            PropIds.SenderEntryId, PropIds.SenderSearchKey);
        // Existing recipients are cleared so that repeated calls on the same content replace rows
        // instead of appending to them. Types 1, 2 and 3 are passed for To, Cc and Bcc.
        content.Recipients.Clear();
        AddRecipients(content, to, 1);
        AddRecipients(content, cc, 2);
        AddRecipients(content, bcc, 3);
        // Reply-to people without an address type are dropped, because the flat entry list is
        // built from addresses.
        var replies = replyTo.Where(r => r.AddressType.Length > 0).ToList();
        // Both properties are removed first, so an empty reply-to list leaves none behind from an
        // earlier call.
        p.Remove(PropIds.ReplyRecipientNames);
        p.Remove(PropIds.ReplyRecipientEntries);
        if (replies.Count > 0)
        {
            p.Set(PropValue.FromBinary(PropIds.ReplyRecipientEntries, Addressing.FlatEntryList(replies)));
            p.Set(PropValue.FromString(PropIds.ReplyRecipientNames, string.Join(";", replies.Select(r => r.DisplayName))));
        }
    }

    private static void SetPerson(PropertyBag p, MailPerson? person, ushort name, ushort email,
        ushort type, ushort entryId, ushort searchKey)
    {
        // All five tags are cleared first, so a person with a name but no address does not keep an
        // address from a previous call.
        foreach (var tag in (ushort[])[name, email, type, entryId, searchKey]) p.Remove(tag);
        if (person is null || person.IsEmpty) return;
        p.Set(PropValue.FromString(name, person.DisplayName));
        if (person.AddressType.Length == 0) return; // no address: name-only is all a flat reader can show
        p.Set(PropValue.FromString(email, person.Address));
        p.Set(PropValue.FromString(type, person.AddressType));
        p.Set(PropValue.FromBinary(entryId, Addressing.OneOffEntryId(person.DisplayName, person.AddressType, person.Address)));
        p.Set(PropValue.FromBinary(searchKey, Addressing.SearchKey(person.AddressType, person.Address)));
    }

    private static void AddRecipients(MessageContent content, IEnumerable<MailPerson> people, int type)
    {
        foreach (var pr in people)
        {
            // Empty people are skipped. Those with a name but no address type still get a row,
            // with name-only properties.
            if (pr.IsEmpty) continue;
            var p = new PropertyBag();
            p.Set(PropValue.FromInt32(PropIds.RecipientType, type));
            p.Set(PropValue.FromString(PropIds.DisplayName, pr.DisplayName));
            p.Set(PropValue.FromString(PropIds.SevenBitDisplayName, pr.DisplayName));
            // 6 is the MAPI mail-user object type and display type 0 a plain mail user.
            p.Set(PropValue.FromInt32(PropIds.ObjectType, 6));
            p.Set(PropValue.FromInt32(PropIds.DisplayType, 0));
            p.Set(PropValue.FromBool(PropIds.Responsibility, false));
            p.Set(PropValue.FromBool(PropIds.SendRichInfo, false));
            if (pr.AddressType.Length > 0)
            {
                p.Set(PropValue.FromString(PropIds.AddressType, pr.AddressType));
                p.Set(PropValue.FromString(PropIds.EmailAddress, pr.Address));
                // The SMTP address property is written only for SMTP-type addresses.
                if (pr.AddressType == "SMTP") p.Set(PropValue.FromString(PropIds.SmtpAddress, pr.Address));
                p.Set(PropValue.FromBinary(PropIds.EntryId, Addressing.OneOffEntryId(pr.DisplayName, pr.AddressType, pr.Address)));
                p.Set(PropValue.FromBinary(PropIds.SearchKey, Addressing.SearchKey(pr.AddressType, pr.Address)));
            }
            content.Recipients.Add(p);
        }
    }

    private static void AddAttachment(MessageContent content, MimeEntity entity, string? html, int depth)
    {
        var a = new AttachmentContent();
        var p = a.Properties;
        // Past the depth limit, a message part falls through to the byte path, where Decode
        // serialises the whole message.
        if (entity is MessagePart mp && mp.Message is { } nested && depth < MaxEmbeddingDepth)
        {
            // Nested messages are always marked read, and their depth is above 0, so they never
            // store transport headers.
            a.EmbeddedMessage = ToPst(nested, isRead: true, depth + 1);
            p.Set(PropValue.FromInt32(PropIds.AttachMethod, (int)AttachMethod.EmbeddedMessage));
            p.Set(PropValue.FromString(PropIds.DisplayName, string.IsNullOrWhiteSpace(nested.Subject) ? "Attached message" : nested.Subject!));
            p.Set(PropValue.FromString(PropIds.AttachMimeTag, "message/rfc822"));
            content.Attachments.Add(a);
            return;
        }
        var data = Decode(entity);
        var name = AttachmentName(entity, content.Attachments.Count + 1);
        p.Set(PropValue.FromInt32(PropIds.AttachMethod, (int)AttachMethod.ByValue));
        p.Set(PropValue.FromBinary(PropIds.AttachDataBinary, data));
        p.Set(PropValue.FromString(PropIds.AttachFilename, name));
        p.Set(PropValue.FromString(PropIds.AttachLongFilename, name));
        p.Set(PropValue.FromString(PropIds.DisplayName, name));
        // The extension includes its dot, as in ".pdf". Names without an extension get no
        // extension property.
        if (Path.GetExtension(name) is { Length: > 0 } ext) p.Set(PropValue.FromString(PropIds.AttachExtension, ext));
        p.Set(PropValue.FromString(PropIds.AttachMimeTag, entity.ContentType.MimeType));
        if (!string.IsNullOrEmpty(entity.ContentId))
        {
            p.Set(PropValue.FromString(PropIds.AttachContentId, entity.ContentId));
            // Only parts that have a content id and are referenced from the HTML are hidden.
            // Others with a content id remain ordinary visible attachments.
            if (IsReferenced(entity, html))
            {
                p.Set(PropValue.FromBool(PropIds.AttachmentHidden, true));
                p.Set(PropValue.FromInt32(PropIds.AttachFlags, 4));
            }
        }
        content.Attachments.Add(a);
    }

    /// <summary>
    /// MimePart content is decoded from its transfer encoding, a message part is serialised as a
    /// whole message, and any other entity is written with its own headers.
    /// </summary>
    private static byte[] Decode(MimeEntity entity)
    {
        using var ms = new MemoryStream();
        switch (entity)
        {
            case MimePart part when part.Content is not null:
                part.Content.DecodeTo(ms);
                break;
            case MessagePart msg when msg.Message is not null:
                msg.Message.WriteTo(ms);
                break;
            default:
                entity.WriteTo(ms);
                break;
        }
        return ms.ToArray();
    }

    private static string AttachmentName(MimeEntity entity, int position)
    {
        // Part file name first, then message subject plus ".eml" (or "message.eml"), then the
        // Content-Type name. A message part always yields a name here, so it never reaches the
        // Content-Type fallback.
        var raw = entity is MimePart p ? p.FileName : entity is MessagePart m ? (m.Message?.Subject ?? "message") + ".eml" : null;
        raw ??= entity.ContentType.Name;
        if (!string.IsNullOrWhiteSpace(raw)) return SafeFileName(raw);
        // For an unnamed image/png at position 3 this gives "attachment3.png" when MimeTypes knows
        // the type, otherwise "attachment3.dat".
        var ext = MimeTypes.TryGetExtension(entity.ContentType.MimeType, out var e) ? e : ".dat";
        return $"attachment{position}{ext}";
    }

    private static string SafeFileName(string name)
    {
        // Backslashes become slashes so that Path.GetFileName strips directory parts on any
        // platform. For example, "..\docs\a.txt" becomes "a.txt".
        name = Path.GetFileName(name.Replace('\\', '/').Trim());
        // Characters invalid in file names on the current platform are replaced with underscores.
        var clean = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        // A name that cleans to nothing becomes "attachment.dat", and longer names are cut to 200
        // characters.
        return clean.Length == 0 ? "attachment.dat" : clean.Length <= 200 ? clean : clean[..200];
    }

    /// <summary>Builds a list row from a message. <paramref name="from"/>, when given, overrides the header author.</summary>
    public static PreviewItem Summarize(uint id, MimeMessage m, long size, bool isRead, DateTime? fallbackDate = null, string? from = null) => new()
    {
        Nid = id,
        Subject = m.Subject ?? "",
        From = from ?? (m.From.Mailboxes.FirstOrDefault() is { } f ? Name(f) : ""),
        Date = ReceivedDate(m) ?? SentDate(m) ?? fallbackDate,
        Size = size,
        IsRead = isRead,
        HasAttachments = HasVisibleAttachments(m),
    };

    /// <summary>
    /// Builds its own BodyParts, so a message whose only attachments are cid-referenced images
    /// reports no attachments. A winmail part that failed to convert still counts.
    /// </summary>
    private static bool HasVisibleAttachments(MimeMessage m)
    {
        using var body = BodyParts.Find(m);
        var html = body.Html?.Text ?? body.Tnef?.HtmlBody;
        return body.Attachments.Concat(body.Tnef?.Attachments ?? Enumerable.Empty<MimeEntity>())
            .Any(a => !IsReferenced(a, html)); // referenced (inline) ones don't count as attachments
    }

    /// <summary>
    /// The body falls back step by step: plain text, then HTML as text, then TNEF text, then TNEF
    /// HTML as text, then empty. Unlike ToPst, each step is tried on its own. The date prefers the
    /// sent time, whereas Summarize prefers the received time.
    /// </summary>
    public static PreviewDetail Detail(MimeMessage m, DateTime? fallbackDate = null)
    {
        using var body = BodyParts.Find(m);
        var text = body.Text?.Text
            ?? (body.Html?.Text is { } html ? BodyExtractor.HtmlToText(html) : null)
            ?? body.Tnef?.TextBody
            ?? (body.Tnef?.HtmlBody is { } thtml ? BodyExtractor.HtmlToText(thtml) : "");
        var detail = new PreviewDetail
        {
            Subject = m.Subject ?? "",
            From = string.Join("; ", m.From.Mailboxes.Select(Format)),
            To = string.Join("; ", m.To.Mailboxes.Select(Format)),
            Cc = string.Join("; ", m.Cc.Mailboxes.Select(Format)),
            Date = SentDate(m) ?? ReceivedDate(m) ?? fallbackDate,
            Body = text,
            MessageClass = "IPM.Note",
        };
        var attachments = body.Attachments.Concat(body.Tnef?.Attachments ?? Enumerable.Empty<MimeEntity>());
        var n = 0;
        foreach (var a in attachments)
        {
            n++;
            var htmlBody = body.Html?.Text ?? body.Tnef?.HtmlBody;
            if (IsReferenced(a, htmlBody)) continue; // cid image: render in place, not an attachment chip
            detail.Attachments.Add(new PreviewAttachment
            {
                FileName = AttachmentName(a, n),
                Size = a is MessagePart ? 0 : Decode(a).Length,
                IsEmbeddedMessage = a is MessagePart,
            });
        }
        return detail;
    }

    public static MailDocument ToDocument(MimeMessage m, DateTime? fallbackDate = null) => ToDocument(m, fallbackDate, 0);

    /// <summary>
    /// Text is not derived from HTML here, so an HTML-only message has empty Text and non-null
    /// Html.
    /// </summary>
    private static MailDocument ToDocument(MimeMessage m, DateTime? fallbackDate, int depth)
    {
        using var body = BodyParts.Find(m);
        var html = body.Html?.Text ?? body.Tnef?.HtmlBody;
        var doc = new MailDocument
        {
            Subject = m.Subject ?? "",
            From = string.Join("; ", m.From.Mailboxes.Select(Format)),
            To = string.Join("; ", m.To.Mailboxes.Select(Format)),
            Cc = string.Join("; ", m.Cc.Mailboxes.Select(Format)),
            Date = SentDate(m) ?? ReceivedDate(m) ?? fallbackDate,
            Html = html,
            Text = body.Text?.Text ?? body.Tnef?.TextBody ?? "",
        };
        var n = 0;
        foreach (var a in body.Attachments.Concat(body.Tnef?.Attachments ?? Enumerable.Empty<MimeEntity>()))
        {
            n++;
            // Nested documents get no fallback date. Past the depth limit, attached messages
            // become byte attachments.
            if (a is MessagePart { Message: { } nested } && depth < MaxEmbeddingDepth)
                doc.AttachedEmails.Add(ToDocument(nested, null, depth + 1));
            else
                doc.Attachments.Add(new DocumentAttachment(AttachmentName(a, n), a.ContentType.MimeType, Decode(a), a.ContentId, IsReferenced(a, html)));
        }
        return doc;
    }

    /// <summary>Read state from mail-client headers: Mozilla <c>X-Mozilla-Status: hex</c> (0x0001=read),
    /// mbox <c>Status</c> and Gmail <c>X-Gmail-Labels: Unread</c>.</summary>
    public static bool IsRead(HeaderList h)
    {
        // The Mozilla value is parsed as hex, and bit 0x0001 means read. If it is unparseable, the
        // check falls through to Status and then Gmail labels.
        if (h["X-Mozilla-Status"] is { } status && int.TryParse(status.Trim(), System.Globalization.NumberStyles.HexNumber, null, out var flags))
            return (flags & 0x0001) != 0;
        // The test looks for an R anywhere in the value, so "RO" counts as read and "O" as unread.
        if (h["Status"] is { } std) return std.Contains('R'); // mbox-era Status: R is read
        if (h["X-Gmail-Labels"] is { } labels)
            return !labels.Split(',').Any(l => l.Trim().Equals("Unread", StringComparison.OrdinalIgnoreCase));
        return true; // no read marker: treated as read
    }

    /// <summary>Mozilla status flag 0x0008: the message was expunged.</summary>
    public static bool IsExpunged(HeaderList h)
        => h["X-Mozilla-Status"] is { } status && int.TryParse(status.Trim(), System.Globalization.NumberStyles.HexNumber, null, out var flags) && (flags & 0x0008) != 0;

    // ---- internals -------------------------------------------------------------------------------------------

    /// <summary>The HTML is stored as UTF-8 bytes, so any meta charset is rewritten to say so.</summary>
    internal static string DeclareUtf8(string html) => MetaCharset.Replace(html, "${1}utf-8");

    /// <summary>
    /// A case-insensitive substring search for "cid:" plus the content id anywhere in the HTML. A
    /// null HTML or an empty content id means not referenced.
    /// </summary>
    private static bool IsReferenced(MimeEntity entity, string? html) =>
        html is not null && !string.IsNullOrEmpty(entity.ContentId) && html.Contains("cid:" + entity.ContentId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the trimmed display name, or the address when the name is blank.
    /// </summary>
    private static string Name(MailboxAddress a) => string.IsNullOrWhiteSpace(a.Name) ? a.Address ?? "" : a.Name.Trim();
    /// <summary>
    /// Returns "Name &lt;address&gt;", or just the address when the name is blank or equal to the
    /// address.
    /// </summary>
    private static string Format(MailboxAddress a) => string.IsNullOrWhiteSpace(a.Name) || a.Name == a.Address ? a.Address ?? "" : a.Name + " <" + a.Address + ">";

    /// <summary>A missing date, dates up to 1970 and dates from 2200 on count as absent.</summary>
    private static DateTime? SentDate(MimeMessage m) =>
        m.Date == DateTimeOffset.MinValue || m.Date.Year is <= 1970 or >= 2200 ? null : m.Date.UtcDateTime;

    /// <summary>Date of the topmost <c>Received:</c> header, read after its last ';'.</summary>
    private static DateTime? ReceivedDate(MimeMessage m)
    {
        // Headers are enumerated top-down, so the first Received header is the topmost one.
        foreach (var h in m.Headers)
        {
            if (h.Id != HeaderId.Received) continue;
            var split = h.Value.LastIndexOf(';');
            // Only the text after the last semicolon is parsed. Whether it parses or not, the loop
            // stops at the first Received header and never tries lower ones.
            if (split >= 0 && DateUtils.TryParse(h.Value[(split + 1)..].Trim(), out var at)) return at.UtcDateTime;
            break;
        }
        return null;
    }

    /// <summary>Splits leading reply/forward prefixes in several languages off a subject.</summary>
    internal static string ConversationTopic(string subject, out string prefix)
    {
        // Leading whitespace is dropped from both prefix and topic. Trace for "Re: AW: Hello":
        // "Re" ends at the colon at index 2, so i becomes 4 after the space. "AW" moves i to 8. No
        // further colon ends the loop, leaving the prefix "Re: AW: " and the topic "Hello".
        var s = subject.TrimStart();
        var i = 0;
        while (true)
        {
            var colon = s.IndexOf(':', i);
            // A colon not found (-1) or sitting at i (an empty word) ends the loop. So does a
            // segment longer than four characters including spaces.
            if (colon <= i || colon - i > 4) break;
            var word = s[i..colon].Trim();
            if (!Prefixes.Contains(word, StringComparer.OrdinalIgnoreCase)) break;
            i = colon + 1;
            while (i < s.Length && s[i] == ' ') i++;
        }
        prefix = s[..i];
        return s[i..];
    }

    /// <summary>Importance header first, else X-Priority, mapped to 0 = low, 1 = normal, 2 = high.</summary>
    private static int Importance(MimeMessage m)
    {
        // A present Importance header wins even when its value maps to normal, so X-Priority is
        // consulted only when the header is absent.
        if (m.Headers.Contains(HeaderId.Importance))
            return m.Importance switch { MessageImportance.High => 2, MessageImportance.Low => 0, _ => 1 };
        return m.XPriority is XMessagePriority.High or XMessagePriority.Highest ? 2
            : m.XPriority is XMessagePriority.Low or XMessagePriority.Lowest ? 0 : 1;
    }

    /// <summary>
    /// A missing or unrecognised Sensitivity header maps to 0.
    /// </summary>
    private static int Sensitivity(MimeMessage m) => m.Headers["Sensitivity"]?.Trim().ToLowerInvariant() switch
    {
        "personal" => 1, "private" => 2, "company-confidential" => 3, _ => 0,
    };

    /// <summary>The header block stored as PR_TRANSPORT_MESSAGE_HEADERS.</summary>
    private static string HeaderText(MimeMessage m)
    {
        // The header block is serialised with default format options and read back as UTF-8 text.
        using var ms = new MemoryStream();
        m.Headers.WriteTo(FormatOptions.Default, ms);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Holds the result of one walk over the MIME tree. Text and Html are the first qualifying body
    /// parts, and Attachments keeps every other leaf in document order.
    /// </summary>
    private sealed class BodyParts : IDisposable
    {
        public readonly List<MimeEntity> Attachments = [];
        public TextPart? Text;
        public TextPart? Html;
        public TnefContent? Tnef;

        public static BodyParts Find(MimeMessage m)
        {
            var p = new BodyParts();
            // A message without a body yields no text, no HTML and no attachments.
            if (m.Body is not null) p.Walk(m.Body);
            return p;
        }

        /// <summary>
        /// Only the TNEF conversion is owned and disposed. The other parts belong to the message.
        /// </summary>
        public void Dispose() => Tnef?.Dispose();

        private void Walk(MimeEntity entity)
        {
            switch (entity)
            {
                case Multipart mp:
                    // The walk is depth-first in document order, so both halves of a
                    // multipart/alternative become the text and HTML bodies.
                    foreach (var e in mp) Walk(e);
                    break;
                case TnefPart tnef:
                    // Only the first winmail part that converts supplies the TNEF body and
                    // attachments. One that fails to convert leaves Tnef null and is kept as an
                    // attachment below, as is any later winmail part.
                    if (Tnef is null && (Tnef = TnefContent.From(tnef)) is not null) break;
                    Attachments.Add(tnef); // unreadable or later blob: keep it visible as an attachment
                    break;
                // Only the first non-attachment HTML part becomes the body. Later ones fall to the
                // default case and become attachments.
                case TextPart tp when !tp.IsAttachment && tp.IsHtml && Html is null:
                    Html = tp;
                    break;
                // The subtype check sends other text types, such as calendar parts, to the
                // attachment list. Text parts marked as attachments also go there.
                case TextPart tp when !tp.IsAttachment && tp.IsPlain && Text is null && tp.ContentType.MediaSubtype.Equals("plain", StringComparison.OrdinalIgnoreCase):
                    Text = tp;
                    break;
                default:
                    Attachments.Add(entity);
                    break;
            }
        }
    }

    /// <summary>
    /// Keeps the message converted from a winmail part alive so that its attachment entities stay
    /// usable until disposal.
    /// </summary>
    private sealed class TnefContent : IDisposable
    {
        private MimeMessage? _conversion;
        public List<MimeEntity> Attachments = [];
        public string? TextBody;
        public string? HtmlBody;

        public void Dispose() => _conversion?.Dispose();

        /// <summary>Converts a winmail part; an unreadable one yields null so the part stays an attachment.</summary>
        public static TnefContent? From(TnefPart part)
        {
            try
            {
                var m = part.ConvertToMessage();
                // The attachments are copied into a new list. The bodies are read once, at
                // conversion time.
                return new TnefContent { _conversion = m, TextBody = m.TextBody, HtmlBody = m.HtmlBody, Attachments = [.. m.Attachments] };
            }
            catch (Exception e) when (e is TnefException or FormatException or ArgumentException or InvalidOperationException)
            {
                // Only these exception types are absorbed. Any other exception propagates to the
                // caller of BodyParts.Find.
                return null;
            }
        }
    }
}
