using System.Buffers.Binary;
using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Writer;

/// <summary>
/// Writes a new Unicode PST: the message store, the named property map, the folder tree with
/// its hierarchy, contents and associated-contents tables, and messages with their recipient
/// and attachment tables (MS-PST 2.4 and 2.7.3). Messages go to disk as they are added; the
/// folders and their tables are written by <see cref="Finish"/>.
/// </summary>
public sealed class PstWriter : IDisposable
{
    /// <summary>
    /// Fixed NIDs of the predefined folders and tables; CreateFolder hands out indexes from 0x404
    /// upward.
    /// </summary>
    const uint RootFolder = 0x122;
    const uint IpmSubtree = 0x8022;
    const uint SearchRoot = 0x8042;
    const uint DeletedItems = 0x8062;
    const uint ReceiveFolderTable = 0x62B;
    const uint RecipientTableNid = 0x692;
    const uint AttachmentTableNid = 0x671;

    const int MsgFlagRead = 0x01;
    const int MsgFlagHasAttach = 0x10;

    sealed class Folder(uint nid, uint parent, PropertyBag props)
    {
        public uint Nid => nid;
        public uint Parent => parent;
        public PropertyBag Props { get; } = props;
        public List<uint> Children { get; } = [];
        public List<(uint Nid, PropertyBag Row)> Messages { get; } = [];
        public List<(uint Nid, PropertyBag Row)> Associated { get; } = [];
    }

    readonly NdbWriter _ndb;
    readonly byte[] _storeUid;
    readonly PropertyBag _store = new();
    readonly NamedPropertyMapBuilder _named = new();
    readonly Dictionary<uint, Folder> _folders = [];
    readonly List<(uint Folder, string MessageClass)> _receiveFolders = [];
    uint _nextFolder = 0x404;
    uint _nextMessage = 0x10000;
    int _validFolders = 0x1 | 0x8 | 0x80; // IPM subtree, wastebasket, finder

    public long BytesWritten => _ndb.BytesWritten;

    public PstWriter(string path, PstWriterOptions options)
    {
        _ndb = new NdbWriter(path, options.Crypt);
        // The same 16 bytes are the store's record key and sit at offset 4 of every entry id made
        // here.
        _storeUid = (options.StoreUid ?? Guid.NewGuid()).ToByteArray();
        _store.Set(PropValue.FromBinary(PropIds.RecordKey, _storeUid));
        _store.Set(PropValue.FromString(PropIds.DisplayName, options.DisplayName));
        _store.Set(PropValue.FromBinary(PropIds.IpmSubtreeEntryId, EntryIdFor(IpmSubtree)));
        _store.Set(PropValue.FromBinary(PropIds.IpmWastebasketEntryId, EntryIdFor(DeletedItems)));
        _store.Set(PropValue.FromBinary(PropIds.FinderEntryId, EntryIdFor(SearchRoot)));
        _store.Set(PropValue.FromInt32(PropIds.PstPassword, 0));

        // The root is its own parent (MS-PST 2.4.4.1).
        AddFolder(RootFolder, RootFolder, "", null);
        AddFolder(IpmSubtree, RootFolder, "Top of Personal Folders", null);
        AddFolder(SearchRoot, RootFolder, "Search Root", null);
        AddFolder(DeletedItems, IpmSubtree, "Deleted Items", "IPF.Note");
    }

    void AddFolder(uint nid, uint parent, string name, string? containerClass)
    {
        var props = new PropertyBag();
        props.Set(PropValue.FromString(PropIds.DisplayName, name));
        if (containerClass is not null) props.Set(PropValue.FromString(PropIds.ContainerClass, containerClass));
        _folders[nid] = new Folder(nid, parent, props);
        // The root is not added to its own children, so its hierarchy table lists only real
        // subfolders.
        if (nid != parent) _folders[parent].Children.Add(nid);
    }

