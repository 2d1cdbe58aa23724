/*
 * Gives read-only browsing of a mailbox file: a folder tree, per-folder item lists and one item's
 * detail. A session is either in conversion mode, which walks folder objects and their subfolder
 * and message lists, or in node mode (opened through the repairer), which instead reads the
 * parent-to-children NID map and sorts children by NID type. The tree is built on the first
 * RootFolder access and then cached. Item lists try the folder's contents table first and fall
 * back to opening each message. Most format errors turn into empty lists or placeholder rows
 * instead of propagating.
 */
using BriroNor.Core.Conversion;
using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;
using BriroNor.Core.Ndb;
using BriroNor.Core.Recovery;

namespace BriroNor.Core.Preview;

/// <summary>Read-only browsing of a mailbox file: folder tree, item lists and single-item detail.
/// Opened either directly for conversion or through the repairer, which rebuilds the tree from nodes.</summary>
public sealed class PreviewSession : IPreviewSource, IDisposable
{
    private const int PidTagDisplayName = 0x3001;
    private const int PidTagMessageFlags = 0x0E07;
    private const int PidTagSubject = 0x0037;
    private const int PidTagSentRepresentingName = 0x0042;
    private const int PidTagMessageDeliveryTime = 0x0E06;
    private const int PidTagClientSubmitTime = 0x0039;
    private const int PidTagLastModificationTime = 0x3008;
    private const int PidTagMessageSize = 0x0E08;
    private const int PidTagMessageClass = 0x001A;
    private const int PidTagDisplayTo = 0x0E04;
    private const int PidTagDisplayCc = 0x0E03;
    private const int PidTagAttachDataBinary = 0x3701;

    /// <summary>
    /// Bit masks tested against the message flags value; for example, flags 0x11 gives IsRead true
    /// and HasAttachments true, and a missing value counts as 0.
    /// </summary>
    private const int MessageFlagRead = 0x01;
    private const int MessageFlagHasAttachment = 0x10;

    /// <summary>
    /// True only for sessions from OpenForRepair; it switches SubFolders and MessageNids to the
    /// ChildrenByParent map.
    /// </summary>
    private readonly bool _nodeMode;
    /// <summary>
    /// Filled once by RootFolder; later calls return the same tree.
    /// </summary>
    private PreviewFolder? _root;

    public PstFile File { get; }
    public RepairSource? RepairSource { get; }
    public HealthReport? Health => RepairSource?.Health;
    public string Path => File.Path;

    private PreviewSession(PstFile file, RepairSource? repair, bool nodeMode)
    {
        File = file;
        RepairSource = repair;
        _nodeMode = nodeMode;
    }

    public static PreviewSession OpenForConversion(string path) =>
        new(PstFile.Open(path), null, false);

    public static PreviewSession OpenForRepair(
        string path,
        RepairOptions? options = null,
        IProgress<ConversionProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The session browses the repairer's file and keeps the repair source so Dispose can
        // release it.
        var repair = PstRepairer.Prepare(path, options, progress, ct);
        return new PreviewSession(repair.File, repair, true);
    }

    public PreviewFolder RootFolder => _root ??= BuildTree();

    private PreviewFolder BuildTree()
    {
        var rootNid = StoreLayout.FindIpmSubtree(File);
        // The root is seeded into seen so a child that points back to it is skipped instead of
        // looping.
        var seen = new HashSet<uint> { rootNid };
        // The root's ItemCount is left at 0; only child folders get a count.
        var root = new PreviewFolder { Nid = rootNid, Name = SafeStoreName(), ItemCount = 0 };
        AddChildren(root, seen, 0);
        return root;
    }

