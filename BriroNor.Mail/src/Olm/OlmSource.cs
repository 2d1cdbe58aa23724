/*
 * Reads one or more Outlook for Mac archives, which are zip files of XML, and exposes their mail,
 * contacts, contact groups, calendar events, tasks and notes as items of a MimeMailSource. Open
 * calls Index. Index first walks every zip entry to build the folder tree, then parses each
 * message entry and each item store, and records where every item id lives in _locations or
 * _records. Later calls (Load, ReadForPst, GetDetail, ReadDocument) use those locations to read
 * the XML again. A message with a stored MIME source is parsed as MIME; any other message is
 * rebuilt from its fields. All zip access is serialised on _zipLock, and parsed item stores are
 * kept in _storeCache until the source is disposed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using MimeKit;
using BriroNor.Core.Conversion;
using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;
using BriroNor.Core.Preview;
using BriroNor.Core.Writer;
using BriroNor.Mail.Items;
using BriroNor.Mail.Pdf;

namespace BriroNor.Mail.Olm;

/// <summary>
/// An Outlook for Mac archive (*.olm, a zip of XML), shown and converted through the same interfaces
/// as a PST. Every message e-mail is offered; the ones that carry their original source (a MIME
/// message in OPFMessageCopySource) keep all their MIME structure — charsets, attachments,
/// inline images, calendar parts — the rest are rebuilt from the stored fields. Sent and received
/// time, read flag and the original headers are restored.
/// </summary>
public sealed class OlmSource : MimeMailSource
{
    /// <summary>
    /// A zip entry counts as mail only when one of its path segments equals MessagesDir. Entries
    /// that also have an AttachmentsDir segment are excluded (see MessageFolderOf).
    /// </summary>
    private const string MessagesDir = "com.microsoft.__Messages";
    private const string AttachmentsDir = "com.microsoft.__Attachments";

    /// <summary>
    /// The position of an archive in this list is the archive index that _locations, _records and
    /// _storeCache refer to.
    /// </summary>
    private readonly List<ZipArchive> _archives = [];

    /// <summary>message id -> (archive index, zip entry, index of the email inside it)</summary>
    private readonly Dictionary<uint, (int Archive, string Entry, int Index)> _locations = [];
    /// <summary>
    /// Filled only for messages whose record has a received time that can be parsed. ReadForPst
    /// writes it as the delivery, creation and modification time.
    /// </summary>
    private readonly Dictionary<uint, DateTime> _received = [];
    /// <summary>
    /// Guards every read from _archives (ReadEmails, EntryExists, ReadEntry, ReadStore) and also
    /// the _storeCache dictionary inside ReadStore.
    /// </summary>
    private readonly object _zipLock = new();

    /// <summary>contact/group/event/task/note id -> where it can be read back</summary>
    private readonly Dictionary<uint, (int Archive, string Entry, ItemKind Kind, int Index)> _records = [];

    /// <summary>per archive and store file: the XML records inside</summary>
    private readonly Dictionary<(int Archive, string Entry), List<XElement>> _storeCache = [];

    /// <summary>
    /// Checks the extension only, case-insensitively, so "Backup.OLM" passes; the file contents are
    /// not examined.
    /// </summary>
    public static bool IsOlmFile(string path)
        => Path.GetExtension(path).Equals(".olm", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty list throws. A missing file or one that is not a zip only raises a warning, so the
    /// returned source may hold no items. If indexing throws for any reason, including
    /// cancellation, the archives opened so far are disposed before the exception is rethrown.
    /// </summary>
    public static OlmSource Open(IReadOnlyList<string> paths, IProgress<ConversionProgress>? progress = null, CancellationToken ct = default)
    {
        if (paths.Count == 0)
            throw new ArgumentException("No file was given.", nameof(paths));
        // A single file lends its name without extension; several files share a fixed label.
        var source = new OlmSource(paths.Count == 1 ? Path.GetFileNameWithoutExtension(paths[0]) : "OLM files");
        try { source.Index(paths, progress, ct); }
        catch { source.Dispose(); throw; }
        return source;
    }

    private OlmSource(string displayName) : base(displayName) { }

    /// <summary>
    /// Works in two phases. The first pass over each archive's entries builds folders and collects
    /// message entries and item stores. The second phase reads them one after another on this
    /// thread. Item ids are handed out in that order: all messages first, then all store records.
    /// </summary>
    private void Index(IReadOnlyList<string> paths, IProgress<ConversionProgress>? progress, CancellationToken ct)
    {
        var tops = new List<FolderBuilder>();
        var messages = new List<(int Archive, FolderBuilder Folder, ZipArchiveEntry Entry)>();
        var items = new List<(int Archive, FolderBuilder Folder, ZipArchiveEntry Entry, ItemKind Kind)>();

        foreach (var path in paths)
        {
            // A missing path is reported and skipped; it takes no archive index.
            if (!File.Exists(path))
            {
                Warn($"'{path}' was not found.");
                continue;
            }
            ZipArchive archive;
            // ZipFile.OpenRead throws InvalidDataException for data that is not a zip, and that
            // case is only warned about. Any other exception reaches Open, which disposes the
            // source.
            try { archive = ZipFile.OpenRead(path); }
            catch (InvalidDataException)
            {
                Warn($"'{Path.GetFileName(path)}' is not an Outlook for Mac archive (OLM) or is damaged.");
                continue;
            }
            // Taken before Add, so it equals the archive's position in _archives.
            var archiveIndex = _archives.Count;
            _archives.Add(archive);

            // With several files, each archive gets a top folder named after its file, so equal
            // folder paths from different archives stay apart. With one file, the archive's
            // folders go straight to the top level.
            FolderBuilder? root = paths.Count > 1 ? NewFolder(Path.GetFileNameWithoutExtension(path)) : null;
            if (root is not null)
                tops.Add(root);
            // Folder paths are matched per archive and without regard to case, so "Inbox" and
            // "inbox" share one FolderBuilder.
            var folders = new Dictionary<string, FolderBuilder>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in archive.Entries)
            {
                // Stores are tested before mail, so a store entry never reaches MessageFolderOf.
                var item = ItemStoreOf(entry.FullName);
                if (item is not null)
                {
                    // Outlook for Mac puts its contacts, calendar and tasks into stores of their own
                    var folder = GetFolder(item.Value.Path, folders, root is null ? tops : root.Children);
                    // Contacts.xml and Groups.xml map to the same "Contacts" path and class, so
                    // both kinds end up in one folder.
                    folder.ContainerClass = item.Value.Class;
                    items.Add((archiveIndex, folder, entry, item.Value.Kind));
                    continue;
                }
                // Any entry inside a mail folder creates that folder, even when the entry is not a
                // message file, so empty mail folders still show.
                var location = MessageFolderOf(entry.FullName, out var message);
                if (location is null)
                    continue;
                var folderBuilder = GetFolder(location, folders, root is null ? tops : root.Children);
                if (message)
                    messages.Add((archiveIndex, folderBuilder, entry));
            }

            // folders also holds the folders created for item stores, so this warning appears only
            // when an archive gave neither mail folders nor stores.
            if (folders.Count == 0)
                Warn($"'{Path.GetFileName(path)}' contains no mail folders.");
        }

        // an archive cannot hand its entries to several threads
        for (var index = 0; index < messages.Count; index++)
        {
            // Cancellation is checked once per message entry, not per email. The exception travels
            // up to Open, which disposes the archives.
            ct.ThrowIfCancellationRequested();
            var (archive, folder, entry) = messages[index];
            IndexEntry(archive, folder, entry);
            // Progress counts folder entries, not emails. For example, the 3rd of 40 entries
            // reports 3 of 40, however many emails that entry held.
            progress?.Report(new ConversionProgress("Reading", folder.Name, index + 1, messages.Count, 0, 0));
        }
        // Item stores are read after all messages, without progress reports or cancellation
        // checks.
        foreach (var (archive, folder, entry, kind) in items)
            IndexItems(archive, folder, entry, kind);

        // Hands the collected top folders to the base class's Seal with sortByDate set.
        Seal(tops, sortByDate: true);
    }

    /// <summary>
    /// The mailbox folder a zip entry belongs to, slash-joined (null for entries that hold no mail).
    /// Entries below Accounts/&lt;account&gt;/ get the account's name in front, so that mail of
    /// different accounts does not land in the same folder. The entry itself is not part of the path.
    /// <paramref name="isMessage"/> is true for a message e-mail.
    /// </summary>
    internal static string? MessageFolderOf(string fullName, out bool isMessage)
    {
        // Worked example: "Accounts/Work/com.microsoft.__Messages/Inbox/Project/message_00012.xml"
        // splits into six parts. The messages segment is at index 2, so account is ["Work"], the
        // leaf is a message file, folder is ["Inbox","Project"], and the result is
        // "Work/Inbox/Project". isMessage is set before the folder check, so it can be true while
        // the result is null.
        isMessage = false;
        var parts = fullName.Split('/');
        var messages = Array.IndexOf(parts, MessagesDir);
        if (messages < 0 || Array.IndexOf(parts, AttachmentsDir) >= 0)
            return null;
        // Needs at least "Accounts/<name>/" before the messages segment; only then is the account
        // name put in front.
        string[] account = parts[0] == "Accounts" && messages >= 2 ? [parts[1]] : [];
        var leaf = parts[^1];
        isMessage = leaf.StartsWith("message_", StringComparison.OrdinalIgnoreCase)
                 && leaf.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
        // Keeps the segments between the messages segment and the leaf. An entry lying directly in
        // the messages segment yields an empty array and so no folder.
        var folder = parts[(messages + 1)..^1];
        return folder.Length == 0 ? null : string.Join('/', account.Concat(folder));
    }

    /// <summary>
    /// Creates missing parents by recursion and memoises every path in folders, so each path gets
    /// exactly one builder. For "Work/Inbox/Project" it creates "Work" (added to tops), then
    /// "Work/Inbox" under it, then "Project" under that.
    /// </summary>
    private FolderBuilder GetFolder(string path, Dictionary<string, FolderBuilder> folders, List<FolderBuilder> tops)
    {
        if (folders.TryGetValue(path, out var existing))
            return existing;
        var slash = path.LastIndexOf('/');
        var folder = NewFolder(path[(slash + 1)..]);
        folders[path] = folder;
        if (slash < 0)
            tops.Add(folder);
        else
            GetFolder(path[..slash], folders, tops).Children.Add(folder);
        return folder;
    }

    /// <summary>
    /// Every email in one entry becomes its own item. Each is given entry.Length, the size of the
    /// whole entry, as its size. If a parse or read error occurs, emails already added from this
    /// entry stay, and the remaining ones are dropped with a warning.
    /// </summary>
    private void IndexEntry(int archive, FolderBuilder folder, ZipArchiveEntry entry)
    {
        try
        {
            var emails = ReadEmails(archive, entry.FullName);
            for (var i = 0; i < emails.Count; i++)
            {
                var email = emails[i];
                // Indexing does not load attachment data. Attachments are added with empty
                // content, and missing ones are warned about only on this pass.
                var message = BuildMessage(archive, email, loadAttachments: false);
                // MIME messages keep their own From:; the others take it from the record, with its name
                var sender = !HasSource(email)
                    ? (People(email, "OPFMessageCopyFromAddresses").FirstOrDefault()
                       ?? People(email, "OPFMessageCopySenderAddress").FirstOrDefault())?.DisplayName
                    : null;
                // The sender's display name is taken from the From list, else from the sender
                // address. MIME messages pass null, so the parsed message supplies it.
                var id = AddItem(folder, message, entry.Length,
                    isRead: IsTrue(Value(email, "OPFMessageGetIsRead")),
                    fallbackDate: Time(email, "OPFMessageCopyReceivedTime"),
                    from: sender);
                // Index is the email's position among the root's "email" children. Load,
                // ReadForPst, GetDetail and ReadDocument re-read the entry and pick that position.
                _locations[id] = (archive, entry.FullName, i);
                if (Time(email, "OPFMessageCopyReceivedTime") is { } received)
                    _received[id] = received;
            }
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException or IOException or FormatException)
        {
            // one bad folder shall not stop the rest of the archive from being shown
            Warn($"A message in '{folder.Name}' could not be read: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens and parses the whole entry again on every call, under the lock; unlike ReadStore,
    /// there is no cache. The entry name comes from the index, where it came from the archive's own
    /// entry list.
    /// </summary>
    private List<XElement> ReadEmails(int archive, string entryName)
    {
        lock (_zipLock)
        {
            using var stream = _archives[archive].GetEntry(entryName)!.Open();
            var doc = XDocument.Load(stream);
            // several messages in one folder entry (threads)
            return doc.Root?.Elements("email").ToList() ?? [];
        }
    }

    /// <summary>
    /// Items from contact, calendar, task or note stores have no MIME form here and are refused.
    /// Message ids are rebuilt with attachment data loaded.
    /// </summary>
    protected override MimeMessage Load(uint itemId)
    {
        if (_records.ContainsKey(itemId))
            throw new InvalidOperationException("Not an email.");
        var (archive, entry, index) = _locations[itemId];
        return BuildMessage(archive, ReadEmails(archive, entry)[index], loadAttachments: true);
    }

    /// <summary>
    /// A MIME message shall keep its MIME structure (so that its charset and attachments survive).
    /// </summary>
    public override MessageContent ReadForPst(uint itemId)
    {
        // Records from the item stores take the converter path for their own kind.
        if (_records.ContainsKey(itemId))
            return ItemForPst(itemId);
        var (archive, entry, index) = _locations[itemId];
        var email = ReadEmails(archive, entry)[index];
        var hasSource = HasSource(email);
        var message = BuildMessage(archive, email, loadAttachments: true);
        var isRead = IsTrue(Value(email, "OPFMessageGetIsRead"));

        // Both kinds of message go through the converter's handling of attachments.
        var content = MimeConverter.ToPst(message, isRead);
        var properties = content.Properties;
        if (!hasSource)
        {
            // a rebuilt message takes its people from the record
            var sender = People(email, "OPFMessageCopyFromAddresses").FirstOrDefault();
            var actual = People(email, "OPFMessageCopySenderAddress").FirstOrDefault();
            MimeConverter.SetPeople(content, from: sender ?? actual, sender: sender is not null ? actual : null,
                to: People(email, "OPFMessageCopyToAddresses"),
                cc: People(email, "OPFMessageCopyCCAddresses"),
                bcc: People(email, "OPFMessageCopyBCCAddresses"),
                replyTo: People(email, "OPFMessageCopyReplyToAddresses"));
        }
        // the received time as delivery, creation and modification time
        if (_received.TryGetValue(itemId, out var when))
        {
            // Messages without a parsable received time keep whatever times the converter
            // produced.
            properties.Set(PropValue.FromTime(PropIds.MessageDeliveryTime, when));
            properties.Set(PropValue.FromTime(PropIds.CreationTime, when));
            properties.Set(PropValue.FromTime(PropIds.LastModificationTime, when));
        }
        // the thread ids Outlook uses to put a reply into the right conversation
        var thread = Value(email, "OPFMessageCopyThreadIndex");
        if (thread is { Length: > 0 })
        {
            try { properties.Set(PropValue.FromBinary(PropIds.ConversationIndex, Convert.FromBase64String(thread))); }
            catch (FormatException) { }
        }
        return content;
    }

    /// <summary>
    /// Whitespace-only source counts as none, the same test BuildMessage uses to choose MIME
    /// parsing.
    /// </summary>
    private static bool HasSource(XElement email)
        => !string.IsNullOrWhiteSpace(Value(email, "OPFMessageCopySource"));

    private MimeMessage BuildMessage(int archive, XElement email, bool loadAttachments)
    {
        // The source is already decoded text after XML parsing. It is turned back into bytes as
        // UTF-8 so MimeKit can parse it as a message stream.
        var source = Value(email, "OPFMessageCopySource");
        if (!string.IsNullOrWhiteSpace(source))
            return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(source!)));

        var message = new MimeMessage();
        AddAddresses(message.From, email, "OPFMessageCopyFromAddresses");
        // The sender address is used only when the From list yields no address that could be
        // added.
        if (message.From.Count == 0)
            AddAddresses(message.From, email, "OPFMessageCopySenderAddress");
        AddAddresses(message.To, email, "OPFMessageCopyToAddresses");
        AddAddresses(message.Cc, email, "OPFMessageCopyCCAddresses");
        AddAddresses(message.Bcc, email, "OPFMessageCopyBCCAddresses");
        AddAddresses(message.ReplyTo, email, "OPFMessageCopyReplyToAddresses");
        // Subject falls back to the thread topic, then to an empty string.
        message.Subject = Value(email, "OPFMessageCopySubject") ?? Value(email, "OPFMessageCopyThreadTopic") ?? "";
        // Sent time is preferred over received time. Time returns UTC values, so the offset is
        // zero.
        if ((Time(email, "OPFMessageCopySentTime") ?? Time(email, "OPFMessageCopyReceivedTime")) is { } time)
            message.Date = new DateTimeOffset(time, TimeSpan.Zero);
        var messageId = Value(email, "OPFMessageCopyMessageID");
        // Angle brackets and spaces around the stored id are removed before it is set.
        if (messageId is { Length: > 0 })
            message.MessageId = messageId.Trim('<', '>', ' ');
        var inReplyTo = Value(email, "OPFMessageCopyInReplyTo");
        if (inReplyTo is { Length: > 0 })
            message.InReplyTo = inReplyTo.Trim('<', '>', ' ');
        var references = Value(email, "OPFMessageCopyReferences");
        // References may be separated by spaces, commas or line breaks, and empty pieces are
        // dropped. For example, "<a@x>, <b@y>" adds "a@x" and "b@y".
        if (references is { Length: > 0 })
            foreach (var reference in references.Split(' ', ',', '\n', '\r', '\t')
                                                 .Where(r => r.Length > 0))
                message.References.Add(reference.Trim('<', '>'));
        // "1" and "2" map to high priorities and "4" and "5" to low ones. Anything else, including
        // a missing element, maps to Normal.
        message.XPriority = Value(email, "OPFMessageGetPriority") switch
        {
            "1" => XMessagePriority.Highest,
            "2" => XMessagePriority.High,
            "4" => XMessagePriority.Low,
            "5" => XMessagePriority.Lowest,
            _ => XMessagePriority.Normal,
        };

        var builder = new BodyBuilder();
        var html = Value(email, "OPFMessageCopyHTMLBody");
        var text = Value(email, "OPFMessageCopyBody");
        // HTML is chosen when the flag is set or the plain body looks like HTML. The HTML body is
        // then used, or the plain text when the HTML body is empty. Otherwise the plain body is
        // used, then the preview, then an empty string.
        if (IsTrue(Value(email, "OPFMessageGetHasHTML")) || LooksLikeHtml(text))
            builder.HtmlBody = string.IsNullOrEmpty(html) ? text : html;
        else
            builder.TextBody = text ?? Value(email, "OPFMessageCopyPreview") ?? "";

        // The body is set first because each attachment checks the HTML for a "cid:" reference to
        // decide whether it is inline.
        foreach (var attachment in email.Element("OPFMessageCopyAttachmentList")?.Elements("messageAttachment") ?? [])
            AddAttachment(builder, archive, attachment, builder.HtmlBody, loadAttachments);

        // The BodyBuilder arranges the text, HTML, linked resources and attachments into the
        // matching MIME structure.
        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>
    /// A missing name becomes "attachment", and an unparsable content type becomes
    /// application/octet-stream. The data must sit in an entry of the same archive whose name is
    /// the URL attribute; otherwise the attachment is skipped.
    /// </summary>
    private void AddAttachment(BodyBuilder builder, int archive, XElement a, string? html, bool load)
    {
        var name = (string?)a.Attribute("OPFAttachmentName") ?? "attachment";
        var type = ContentType.TryParse((string?)a.Attribute("OPFAttachmentContentType") ?? "", out var parsed)
            ? parsed : new ContentType("application", "octet-stream");
        var url = (string?)a.Attribute("OPFAttachmentURL");
        var contentId = ((string?)a.Attribute("OPFAttachmentContentID"))?.Trim('<', '>');
        if (url is null || !EntryExists(archive, url))
        {
            // Outlook for Mac keeps the name of its records in .olm but does not always ship the data
            if (!load) Warn($"The attachment '{name}' is not in the archive (Outlook for Mac left it out of the export).");
            return;
        }
        // Without load the part gets no bytes; a loaded entry that vanished also gives empty data.
        var data = load ? ReadEntry(archive, url) ?? [] : [];
        // A part whose content id appears as "cid:<id>" in the HTML, ignoring case, becomes a
        // linked resource. Every other part becomes a regular attachment.
        var part = contentId is not null && html is not null
                   && html.Contains("cid:" + contentId, StringComparison.OrdinalIgnoreCase)
            ? builder.LinkedResources.Add(name, data, type)
            : builder.Attachments.Add(name, data, type);
        // The content id is kept on regular attachments too.
        if (contentId is not null)
            part.ContentId = contentId;
    }

    private bool EntryExists(int archive, string name)
    {
        lock (_zipLock)
            return _archives[archive].GetEntry(name) is not null;
    }

    /// <summary>
    /// Copies the whole entry into memory while holding the lock. Returns null when no entry has
    /// that name.
    /// </summary>
    private byte[]? ReadEntry(int archive, string name)
    {
        lock (_zipLock)
        {
            var entry = _archives[archive].GetEntry(name);
            if (entry is null)
                return null;
            using var stream = entry.Open();
            using var data = new MemoryStream();
            stream.CopyTo(data);
            return data.ToArray();
        }
    }

    // ------------------------------------------------------------------ helpers

    private static string? Value(XElement e, string name) => e.Element(name)?.Value;

    /// <summary>
    /// Any number other than zero counts as true. "1" and "-1" are true; "0", "true" and null are
    /// false, because the text must parse as a number.
    /// </summary>
    private static bool IsTrue(string? value)
        => value is not null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v != 0;

    /// <summary>
    /// The text is parsed with the invariant culture; a value without a zone is taken as UTC and
    /// the result is in UTC. Missing or unparsable text gives null.
    /// </summary>
    private static DateTime? Time(XElement e, string name)
        => Value(e, name) is { } text
           && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value
            : null;

    /// <summary>
    /// Reads the name and address attributes of each "emailAddress" child, trimmed. People that
    /// MailPerson reports as empty are dropped, and a missing list gives an empty sequence.
    /// </summary>
    private static IEnumerable<MailPerson> People(XElement e, string name)
        => e.Element(name) is null
            ? []
            : e.Element(name)!.Elements("emailAddress")
               .Select(a => new MailPerson(((string?)a.Attribute("OPFContactEmailAddressName") ?? "").Trim(),
                                           ((string?)a.Attribute("OPFContactEmailAddressAddress") ?? "").Trim()))
               .Where(p => !p.IsEmpty);

    /// <summary>
    /// Only people whose AddressType is "SMTP" are added. A name equal to the address is dropped so
    /// that only the bare address shows. An address MimeKit cannot parse is skipped.
    /// </summary>
    private static void AddAddresses(InternetAddressList list, XElement e, string name)
    {
        foreach (var person in People(e, name).Where(p => p.AddressType == "SMTP"))
        {
            try { list.Add(new MailboxAddress(person.Name == person.Address ? "" : person.Name, person.Address)); }
            catch (ParseException) { }
        }
    }

    // ------------------------------------------------------- preview and .pst output

    public override PreviewDetail GetDetail(uint itemId)
    {
        // Store records build their detail from their own kind; messages start from the base
        // class's detail.
        if (_records.ContainsKey(itemId))
            return ItemDetail(itemId);
        var detail = base.GetDetail(itemId);
        var (archive, entry, index) = _locations[itemId];
        var email = ReadEmails(archive, entry)[index];
        // Messages parsed from MIME keep the base detail as it is.
        if (HasSource(email))
            return detail; // MIME carries its own headers

        // People are joined with "; " in their string form; Bcc is not shown in the preview.
        string Joined(string name) => string.Join("; ", People(email, name));

        // a rebuilt message lists all its people from the record
        var from = Joined("OPFMessageCopyFromAddresses");
        var fallback = new PreviewDetail
        {
            Subject = detail.Subject,
            From = from is { Length: > 0 } ? from : Joined("OPFMessageCopySenderAddress"),
            To = Joined("OPFMessageCopyToAddresses"),
            Cc = Joined("OPFMessageCopyCCAddresses"),
            Date = detail.Date,
            Body = detail.Body,
            MessageClass = detail.MessageClass,
        };
        fallback.Attachments.AddRange(detail.Attachments);
        return fallback;
    }

    /// <summary>
    /// Follows the same rules as GetDetail: store records come from their detail, MIME messages
    /// keep the base document, and rebuilt messages take From, To and Cc from the record.
    /// </summary>
    public override MailDocument ReadDocument(uint itemId)
    {
        if (_records.ContainsKey(itemId))
            return MailDocument.FromDetail(ItemDetail(itemId));
        var (archive, entry, index) = _locations[itemId];
        var email = ReadEmails(archive, entry)[index];
        var document = base.ReadDocument(itemId);
        if (HasSource(email))
            return document;

        string Joined(string name) => string.Join("; ", People(email, name));

        var from = Joined("OPFMessageCopyFromAddresses");
        // An empty From list falls back to the sender address.
        document.From = from is { Length: > 0 } ? from : Joined("OPFMessageCopySenderAddress");
        document.To = Joined("OPFMessageCopyToAddresses");
        document.Cc = Joined("OPFMessageCopyCCAddresses");
        return document;
    }

    /// <summary>
    /// A body counts as HTML when it starts with markup and holds an &lt;html&gt; tag.
    /// </summary>
    private static bool LooksLikeHtml(string? body)
        => body is not null && body.TrimStart().StartsWith('<')
           && body.Contains("<html", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Closes every archive and empties the list.
    /// </summary>
    public override void Dispose()
    {
        foreach (var archive in _archives)
            archive.Dispose();
        _archives.Clear();
    }

    // ------------------------------------------------ contacts, calendar, tasks, notes

    private enum ItemKind { Contact, Group, Appointment, Task, Note }

    /// <summary>
    /// The stores Outlook for Mac keeps its items in: file, kind, the element name of its records,
    /// where the folder goes in the tree — a slash joins the segments, so that an account store ends up
    /// inside that account — and the Outlook folder class.
    /// </summary>
    private static readonly (string Entry, ItemKind Kind, string Element, string Path, string Class)[] ItemStores =
    [
        ("Address Book/Contacts.xml", ItemKind.Contact, "contact", "Contacts", "IPF.Contact"),
        ("Address Book/Groups.xml", ItemKind.Group, "group", "Contacts", "IPF.Contact"),
        ("Calendar/Calendar.xml", ItemKind.Appointment, "appointment", "Calendar", "IPF.Appointment"),
        ("Tasks/Tasks.xml", ItemKind.Task, "task", "Tasks", "IPF.Task"),
        ("Notes/Notes.xml", ItemKind.Note, "note", "Notes", "IPF.StickyNote"),
    ];

    /// <summary>Which store an entry is one of — including the account copies.</summary>
    private static (string Path, ItemKind Kind, string Class)? ItemStoreOf(string fullName)
    {
        // Matches a store file at the archive root or at the end of any deeper path. Example:
        // "Accounts/Work/Calendar/Calendar.xml" has four parts, so the folder path is
        // "Work/Calendar". "Calendar/Calendar.xml" has two parts and gives "Calendar".
        foreach (var store in ItemStores)
            if (fullName.EndsWith("/" + store.Entry, StringComparison.OrdinalIgnoreCase)
                || fullName.Equals(store.Entry, StringComparison.OrdinalIgnoreCase))
            {
                var parts = fullName.Split('/');
                var path = parts[0] == "Accounts" && parts.Length > 3
                    ? parts[1] + "/" + store.Path : store.Path;
                return (path, store.Kind, store.Class);
            }
        return null;
    }

    /// <summary>
    /// Parsed store lists are cached per archive and entry until the source is disposed. Every
    /// caller gets the same list instance, so the record indices in _records stay valid.
    /// </summary>
    private List<XElement> ReadStore(int archive, string entryName, ItemKind kind)
    {
        lock (_zipLock)
        {
            if (_storeCache.TryGetValue((archive, entryName), out var cached))
                return cached;
            using var stream = _archives[archive].GetEntry(entryName)!.Open();
            // The record element name comes from the first ItemStores row of that kind.
            var container = ItemStores.First(s => s.Kind == kind).Element; // e.g. "contact"
            var doc = XDocument.Load(stream);
            var result = doc.Root?.Elements(container).ToList() ?? [];
            _storeCache[(archive, entryName)] = result;
            return result;
        }
    }

    /// <summary>
    /// Each record is summarised by its kind and given an id. _records keeps the record's position
    /// in the cached list, so ItemForPst and ItemDetail can find it again. On an error, records
    /// added so far stay and the rest of the store is skipped with a warning.
    /// </summary>
    private void IndexItems(int archive, FolderBuilder folder, ZipArchiveEntry entry, ItemKind kind)
    {
        try
        {
            var records = ReadStore(archive, entry.FullName, kind);
            for (var i = 0; i < records.Count; i++)
            {
                PreviewItem summary = kind switch
                {
                    ItemKind.Contact => OutlookItems.Summary(Contact(records[i])),
                    ItemKind.Group => OutlookItems.Summary(Group(records[i])),
                    ItemKind.Appointment => OutlookItems.Summary(Appointment(records[i])),
                    ItemKind.Task => OutlookItems.Summary(Task(records[i])),
                    _ => OutlookItems.Summary(Note(records[i])),
                };
                var id = AddItem(folder, summary);
                _records[id] = (archive, entry.FullName, kind, i);
            }
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException or IOException or FormatException)
        {
            Warn($"'{folder.Name}' could not be read: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the record from the store cache and converts it with the OutlookItems builder for its
    /// kind. A Group becomes a distribution list.
    /// </summary>
    private MessageContent ItemForPst(uint itemId)
    {
        var (archive, entry, kind, index) = _records[itemId];
        var element = ReadStore(archive, entry, kind)[index];
        return kind switch
        {
            ItemKind.Contact => OutlookItems.Contact(Contact(element)),
            ItemKind.Group => OutlookItems.DistributionList(Group(element)),
            ItemKind.Appointment => OutlookItems.Appointment(Appointment(element)),
            ItemKind.Task => OutlookItems.Task(Task(element)),
            _ => OutlookItems.Note(Note(element)),
        };
    }

    /// <summary>
    /// Same lookup as ItemForPst, but produces a preview detail.
    /// </summary>
    private PreviewDetail ItemDetail(uint itemId)
    {
        var (archive, entry, kind, index) = _records[itemId];
        var element = ReadStore(archive, entry, kind)[index];
        return kind switch
        {
            ItemKind.Contact => OutlookItems.Detail(Contact(element)),
            ItemKind.Group => OutlookItems.Detail(Group(element)),
            ItemKind.Appointment => OutlookItems.Detail(Appointment(element)),
            ItemKind.Task => OutlookItems.Detail(Task(element)),
            _ => OutlookItems.Detail(Note(element)),
        };
    }

    /// <summary>
    /// Each field is taken from its record element, and a missing element leaves the field null.
    /// Notes prefer the plain version and otherwise convert the HTML version to text.
    /// </summary>
    private static ContactInfo Contact(XElement e)
    {
        var contact = new ContactInfo
        {
            DisplayName = Value(e, "OPFContactCopyDisplayName"),
            Prefix = Value(e, "OPFContactCopyTitle"),
            FirstName = Value(e, "OPFContactCopyFirstName"),
            MiddleName = Value(e, "OPFContactCopyMiddleName"),
            LastName = Value(e, "OPFContactCopyLastName"),
            Suffix = Value(e, "OPFContactCopySetNameSuffix"),
            NickName = Value(e, "OPFContactCopyNickName"),
            Company = Value(e, "OPFContactCopyBusinessCompany"),
            JobTitle = Value(e, "OPFContactCopyBusinessTitle"),
            Department = Value(e, "OPFContactCopyBusinessDepartment"),
            Office = Value(e, "OPFContactCopyBusinessOffice"),
            SpouseName = Value(e, "OPFContactCopySpousesName"),
            Hobbies = Value(e, "OPFContactCopyInterests"),
            Notes = PlainOrHtml(Value(e, "OPFContactCopyNotesPlain"), Value(e, "OPFContactCopyNotes")),
            BusinessWebPage = Value(e, "OPFContactCopyBusinessHomePage"),
            PersonalWebPage = Value(e, "OPFContactCopyHomeWebPage"),
            BusinessAddress = Address(e, "Business"),
            HomeAddress = Address(e, "Home"),
            OtherAddress = Address(e, "Other"),
            Birthday = Time(e, "OPFContactCopyBirthday"),
            Anniversary = Time(e, "OPFContactCopyAnniversary"),
            Modified = Time(e, "OPFContactCopyModDate"),
            InstantMessaging = e.Element("OPFContactCopyDefaultIMAddress")?.Element("contactEmailAddress")?
                                 .Attribute("OPFContactEmailAddressAddress")?.Value,
        };
        // Blank child names are skipped and the others are trimmed.
        foreach (var child in e.Element("OPFContactCopyChildren")?.Elements("string") ?? [])
            if (!string.IsNullOrWhiteSpace(child.Value))
                contact.Children.Add(child.Value.Trim());

        // primary/default address first, so that it becomes Email1
        foreach (var email in (e.Element("OPFContactCopyEmailAddressList")?.Elements("contactEmailAddress") ?? [])
                 .Where(a => (string?)a.Attribute("OPFContactEmailAddressType") != "5")
                 .OrderByDescending(a => (string?)a.Attribute("OPFContactEmailAddressIsDefault") == "1"))
        {
            var address = ((string?)email.Attribute("OPFContactEmailAddressAddress") ?? "").Trim();
            if (address.Length > 0 && !contact.Emails.Any(x => x.Address.Equals(address, StringComparison.OrdinalIgnoreCase)))
                contact.Emails.Add(new MailPerson(contact.DisplayName ?? "", address));
        }
        // Only non-empty numbers are copied; each record field fills one PhoneKind.
        foreach (var (field, kind) in Phones)
        {
            var v = Value(e, field);
            if (v is { Length: > 0 })
                contact.Phones[kind] = v;
        }
        contact.Categories.AddRange(Categories(e, "OPFContactCopyCategoryList"));
        return contact;
    }

    /// <summary>
    /// Each row pairs a contact record element with the PhoneKind it fills. Contact walks the whole
    /// table.
    /// </summary>
    private static readonly (string Field, PhoneKind Kind)[] Phones =
    [
        ("OPFContactCopyBusinessPhone", PhoneKind.Business),
        ("OPFContactCopyBusinessPhone2", PhoneKind.Business2),
        ("OPFContactCopyHomePhone", PhoneKind.Home),
        ("OPFContactCopyHomePhone2", PhoneKind.Home2),
        ("OPFContactCopyCellPhone", PhoneKind.Mobile),
        ("OPFContactCopyBusinessFax", PhoneKind.BusinessFax),
        ("OPFContactCopyHomeFax", PhoneKind.HomeFax),
        ("OPFContactCopyOtherFax", PhoneKind.OtherFax),
        ("OPFContactCopyPager", PhoneKind.Pager),
        ("OPFContactCopyAssistantPhone", PhoneKind.Assistant),
        ("OPFContactCopyRadioPhone", PhoneKind.Radio),
        ("OPFContactMainPhone", PhoneKind.Primary),
        ("OPFContactCopyOtherPhone", PhoneKind.Other),
    ];

    /// <summary>
    /// Builds the five element names from the kind. "Home", for example, reads
    /// OPFContactCopyHomeStreetAddress, …HomeCity, …HomeState, …HomeZip and …HomeCountry. When the
    /// resulting address is empty, there is no address.
    /// </summary>
    private static PostalAddress? Address(XElement e, string kind)
    {
        var address = new PostalAddress(
            Value(e, "OPFContactCopy" + kind + "StreetAddress"),
            Value(e, "OPFContactCopy" + kind + "City"),
            Value(e, "OPFContactCopy" + kind + "State"),
            Value(e, "OPFContactCopy" + kind + "Zip"),
            Value(e, "OPFContactCopy" + kind + "Country"));
        return address.IsEmpty ? null : address;
    }

    /// <summary>
    /// Without a display name the group is called "Contact group". Members are read with the same
    /// "emailAddress" parsing as message recipients.
    /// </summary>
    private static DistributionListInfo Group(XElement e)
    {
        var group = new DistributionListInfo
        {
            Name = Value(e, "OPFGroupCopyDisplayName") ?? "Contact group",
            Modified = Time(e, "OPFGroupCopyModDate"),
        };
        group.Members.AddRange(People(e, "OPFGroupCopyMemberList"));
        group.Categories.AddRange(Categories(e, "OPFGroupCopyCategoryList"));
        return group;
    }

    private static AppointmentInfo Appointment(XElement e)
    {
        // A missing start becomes the Unix epoch. A missing end equals the start, giving an event
        // of zero length.
        var start = Time(e, "OPFCalendarEventCopyStartTime") ?? DateTime.UnixEpoch;
        var appointment = new AppointmentInfo
        {
            Subject = Value(e, "OPFCalendarEventCopySummary") ?? "(no subject)",
            Body = PlainOrHtml(Value(e, "OPFCalendarEventCopyDescriptionPlain"), Value(e, "OPFCalendarEventCopyDescription")),
            Location = Value(e, "OPFCalendarEventCopyLocation"),
            StartUtc = start,
            EndUtc = Time(e, "OPFCalendarEventCopyEndTime") ?? start,
            AllDay = IsTrue(Value(e, "OPFCalendarEventGetIsAllDayEvent")),
            Zone = TimeZoneBlobs.Find(Value(e, "OPFCalendarEventCopyStartTimeZone")),
            BusyStatus = Value(e, "OPFCalendarEventCopyFreeBusyStatus") switch
            {
                "1" => BusyStatus.Free,
                "2" => BusyStatus.Tentative,
                "3" => BusyStatus.OutOfOffice,
                "4" => BusyStatus.WorkingElsewhere,
                _ => BusyStatus.Busy,
            },
            Private = IsTrue(Value(e, "OPFCalendarEventGetIsPrivate")),
            ReminderMinutes = IsTrue(Value(e, "OPFCalendarEventGetHasReminder"))
                              && Number(Value(e, "OPFCalendarEventCopyReminderDelta")) is { } delta
                ? (int)(delta / 60) : null,
            Modified = Time(e, "OPFCalendarEventCopyModDate"),
        };
        var organizer = Value(e, "OPFCalendarEventCopyOrganizer");
        // The organizer is stored as text and split by ParsePerson.
        if (organizer is { Length: > 0 })
            appointment.Organizer = ParsePerson(organizer);
        foreach (var a in e.Element("OPFCalendarEventCopyAttendeeList")?.Elements("appointmentAttendee") ?? [])
        {
            // Name and address are read from a child element when present, otherwise from an
            // attribute of the same name.
            var person = new MailPerson(Value(a, "OPFCalendarAttendeeName") ?? (string?)a.Attribute("OPFCalendarAttendeeName") ?? "",
                                        Value(a, "OPFCalendarAttendeeAddress") ?? (string?)a.Attribute("OPFCalendarAttendeeAddress") ?? "");
            if (!person.IsEmpty)
                appointment.Attendees.Add((person, (Value(a, "OPFCalendarAttendeeType") ?? (string?)a.Attribute("OPFCalendarAttendeeType")) switch
                {
                    "1" => 2, // optional
                    "2" => 3, // resource
                    _ => 1,
                }));
        }
        // A recurrence is attached only when the recurring flag is set and the element exists.
        // Recurrence may still return null, and then the event stays single.
        if (IsTrue(Value(e, "OPFCalendarEventIsRecurring")))
            if (e.Element("OPFCalendarEventCopyRecurrence") is { } recurrence)
                appointment.Recurrence = Recurrence(recurrence, appointment);
        appointment.Categories.AddRange(Categories(e, "OPFCalendarEventCopyCategoryList"));
        return appointment;
    }

    /// <summary>"Name &lt;address&gt;" or just an address, as Outlook for Mac writes organizers.</summary>
    private static MailPerson ParsePerson(string text)
    {
        // For text like "\"Team Desk\" <address>", the quotes are dropped and the name and address
        // split. Text without angle brackets becomes an address with an empty name.
        var nameAndAddress = NameAndAddress.Match(text);
        return nameAndAddress.Success
            ? new MailPerson(nameAndAddress.Groups["name"].Value, nameAndAddress.Groups["addr"].Value)
            : new MailPerson("", text.Trim());
    }

    /// <summary>
    /// Invariant-culture float parsing; text that does not parse, or null, gives null.
    /// </summary>
    private static double? Number(string? text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// The recurrence of an Outlook for Mac event; null for a pattern kind that is not known.
    /// </summary>
    private static RecurrenceInfo? Recurrence(XElement rec, AppointmentInfo appointment)
    {
        // Int is only called after the null check below, so pattern is set whenever it runs.
        var pattern = rec.Element("OPFRecurrencePattern");
        int Int(string name, int fallback)
            => int.TryParse(Value(pattern!, name), out var value) ? value : fallback;
        if (pattern is null)
            return null;
        // Interval is at least 1, so "0", a negative value or a missing interval becomes 1. The
        // start date is the date part of the appointment's LocalStart.
        var recurrence = new RecurrenceInfo { Interval = Math.Max(1, Int("OPFRecurrencePatternInterval", 1)),
                                              Start = DateOnly.FromDateTime(appointment.LocalStart) };
        var days = DaysOfWeek(pattern.Element("OPFRecurrencePatternDaysOfWeek"));
        switch (Value(pattern, "OPFRecurrencePatternType"))
        {
            case "OPFRecurrencePatternDaily":
                recurrence.Kind = RecurrenceKind.Daily;
                break;
            case "OPFRecurrencePatternWeekly":
                recurrence.Kind = RecurrenceKind.Weekly;
                // A weekly pattern with no day set falls back to the start's weekday. A start on a
                // Wednesday (DayOfWeek 3) gives 1 << 3 = 8.
                recurrence.DaysOfWeek = days != 0 ? days : 1 << (int)recurrence.Start.DayOfWeek;
                break;
            case "OPFRecurrencePatternAbsoluteMonthly":
                recurrence.Kind = RecurrenceKind.Monthly;
                // Without a stored day of month, the start's day is used.
                recurrence.DayOfMonth = Int("OPFRecurrencePatternDayOfMonth", recurrence.Start.Day);
                break;
            case "OPFRecurrencePatternRelativeMonthly":
                recurrence.Kind = RecurrenceKind.MonthlyNth;
                recurrence.Nth = Int("OPFRecurrencePatternWeek", 1);
                recurrence.DaysOfWeek = days;
                break;
            case "OPFRecurrencePatternAbsoluteYearly":
                recurrence.Kind = RecurrenceKind.Yearly;
                recurrence.DayOfMonth = Int("OPFRecurrencePatternDayOfMonth", recurrence.Start.Day);
                // A missing month falls back to the start's month.
                recurrence.Month = Int("OPFRecurrencePatternMonth", recurrence.Start.Month);
                break;
            case "OPFRecurrencePatternRelativeYearly":
                recurrence.Kind = RecurrenceKind.YearlyNth;
                recurrence.Nth = Int("OPFRecurrencePatternWeek", 1);
                recurrence.Month = Int("OPFRecurrencePatternMonth", recurrence.Start.Month);
                recurrence.DaysOfWeek = days;
                break;
            default:
                // Unknown pattern types give no recurrence at all.
                return null;
        }
        // "the 2nd" means nothing without a day
        if (recurrence.Kind is RecurrenceKind.MonthlyNth or RecurrenceKind.YearlyNth && recurrence.DaysOfWeek == 0)
            recurrence.DaysOfWeek = 1 << (int)recurrence.Start.DayOfWeek;
        // The end is chosen in this order: the no-end flag, then a count of at least 1 when the
        // numbered flag is set (truncated to an int), then an end date. When none applies, the
        // series never ends.
        if (IsTrue(Value(rec, "OPFRecurrenceIsNoEnd")))
            recurrence.End = RecurrenceEnd.Never;
        else if (IsTrue(Value(rec, "OPFRecurrenceIsNumbered")) && Number(Value(rec, "OPFRecurrenceGetOccurenceCount")) is { } count && count >= 1)
        {
            recurrence.End = RecurrenceEnd.AfterCount;
            recurrence.Count = (int)count;
        }
        else if (Time(rec, "OPFRecurrenceCopyEndDate") is { } ended)
        {
            recurrence.End = RecurrenceEnd.ByDate;
            // The end date is stored in UTC and is converted to the appointment's ZoneOrUtc before
            // its date is taken, so the series ends on the local calendar day.
            recurrence.EndDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(ended, appointment.ZoneOrUtc));
        }
        else
            recurrence.End = RecurrenceEnd.Never;
        return recurrence;
    }

    /// <summary>
    /// Outlook for Mac writes one element per day — sunday … saturday — and the presets weekdays,
    /// weekenddays and alldays. Bit 0 is Sunday, bit 6 Saturday.
    /// </summary>
    private static int DaysOfWeek(XElement? days)
    {
        // On is only called after the null check below. A missing days element gives 0, which
        // callers treat as "no day stored".
        bool On(string name) => IsTrue(Value(days!, name));
        if (days is null)
            return 0;
        // allDays wins outright with all seven bits (127).
        if (On("allDays"))
            return 0b1111111;
        var mask = 0;
        // weekdays sets bits 1–5, Monday to Friday.
        if (On("weekdays"))
            mask |= 0b0111110;
        if (On("weekenddays"))
            mask |= 0b1000001; // sat sun
        string[] names = ["sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday"];
        // Single days are ORed on top of the presets. weekdays plus saturday gives 0b0111110 |
        // 0b1000000 = 126.
        for (var i = 0; i < 7; i++)
            if (On(names[i]))
                mask |= 1 << i;
        return mask;
    }

    /// <summary>
    /// Priority "1" or "2" gives importance 2, "4" or "5" gives 0, and anything else gives 1. With
    /// adds the categories inside this single expression.
    /// </summary>
    private static TaskInfo Task(XElement e) => new TaskInfo
    {
        Subject = Value(e, "OPFTaskCopyName") ?? "(no subject)",
        Body = PlainOrHtml(Value(e, "OPFTaskCopyNotePlain"), Value(e, "OPFTaskCopyNote")),
        Start = Time(e, "OPFTaskCopyStartDateTime"),
        Due = Time(e, "OPFTaskCopyDueDateTime"),
        Completed = Time(e, "OPFTaskCopyCompletedDateTime"),
        Reminder = Time(e, "OPFTaskCopyReminderTime"),
        Importance = Value(e, "OPFTaskGetPriority") switch
        {
            "1" or "2" => 2,
            "4" or "5" => 0,
            _ => 1,
        },
        Modified = Time(e, "OPFTaskCopyModDate"),
    }.With(t => t.Categories.AddRange(Categories(e, "OPFTaskCopyCategoryList")));

    /// <summary>
    /// A missing title or text becomes an empty string, and the text is always converted from the
    /// HTML element.
    /// </summary>
    private static NoteInfo Note(XElement e) => new()
    {
        Title = Value(e, "OPFNoteCopyTitle") ?? "",
        Text = PlainOrHtml(null, Value(e, "OPFNoteCopyText")) ?? "",
        Created = Time(e, "OPFNoteCopyCreationDate"),
        Modified = Time(e, "OPFNoteCopyModDate"),
    };

    /// <summary>
    /// Names are trimmed and blank ones dropped. Distinct compares ordinally, so "Work" and "work"
    /// are both kept.
    /// </summary>
    private static IEnumerable<string> Categories(XElement e, string list)
        => (e.Element(list)?.Elements("category") ?? [])
            .Select(c => ((string?)c.Attribute("OPFCategoryCopyName") ?? "").Trim())
            .Where(n => n.Length > 0)
            .Distinct();

    /// <summary>
    /// Plain text wins when it is not blank. Otherwise the HTML is converted to text, and null is
    /// returned when both are blank.
    /// </summary>
    private static string? PlainOrHtml(string? plain, string? html)
        => string.IsNullOrWhiteSpace(plain)
            ? (string.IsNullOrWhiteSpace(html) ? null : BodyExtractor.HtmlToText(html!))
            : plain;

    /// <summary>
    /// Accepts an optional quoted name followed by an address in angle brackets, with surrounding
    /// whitespace. The lazy name group leaves trailing spaces to the \s* before "&lt;".
    /// </summary>
    private static readonly Regex NameAndAddress = new("^\\s*\"?(?<name>[^\"<]*?)\"?\\s*<(?<addr>[^>]+)>\\s*$");
}

/// <summary>
/// Visible only inside this file; it exists for the Task builder above.
/// </summary>
file static class SourceExtensions
{
    /// <summary>Applies an action to a value and hands the value back.</summary>
    public static T With<T>(this T value, Action<T> apply)
    {
        // The action runs on the same instance that is returned, so changes made inside it show on
        // the result.
        apply(value);
        return value;
    }
}