    /// <summary>Creates a folder under <paramref name="parentNid"/> and returns its NID.</summary>
    public uint CreateFolder(uint parentNid, string name, PropertyBag props)
    {
        // AddFolder would otherwise fail on the missing parent after the folder index was already
        // used.
        if (!_folders.ContainsKey(parentNid)) throw new ArgumentException($"No folder 0x{parentNid:X}.", nameof(parentNid));
        uint nid = Nid.Make(NidType.NormalFolder, _nextFolder++);
        AddFolder(nid, parentNid, name, null);
        // Properties are applied after the name, so a DisplayName in props replaces it.
        SetFolderProperties(nid, props);
        return nid;
    }

    /// <summary>Adds or replaces properties of a folder; the name stays as created unless given.</summary>
    public void SetFolderProperties(uint folderNid, PropertyBag props)
    {
        var folder = _folders[folderNid];
        foreach (var p in props.Values) folder.Props.Set(p);
    }

    /// <summary>Makes the folder the one that receives new mail (the Inbox).</summary>
    public void SetReceiveFolder(uint folderNid)
    {
        // Calling again moves the default receive folder instead of adding a second entry.
        _receiveFolders.RemoveAll(r => r.MessageClass.Length == 0);
        _receiveFolders.Add((folderNid, ""));
        _validFolders |= 0x2;
    }

    /// <summary>The entry id of a folder or message of this store: flags, the store's record
    /// key, then the NID (MS-PST 2.4.3.2).</summary>
    public byte[] EntryIdFor(uint nid)
    {
        // 24 bytes: 4 zero flag bytes, the 16-byte store UID, then the 4-byte NID.
        var id = new byte[24];
        _storeUid.CopyTo(id, 4);
        BinaryPrimitives.WriteUInt32LittleEndian(id.AsSpan(20), nid);
        return id;
    }

    public void SetStoreProperty(PropValue value)
    {
        _store.Set(value);
        // The sent-items bit is set only once that entry id is stored.
        if (value.Id == PropIds.IpmSentMailEntryId) _validFolders |= 0x10;
    }

    /// <summary>Writes a message into a folder; an associated (hidden) one goes into the folder's
    /// associated-contents table.</summary>
    public void AddMessage(uint folderNid, MessageContent content, bool associated = false)
    {
        var folder = _folders[folderNid];
        // Normal and associated messages share one counter, so no index is used for both types.
        uint nid = Nid.Make(associated ? NidType.AssocMessage : NidType.NormalMessage, _nextMessage++);
        var (node, props) = BuildMessage(content, new SubnodeIds());
        // The message node goes to disk now; only its contents-table row is kept until Finish.
        _ndb.AddNode(nid, node, folderNid);

        var row = new PropertyBag();
        foreach (var tag in ContentsColumns)
            if (props.TryGet(tag.Id, out var v) && v.Type == tag.Type) row.Set(v);
        row.Set(PropValue.FromInt32(PropIds.LtpParentNid, (int)folderNid));
        (associated ? folder.Associated : folder.Messages).Add((nid, row));
    }