    private string SafeStoreName()
    {
        try
        {
            var name = File.Store.GetString(PidTagDisplayName);
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        catch (PstFormatException) { }
        // Used when the store has no display name, a blank one, or cannot be read.
        return System.IO.Path.GetFileNameWithoutExtension(File.Path);
    }

    private void AddChildren(PreviewFolder parent, HashSet<uint> seen, int depth)
    {
        // Caps recursion, so folders nested deeper than this are left out of the tree.
        if (depth > 64) return;
        foreach (var folder in SubFolders(parent.Nid))
        {
            // A NID already placed in the tree is skipped, so a folder reachable from two parents
            // appears only under the first one visited.
            if (!seen.Add(folder.Nid)) continue;
            string? containerClass = null;
            // A failing ContainerClass read still keeps the folder, just with a null class.
            try { containerClass = folder.ContainerClass; }
            catch (PstFormatException) { }
            var child = new PreviewFolder
            {
                Nid = folder.Nid,
                Name = StoreLayout.SafeName(folder),
                ContainerClass = containerClass,
                ItemCount = CountItems(folder),
            };
            parent.Children.Add(child);
            AddChildren(child, seen, depth + 1);
        }
    }

    private List<PstFolder> SubFolders(uint nid)
    {
        // In node mode, children are sorted by NID for a stable order, and only NIDs of the
        // normal-folder type are kept.
        if (_nodeMode)
        {
            var result = new List<PstFolder>();
            if (File.ChildrenByParent.TryGetValue(nid, out var children))
            {
                foreach (var childNid in children.OrderBy(k => k))
                {
                    if (Nid.TypeOf(childNid) == NidType.NormalFolder)
                        result.Add(File.GetFolder(childNid));
                }
            }
            return result;
        }
        try
        {
            // Search folders are dropped; a format error hides this folder's subfolders but leaves
            // its siblings in place.
            return File.GetFolder(nid).SubFolders().Where(f => !f.IsSearchFolder).ToList();
        }
        catch (PstFormatException)
        {
            return new List<PstFolder>();
        }
    }

    private int CountItems(PstFolder f) => MessageNids(f.Nid).Count;

    /// <summary>
    /// Node mode returns the message-typed children sorted by NID; otherwise the folder's own list
    /// is used, and a format error yields an empty list.
    /// </summary>
    public List<uint> MessageNids(uint folderNid)
    {
        if (_nodeMode)
        {
            if (!File.ChildrenByParent.TryGetValue(folderNid, out var children))
                return new List<uint>();
            return children.Where(k => Nid.TypeOf(k) == NidType.NormalMessage).OrderBy(k => k).ToList();
        }
        try
        {
            return File.GetFolder(folderNid).MessageNids();
        }
        catch (PstFormatException)
        {
            return new List<uint>();
        }
    }

    /// <summary>
    /// At most max rows are returned; cancellation is checked before each row in both paths.
    /// </summary>
    public List<PreviewItem> GetItems(uint folderNid, int max = 5000, CancellationToken ct = default)
    {
        var items = new List<PreviewItem>();

        // Fast path: the folder's contents table already holds the list columns.
        if (!_nodeMode && File.Header.Kind != PstFileKind.Ost)
        {
            try
            {
                foreach (var row in TableContext.Open(File.Ndb, File.GetFolder(folderNid).ContentsTableNid).ReadRows())
                {
                    ct.ThrowIfCancellationRequested();
                    if (items.Count >= max) break;
                    var flags = row.GetInt32(PidTagMessageFlags).GetValueOrDefault();
                    // Date falls back from delivery time to submit time to last modification time;
                    // missing sender and class become "" and "IPM.Note".
                    items.Add(new PreviewItem
                    {
                        Nid = row.RowId,
                        Subject = PstMessage.CleanSubject(row.GetString(PidTagSubject)),
                        From = row.GetString(PidTagSentRepresentingName) ?? "",
                        Date = row.GetTime(PidTagMessageDeliveryTime)
                            ?? row.GetTime(PidTagClientSubmitTime)
                            ?? row.GetTime(PidTagLastModificationTime),
                        Size = row.GetInt32(PidTagMessageSize).GetValueOrDefault(),
                        HasAttachments = (flags & MessageFlagHasAttachment) != 0,
                        IsRead = (flags & MessageFlagRead) != 0,
                        MessageClass = row.GetString(PidTagMessageClass) ?? "IPM.Note",
                    });
                }
                return items;
            }
            catch (PstFormatException)
            {
                // Partial rows are discarded so the slow path below rebuilds the list without
                // duplicates.
                items.Clear();
            }
        }

        // Slow path: open each message on its own; damaged ones still get a row.
        foreach (var nid in MessageNids(folderNid))
        {
            ct.ThrowIfCancellationRequested();
            if (items.Count >= max) break;
            try
            {
                // Only format and invalid-data errors are caught here; other exceptions leave the
                // method.
                var message = File.GetMessage(nid);
                var props = message.Properties;
                var flags = props.GetInt32(PidTagMessageFlags).GetValueOrDefault();
                items.Add(new PreviewItem
                {
                    Nid = nid,
                    Subject = message.Subject,
                    From = message.SenderName ?? "",
                    Date = message.DeliveryTime ?? props.GetTime(PidTagLastModificationTime),
                    Size = props.GetInt32(PidTagMessageSize).GetValueOrDefault(),
                    HasAttachments = (flags & MessageFlagHasAttachment) != 0,
                    IsRead = (flags & MessageFlagRead) != 0,
                    MessageClass = message.MessageClass,
                });
            }
            catch (Exception ex) when (ex is PstFormatException or InvalidDataException)
            {
                // The placeholder keeps the NID so the damaged item still shows up and is counted
                // toward max.
                items.Add(new PreviewItem { Nid = nid, Subject = "(damaged item)" });
            }
        }
        return items;
    }

    public PreviewDetail GetDetail(uint nid)
    {
        // Errors from opening the message are not caught, so callers see them.
        var message = File.GetMessage(nid);
        var props = message.Properties;
        var detail = new PreviewDetail
        {
            Subject = message.Subject,
            From = FormatAddress(message.SenderName, message.SenderEmail),
            To = props.GetString(PidTagDisplayTo) ?? "",
            Cc = props.GetString(PidTagDisplayCc) ?? "",
            Date = message.DeliveryTime,
            MessageClass = message.MessageClass,
            Body = BodyExtractor.GetText(message, 200000),
        };
        try
        {
            // An attachment failure ends the loop quietly; attachments added before it stay in the
            // list.
            foreach (var attachment in message.Attachments())
            {
                // Size uses the length of the binary data when present, otherwise the attachment's
                // own Size.
                detail.Attachments.Add(new PreviewAttachment
                {
                    FileName = attachment.FileName,
                    Size = attachment.Properties.GetBinary(PidTagAttachDataBinary)?.Length ?? attachment.Size,
                    IsEmbeddedMessage = attachment.Method == AttachMethod.EmbeddedMessage,
                });
            }
        }
        catch (Exception ex) when (ex is PstFormatException or InvalidDataException) { }
        return detail;
    }

    /// <summary>
    /// With name N and email E this gives "N &lt;E&gt;"; with no email or a "/O=" email it gives N;
    /// with no name, or a name equal to the email, it gives E.
    /// </summary>
    private static string FormatAddress(string? name, string? email)
    {
        // Exchange legacy DNs ("/O=...") are not useful to show.
        if (string.IsNullOrEmpty(email) || email.StartsWith("/O=", StringComparison.OrdinalIgnoreCase))
            return name ?? "";
        if (string.IsNullOrEmpty(name) || name == email)
            return email;
        return name + " <" + email + ">";
    }

    /// <summary>
    /// Only one of the two is disposed: RepairSource when the session came from the repairer,
    /// otherwise File.
    /// </summary>
    public void Dispose()
    {
        if (RepairSource != null)
        {
            RepairSource.Dispose();
            return;
        }
        File.Dispose();
    }
}
