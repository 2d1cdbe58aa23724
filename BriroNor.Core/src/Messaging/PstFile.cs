/*
 * Models a message store as a lazy object graph over the NDB layer. PstFile opens nodes by NID,
 * PstFolder reads folder properties and its hierarchy and contents tables, PstMessage reads
 * properties, recipients and attachments from its node and subnodes, and PstAttachment yields
 * payload bytes or an embedded message. Property contexts, the named-property map and the
 * parent-to-children map are built on first access and cached in fields. Folders and messages are
 * reached through NIDs taken from table row indexes, and the NID type decides whether a row counts
 * as a folder. Disposing PstFile disposes the reader that all derived objects share.
 */
using System.Buffers.Binary;
using BriroNor.Core.Ltp;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Messaging;

/// <summary>
/// A message store opened from a .pst file. Owns the file handle.
/// </summary>
public sealed class PstFile : IDisposable
{
    /// <summary>
    /// These caches are filled on first use by Store, NamedProperties and ChildrenByParent, and
    /// they are kept for the object's lifetime.
    /// </summary>
    private PropertyContext? _store;
    private NamedPropertyMap? _named;
    private Dictionary<uint, List<uint>>? _childrenByParent;

    public NdbReader Ndb { get; }
    public PstHeader Header => Ndb.Header;
    public string Path { get; }

    private PstFile(NdbReader ndb, string path)
    {
        Ndb = ndb;
        Path = path;
    }

    /// <summary>
    /// Dispose disposes Ndb in both overloads, so a reader passed to the second overload is owned
    /// by the PstFile from then on.
    /// </summary>
    public static PstFile Open(string path) => new(new NdbReader(path), path);
    /// <summary>Wraps an already opened reader.</summary>
    public static PstFile Open(NdbReader ndb, string path) => new(ndb, path);

    /// <summary>Message store properties (PR_DISPLAY_NAME, PR_IPM_SUBTREE_ENTRYID, …).</summary>
    public PropertyContext Store => _store ??= PropertyContext.Open(Ndb, 0x21);

    /// <summary>
    /// Falls back to the file name without its extension when the store has no display name.
    /// </summary>
    public string DisplayName => Store.GetString(PropIds.DisplayName) ?? System.IO.Path.GetFileNameWithoutExtension(Path);

    /// <summary>True when the store's password property is set to a non-zero value.</summary>
    public bool HasPassword => (Store.GetInt32(PropIds.PstPassword) ?? 0) != 0;

    public NamedPropertyMap NamedProperties => _named ??= NamedPropertyMap.Load(Ndb);

    public PstFolder RootFolder => GetFolder(0x122);
    /// <summary>
    /// GetFolder only records the NID, so a bad NID fails later when properties or tables are read.
    /// GetMessage opens the node immediately and fails here.
    /// </summary>
    public PstFolder GetFolder(uint nid) => new(this, nid);
    public PstMessage GetMessage(uint nid) => new(this, LtpNode.Open(Ndb, nid), embedded: false);

    /// <summary>Well-known folders are recorded as EntryIDs in the message store; the NID
    /// sits in bytes 20..23 of the EntryID.</summary>
    public uint StoreFolderNid(ushort entryIdProp)
    {
        var entryId = Store.GetBinary(entryIdProp);
        // A missing entry ID, or one shorter than 24 bytes, yields 0 rather than throwing.
        return entryId is { Length: >= 24 }
            ? BinaryPrimitives.ReadUInt32LittleEndian(entryId.AsSpan(20))
            : 0;
    }

    /// <summary>Maps parent NID → child NIDs using the node table's parent field.</summary>
    public IReadOnlyDictionary<uint, List<uint>> ChildrenByParent
    {
        get
        {
            // The map is built once, by walking every node. Nodes whose parent is 0 or themselves
            // are left out, so no node lists itself as its own child.
            if (_childrenByParent is not null) return _childrenByParent;
            var map = new Dictionary<uint, List<uint>>();
            foreach (var node in Ndb.EnumerateNodes())
            {
                if (node.NidParent == 0 || node.NidParent == node.Nid) continue;
                if (!map.TryGetValue(node.NidParent, out var list)) map[node.NidParent] = list = new();
                list.Add(node.Nid);
            }
            return _childrenByParent = map;
        }
    }

    /// <summary>
    /// Walks folders depth-first in pre-order. Subfolders are pushed in reverse so they pop in
    /// table order. The seen set stops a folder that is reached twice, including one that is its
    /// own descendant, from being yielded again or looping forever. Folders are read lazily as
    /// enumeration advances.
    /// </summary>
    public IEnumerable<PstFolder> EnumerateFolders()
    {
        var stack = new Stack<PstFolder>();
        var seen = new HashSet<uint>();
        stack.Push(RootFolder);
        while (stack.Count > 0)
        {
            var f = stack.Pop();
            if (!seen.Add(f.Nid)) continue;
            yield return f;
            var subs = f.SubFolders();
            for (int i = subs.Count - 1; i >= 0; i--)
                stack.Push(subs[i]);
        }
    }