    /// <summary>The PC of a message with its recipient and attachment tables and attachment
    /// subnodes; embedded messages are built the same way inside their attachment.</summary>
    (NodeData Node, PropertyBag Props) BuildMessage(MessageContent content, SubnodeIds ids)
    {
        var props = new PropertyBag();
        foreach (var p in content.Properties.Values) props.Set(p);
        foreach (var (name, value) in content.Named)
        {
            // A name given by string is looked up as a string name; otherwise the LID is used,
            // with a missing one taken as 0.
            ushort id = name.Name is { } text ? _named.GetId(name.PropertySet, text) : _named.GetId(name.PropertySet, name.Lid ?? 0);
            props.Set(new PropValue(id, value.Type, value.Data));
        }
        int flags = props.GetInt32(PropIds.MessageFlags) ?? 0;
        // The has-attachments flag is forced to match the actual attachment list, whatever the
        // caller set.
        flags = content.Attachments.Count > 0 ? flags | MsgFlagHasAttach : flags & ~MsgFlagHasAttach;
        props.Set(PropValue.FromInt32(PropIds.MessageFlags, flags));
        props.Set(PropValue.FromBool(PropIds.HasAttachments, content.Attachments.Count > 0));
        // The store computes the display lists from the recipient table (MS-OXCMSG 2.2.1.7-9).
        foreach (var (type, id) in new[] { (1, PropIds.DisplayTo), (2, PropIds.DisplayCc), (3, PropIds.DisplayBcc) })
            if (!props.Contains(id))
                props.Set(PropValue.FromString(id, string.Join("; ", content.Recipients
                    .Where(r => r.GetInt32(PropIds.RecipientType) == type).Select(r => r.GetString(PropIds.DisplayName)))));

        var attachments = new List<(uint Nid, NodeData Node, PropertyBag Props)>();
        foreach (var attachment in content.Attachments)
        {
            var (attachNode, attachProps) = BuildAttachment(attachment, ids);
            // The attachment NID is taken after its content is built, so nested subnodes get
            // earlier IDs from the same counter.
            attachments.Add((ids.Next(NidType.Attachment), attachNode, attachProps));
        }
        long size = props.Values.Sum(p => (long)p.Data.Length) + attachments.Sum(a => a.Node.TotalLength);
        // Size sums raw property bytes and attachment node data, capped at int.MaxValue.
        props.Set(PropValue.FromInt32(PropIds.MessageSize, (int)Math.Min(int.MaxValue, size)));
        var node = PcBuilder.Build(props.Values, ids);

        // Fixed columns come first, then any extra tag seen on a recipient; for an ID seen with
        // several types the first wins.
        var recipientColumns = RecipientColumns.Concat(content.Recipients.SelectMany(r => r.Values.Select(v => v.Tag)))
            .GroupBy(t => t.Id).Select(g => g.First());
        var recipients = new TcBuilder(recipientColumns);
        // Row IDs are the recipient's position in the list.
        for (int i = 0; i < content.Recipients.Count; i++) recipients.AddRow((uint)i, content.Recipients[i]);
        node.AddSubnode(RecipientTableNid, recipients.Build(ids));

        if (attachments.Count > 0)
        {
            var table = new TcBuilder(AttachmentColumns);
            foreach (var (attachNid, attachNode, attachProps) in attachments)
            {
                table.AddRow(attachNid, attachProps);
                node.AddSubnode(attachNid, attachNode);
            }
            node.AddSubnode(AttachmentTableNid, table.Build(ids));
        }
        return (node, props);
    }

    (NodeData Node, PropertyBag Props) BuildAttachment(AttachmentContent attachment, SubnodeIds ids)
    {
        var props = new PropertyBag();
        foreach (var p in attachment.Properties.Values) props.Set(p);
        var node = new NodeData();
        // Object values (an embedded message, or OLE data) live in a subnode of the attachment;
        // the property holds that subnode's NID and the data size.
        NodeData? objectNode = null;
        if (attachment.EmbeddedMessage is { } embedded)
        {
            // The embedded message uses the same ID counter, so its subnodes never reuse an ID
            // from the outer message.
            objectNode = BuildMessage(embedded, ids).Node;
            props.Set(PropValue.FromInt32(PropIds.AttachMethod, (int)AttachMethod.EmbeddedMessage));
        }
        else if (attachment.ObjectData is { } data)
            objectNode = NodeData.FromBytes(data);
        if (objectNode is not null)
        {
            uint sub = ids.Next(NidType.Ltp);
            node.AddSubnode(sub, objectNode);
            var value = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(value, sub);
            // The stored size is capped at uint.MaxValue.
            BinaryPrimitives.WriteUInt32LittleEndian(value.AsSpan(4), (uint)Math.Min(uint.MaxValue, objectNode.TotalLength));
            props.Set(new PropValue(PropIds.AttachDataObject, PropType.Object, value));
        }
        long size = props.Values.Sum(p => (long)p.Data.Length) + (objectNode?.TotalLength ?? 0);
        props.Set(PropValue.FromInt32(PropIds.AttachSize, (int)Math.Min(int.MaxValue, size)));
        PcBuilder.Build(props.Values, ids, node);
        return (node, props);
    }