    public void Dispose() => Ndb.Dispose();
}

public sealed class PstFolder
{
    private PropertyContext? _props;

    public PstFile File { get; }
    public uint Nid { get; }

    internal PstFolder(PstFile file, uint nid) { File = file; Nid = nid; }

    /// <summary>
    /// Opened on first use, so a missing folder node throws here rather than at construction.
    /// </summary>
    public PropertyContext Properties => _props ??= PropertyContext.Open(File.Ndb, Nid);
    public string Name => Properties.GetString(PropIds.DisplayName) ?? string.Empty;
    public string? ContainerClass => Properties.GetString(PropIds.ContainerClass);
    public int ContentCount => Properties.GetInt32(PropIds.ContentCount) ?? 0;
    public int UnreadCount => Properties.GetInt32(PropIds.ContentUnreadCount) ?? 0;
    public bool IsSearchFolder => Ndb.Nid.TypeOf(Nid) == NidType.SearchFolder;

    /// <summary>
    /// The table NIDs are derived from the folder NID by replacing only its type.
    /// </summary>
    public uint HierarchyTableNid => Ndb.Nid.WithType(Nid, NidType.HierarchyTable);
    public uint ContentsTableNid => Ndb.Nid.WithType(Nid, NidType.ContentsTable);
    public uint AssocContentsTableNid => Ndb.Nid.WithType(Nid, NidType.AssocContentsTable);

    public List<PstFolder> SubFolders()
    {
        var list = new List<PstFolder>();
        try
        {
            // A missing or unreadable hierarchy table makes the folder report no subfolders.
            var table = TableContext.Open(File.Ndb, HierarchyTableNid);
            // Rows are sorted by the second tuple item, the row index, to keep table order. Rows
            // that are not folders, or that point to this folder itself, are dropped.
            foreach (var (rid, _) in table.RowIndex.OrderBy(r => r.Item2))
            {
                var type = Ndb.Nid.TypeOf(rid);
                if ((type == NidType.NormalFolder || type == NidType.SearchFolder) && rid != Nid)
                    list.Add(new PstFolder(File, rid));
            }
        }
        catch (PstFormatException) { /* missing hierarchy node */ }
        return list;
    }

    public List<uint> MessageNids() => TableRowIds(ContentsTableNid);
    public List<uint> AssocMessageNids() => TableRowIds(AssocContentsTableNid);

    private List<uint> TableRowIds(uint tableNid)
    {
        try
        {
            var table = TableContext.Open(File.Ndb, tableNid);
            // Returns row IDs in table order, or an empty list when the table cannot be opened.
            return table.RowIndex.OrderBy(r => r.Item2).Select(r => r.Item1).ToList();
        }
        catch (PstFormatException) { return new List<uint>(); }
    }

    public IEnumerable<PstMessage> Messages()
    {
        foreach (var nid in MessageNids())
        {
            PstMessage? m = null;
            // Messages that fail to parse are skipped silently, so fewer messages may come back
            // than MessageNids lists.
            try { m = File.GetMessage(nid); } catch (PstFormatException) { }
            if (m is not null) yield return m;
        }
    }

    public override string ToString() => $"{Name} (0x{Nid:X})";
}

public sealed class PstMessage
{
    private PropertyContext? _props;

    public PstFile File { get; }
    public LtpNode Node { get; }
    public uint Nid => Node.Nid;
    public bool IsEmbedded { get; }

    internal PstMessage(PstFile file, LtpNode node, bool embedded)
    {
        File = file;
        Node = node;
        IsEmbedded = embedded;
    }

    public PropertyContext Properties => _props ??= new PropertyContext(Node);

    /// <summary>
    /// CleanSubject drops the first two characters when the first is 0x01, so "\x01\x04Re: Hi"
    /// becomes "Re: Hi".
    /// </summary>
    public string Subject => CleanSubject(Properties.GetString(PropIds.Subject));

    /// <summary>Outlook prefixes some subjects with a control char (0x01) and a length char; strip both.</summary>
    public static string CleanSubject(string? s)
        => s is { Length: >= 2 } && s[0] == '\x01' ? s[2..] : s ?? string.Empty;