    /// <summary>Writes the folders, their tables, the store, the named property map and the
    /// other nodes a new PST holds, then completes the file.</summary>
    public void Finish()
    {
        // Every folder's counts are set before any is written, since a parent's hierarchy row
        // copies them from its child.
        foreach (var folder in _folders.Values) SetCounts(folder);
        foreach (var folder in _folders.Values) WriteFolder(folder);

        _store.Set(PropValue.FromInt32(PropIds.ValidFolderMask, _validFolders));
        _ndb.AddNode(0x21, PcBuilder.Build(_store.Values, new SubnodeIds()));
        // Names are registered as messages are built, so the map must be written after every
        // AddMessage call.
        _ndb.AddNode(0x61, PcBuilder.Build(_named.Build().Values, new SubnodeIds()));

        var receive = new TcBuilder(ReceiveFolderColumns);
        foreach (var (folder, messageClass) in _receiveFolders)
        {
            var row = new PropertyBag();
            row.Set(PropValue.FromString(PropIds.MessageClass, messageClass));
            row.Set(PropValue.FromBinary(PropIds.EntryId, EntryIdFor(folder)));
            receive.AddRow(folder, row);
        }
        _ndb.AddNode(ReceiveFolderTable, receive.Build(new SubnodeIds()));

        // Templates of empty tables, and the search nodes that a new store carries empty.
        _ndb.AddNode(0x60D, new TcBuilder(HierarchyColumns).Build(new SubnodeIds()));
        _ndb.AddNode(0x60E, new TcBuilder(ContentsColumns).Build(new SubnodeIds()));
        _ndb.AddNode(0x60F, new TcBuilder(AssocContentsColumns).Build(new SubnodeIds()));
        _ndb.AddNode(0x610, new TcBuilder(ContentsColumns).Build(new SubnodeIds()));
        _ndb.AddNode(AttachmentTableNid, new TcBuilder(AttachmentColumns).Build(new SubnodeIds()));
        _ndb.AddNode(RecipientTableNid, new TcBuilder(RecipientColumns).Build(new SubnodeIds()));
        foreach (uint nid in new uint[] { 0x1E1, 0x201, 0x261, 0x281, 0x2A1, 0x321 })
            _ndb.AddNode(nid, NodeData.Empty());

        var highWater = new uint[32];
        // Every NID type defaults to index 0x400; folders and messages then report their next
        // unused index.
        for (int t = 0; t < 32; t++) highWater[t] = Nid.Make((NidType)t, 0x400);
        highWater[(int)NidType.NormalFolder] = Nid.Make(NidType.NormalFolder, _nextFolder);
        highWater[(int)NidType.NormalMessage] = Nid.Make(NidType.NormalMessage, _nextMessage);
        // Associated messages use the shared message counter, so both types get the same
        // high-water index.
        highWater[(int)NidType.AssocMessage] = Nid.Make(NidType.AssocMessage, _nextMessage);
        _ndb.Finish(highWater);
    }

    static void SetCounts(Folder folder)
    {
        // A message counts as unread when the read bit is clear in its contents-row flags.
        int unread = folder.Messages.Count(m => ((m.Row.GetInt32(PropIds.MessageFlags) ?? 0) & MsgFlagRead) == 0);
        folder.Props.Set(PropValue.FromInt32(PropIds.ContentCount, folder.Messages.Count));
        folder.Props.Set(PropValue.FromInt32(PropIds.ContentUnreadCount, unread));
        folder.Props.Set(PropValue.FromBool(PropIds.Subfolders, folder.Children.Count > 0));
    }

    void WriteFolder(Folder folder)
    {
        // The root folder is written with itself as parent.
        _ndb.AddNode(folder.Nid, PcBuilder.Build(folder.Props.Values, new SubnodeIds()), folder.Parent);

        var hierarchy = new TcBuilder(HierarchyColumns);
        foreach (var child in folder.Children.Select(c => _folders[c]))
        {
            var row = new PropertyBag();
            foreach (var tag in HierarchyColumns)
                if (child.Props.TryGet(tag.Id, out var v) && v.Type == tag.Type) row.Set(v);
            hierarchy.AddRow(child.Nid, row);
        }
        // The folder's tables reuse its NID index with the table's NID type.
        _ndb.AddNode(Nid.WithType(folder.Nid, NidType.HierarchyTable), hierarchy.Build(new SubnodeIds()));

        var contents = new TcBuilder(ContentsColumns);
        foreach (var (nid, row) in folder.Messages) contents.AddRow(nid, row);
        _ndb.AddNode(Nid.WithType(folder.Nid, NidType.ContentsTable), contents.Build(new SubnodeIds()));
        var associated = new TcBuilder(AssocContentsColumns);
        foreach (var (nid, row) in folder.Associated) associated.AddRow(nid, row);
        _ndb.AddNode(Nid.WithType(folder.Nid, NidType.AssocContentsTable), associated.Build(new SubnodeIds()));
    }

    public void Dispose() => _ndb.Dispose();

    // Table columns of MS-PST 2.4.4.4.1, 2.4.4.5.1, 2.4.4.6.1, 2.4.5.1 and 2.4.6.1.1.
    static readonly PropTag[] HierarchyColumns =
    [
        new(PropIds.DisplayName, PropType.String), new(PropIds.ContentCount, PropType.Int32),
        new(PropIds.ContentUnreadCount, PropType.Int32), new(PropIds.Subfolders, PropType.Boolean),
        new(PropIds.ContainerClass, PropType.String), new(PropIds.PstHiddenCount, PropType.Int32),
        new(PropIds.PstHiddenUnread, PropType.Int32),
    ];

    static readonly PropTag[] ContentsColumns =
    [
        new(PropIds.Importance, PropType.Int32), new(PropIds.MessageClass, PropType.String),
        new(PropIds.Sensitivity, PropType.Int32), new(PropIds.Subject, PropType.String),
        new(PropIds.ClientSubmitTime, PropType.SysTime), new(PropIds.SentRepresentingName, PropType.String),
        new(PropIds.MessageToMe, PropType.Boolean), new(PropIds.MessageCcMe, PropType.Boolean),
        new(PropIds.ConversationTopic, PropType.String), new(PropIds.ConversationIndex, PropType.Binary),
        new(PropIds.DisplayCc, PropType.String), new(PropIds.DisplayTo, PropType.String),
        new(PropIds.MessageDeliveryTime, PropType.SysTime), new(PropIds.MessageFlags, PropType.Int32),
        new(PropIds.MessageSize, PropType.Int32), new(PropIds.MessageStatus, PropType.Int32),
        new(PropIds.LastModificationTime, PropType.SysTime), new(PropIds.LtpParentNid, PropType.Int32),
    ];

    static readonly PropTag[] AssocContentsColumns =
    [
        new(PropIds.MessageClass, PropType.String), new(PropIds.Subject, PropType.String),
        new(PropIds.MessageFlags, PropType.Int32), new(PropIds.MessageSize, PropType.Int32),
        new(PropIds.LtpParentNid, PropType.Int32),
    ];

    static readonly PropTag[] RecipientColumns =
    [
        new(PropIds.RecipientType, PropType.Int32), new(PropIds.Responsibility, PropType.Boolean),
        new(PropIds.RecordKey, PropType.Binary), new(PropIds.ObjectType, PropType.Int32),
        new(PropIds.EntryId, PropType.Binary), new(PropIds.DisplayName, PropType.String),
        new(PropIds.AddressType, PropType.String), new(PropIds.EmailAddress, PropType.String),
        new(PropIds.SearchKey, PropType.Binary), new(PropIds.DisplayType, PropType.Int32),
        new(PropIds.SevenBitDisplayName, PropType.String), new(PropIds.SendRichInfo, PropType.Boolean),
    ];

    static readonly PropTag[] AttachmentColumns =
    [
        new(PropIds.AttachSize, PropType.Int32), new(PropIds.AttachFilename, PropType.String),
        new(PropIds.AttachMethod, PropType.Int32), new(PropIds.RenderingPosition, PropType.Int32),
        new(PropIds.AttachLongFilename, PropType.String), new(PropIds.AttachMimeTag, PropType.String),
    ];

    static readonly PropTag[] ReceiveFolderColumns =
    [
        new(PropIds.MessageClass, PropType.String), new(PropIds.EntryId, PropType.Binary),
    ];
}