    /// <summary>
    /// Defaults to "IPM.Note" when the message has no class.
    /// </summary>
    public string MessageClass => Properties.GetString(PropIds.MessageClass) ?? "IPM.Note";
    /// <summary>
    /// The sender, email and time properties each fall back to a second property when the first is
    /// absent.
    /// </summary>
    public string? SenderName => Properties.GetString(PropIds.SenderName) ?? Properties.GetString(PropIds.SentRepresentingName);
    public string? SenderEmail => Properties.GetString(PropIds.SenderEmailAddress) ?? Properties.GetString(PropIds.SentRepresentingEmailAddress);
    public DateTime? DeliveryTime => Properties.GetTime(PropIds.MessageDeliveryTime) ?? Properties.GetTime(PropIds.ClientSubmitTime);

    /// <summary>MSGFLAG_* bitmask.</summary>
    public int Flags => Properties.GetInt32(PropIds.MessageFlags) ?? 0;

    public string? Body => Properties.GetString(PropIds.Body);
    public byte[]? Html => Properties.GetBinary(PropIds.Html);
    public byte[]? RtfCompressed => Properties.GetBinary(PropIds.RtfCompressed);

    public List<TcRow> Recipients()
    {
        // A missing recipient subnode, or a format error, gives an empty list, never null.
        if (!Node.HasSubnode(0x692)) return new();
        try { return new TableContext(Node.OpenSubnode(0x692)).ReadRows(); }
        catch (PstFormatException) { return new(); }
    }

    public List<PstAttachment> Attachments()
    {
        var result = new List<PstAttachment>();
        // Each attachment table row ID is itself the subnode ID of one attachment, and rows
        // without that subnode are skipped. Only opening the table is guarded against format
        // errors.
        if (!Node.HasSubnode(0x671)) return result;
        TableContext table;
        try
        {
            table = new TableContext(Node.OpenSubnode(0x671));
        }
        catch (PstFormatException) { return result; }
        foreach (var (rid, _) in table.RowIndex)
        {
            if (!Node.HasSubnode(rid)) continue;
            result.Add(new PstAttachment(this, Node.OpenSubnode(rid)));
        }
        return result;
    }

    public override string ToString() => $"{Subject} (0x{Nid:X})";
}

public sealed class PstAttachment
{
    private PropertyContext? _props;

    public PstMessage Owner { get; }
    public LtpNode Node { get; }

    internal PstAttachment(PstMessage owner, LtpNode node) { Owner = owner; Node = node; }

    public PropertyContext Properties => _props ??= new PropertyContext(Node);
    /// <summary>
    /// Defaults to ByValue when the method property is absent.
    /// </summary>
    public AttachMethod Method => (AttachMethod)(Properties.GetInt32(PropIds.AttachMethod) ?? (int)AttachMethod.ByValue);
    /// <summary>
    /// Tries the long filename, then the short filename, then the display name, and finally
    /// "attachment".
    /// </summary>
    public string FileName => Properties.GetString(PropIds.AttachLongFilename) ?? Properties.GetString(PropIds.AttachFilename)
                              ?? Properties.GetString(PropIds.DisplayName) ?? "attachment";
    public int Size => Properties.GetInt32(PropIds.AttachSize) ?? 0;
    public string? MimeType => Properties.GetString(PropIds.AttachMimeTag);
    public string? ContentId => Properties.GetString(PropIds.AttachContentId);

    /// <summary>Attachment bytes for ATTACH_BY_VALUE.</summary>
    public byte[]? Data
        => Properties.TryGet(PropIds.AttachDataBinary, out var v) && v.Type == PropType.Binary ? v.Data : null;

    /// <summary>Raw object stream for object attachments that are not embedded messages.</summary>
    public byte[]? ObjectData
    {
        get
        {
            // Returns null for embedded messages, which EmbeddedMessage reads instead. The
            // property's first four bytes name a subnode, and that subnode's raw bytes are
            // returned.
            if (Method == AttachMethod.EmbeddedMessage) return null;
            if (!Properties.TryGet(PropIds.AttachDataObject, out var v) || v.Type != PropType.Object || v.Data.Length < 4)
                return null;
            uint nid = BinaryPrimitives.ReadUInt32LittleEndian(v.Data);
            return Node.HasSubnode(nid) ? Node.ReadSubnodeData(nid) : null;
        }
    }

    public PstMessage? EmbeddedMessage
    {
        get
        {
            // This parses the same property as ObjectData but opens the subnode as a message
            // marked embedded, and it does not check Method.
            if (!Properties.TryGet(PropIds.AttachDataObject, out var v) || v.Type != PropType.Object || v.Data.Length < 4)
                return null;
            uint nid = BinaryPrimitives.ReadUInt32LittleEndian(v.Data);
            if (!Node.HasSubnode(nid)) return null;
            return new PstMessage(Owner.File, Node.OpenSubnode(nid), embedded: true);
        }
    }
}
