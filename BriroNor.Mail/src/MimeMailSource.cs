using BriroNor.Core.Preview;
using BriroNor.Core.Writer;
using BriroNor.Mail.Pdf;
using MimeKit;

namespace BriroNor.Mail;

/// <summary>
/// Shared IPreviewSource implementation for sources that materialise MimeMessages
/// (Mbox, EML, maildir). Folders and items are registered once at load; reading an
/// item re-fetches its message through the subclass. Ids are stable per process.
/// </summary>
public abstract class MimeMailSource : IPstSource, IMailSource
{
    protected MimeMailSource(string displayName)
    {
        DisplayName = displayName;
        // The root takes folder id 1, so subclass folders from NewFolder start at 2 and never
        // collide with it.
        RootFolder = new PreviewFolder { Nid = _nextFolderId++, Name = displayName };
    }

    public string DisplayName { get; }
    public PreviewFolder RootFolder { get; private set; }

    private readonly Dictionary<uint, List<PreviewItem>> _itemsByFolder = new();
    private readonly Dictionary<uint, PreviewItem> _items = new();

    /// <summary>Fallback date per item, supplied by the format reader when the
    /// message itself carries no parsable Date.</summary>
    private readonly Dictionary<uint, DateTime> _fallbackDates = new();
    private uint _nextFolderId = 1;
    private uint _nextItemId = 1;

    private readonly List<string> _warnings = new();
    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>A source that cannot read an individual item drops it (and its
    /// attachments) rather than failing the whole archive. Noted here and surfaced
    /// to the user at export instead of being swallowed silently.</summary>
    protected void Warn(string message)
    {
        // Caps the list at 500 entries so a badly damaged archive cannot grow it without limit.
        // Warnings past the cap are dropped.
        if (_warnings.Count < 500)
            _warnings.Add(message);
    }

    /// <summary>Subclasses build raw folder trees then call Seal to build the preview
    /// tree. AddItem returns the assigned item id.</summary>
    protected FolderBuilder NewFolder(string name) => new(_nextFolderId++, name);

    /// <param name="fallbackDate">Used when the message has no parsable Date header.</param>
    protected uint AddItem(FolderBuilder folder, MimeMessage message, long size, bool isRead,
        DateTime? fallbackDate = null, string? from = null)
    {
        uint itemId = _nextItemId++;
        var summary = MimeConverter.Summarize(itemId, message, size, isRead, fallbackDate, from);
        // Stored only when supplied, so detail, PST and document reads fall back to the same date
        // the summary used.
        if (fallbackDate is { } date)
            _fallbackDates[itemId] = date;
        if (!_itemsByFolder.TryGetValue(folder.Id, out var list))
            _itemsByFolder[folder.Id] = list = new List<PreviewItem>();
        list.Add(summary);
        _items[itemId] = summary;
        return itemId;
    }

    /// <summary>
    /// Registers a summary built elsewhere under a fresh id from this source. The copy keeps the
    /// caller's id out of this source's maps.
    /// </summary>
    protected uint AddItem(FolderBuilder folder, PreviewItem summary)
    {
        uint itemId = _nextItemId++;
        var copy = new PreviewItem
        {
            Nid = itemId,
            Subject = summary.Subject,
            From = summary.From,
            Date = summary.Date,
            Size = summary.Size,
            HasAttachments = summary.HasAttachments,
            IsRead = summary.IsRead,
            MessageClass = summary.MessageClass,
        };
        if (!_itemsByFolder.TryGetValue(folder.Id, out var list))
            _itemsByFolder[folder.Id] = list = new List<PreviewItem>();
        list.Add(copy);
        _items[itemId] = copy;
        return itemId;
    }

    /// <summary>Builds the final preview tree from the raw folder trees, dropping
    /// empty folders unless keepEmpty is set. sortByDate lists each folder newest first by
    /// the date given to AddItem; items without one follow in the order they were added.</summary>
    protected void Seal(IEnumerable<FolderBuilder> topFolders, bool keepEmpty = true, bool sortByDate = false)
    {
        if (sortByDate)
            foreach (var list in _itemsByFolder.Values)
            {
                var sorted = list.OrderByDescending(i => _fallbackDates.TryGetValue(i.Nid, out var d) ? d : DateTime.MinValue).ToList();
                list.Clear();
                list.AddRange(sorted);
            }
        // Replaced rather than cleared so Seal can run again without duplicating children. It
        // keeps the same id so ids already handed out stay valid.
        RootFolder = new PreviewFolder { Nid = RootFolder.Nid, Name = DisplayName };
        foreach (var f in topFolders)
        {
            var pf = Build(f, keepEmpty);
            if (pf is not null) RootFolder.Children.Add(pf);
        }
    }

    private PreviewFolder? Build(FolderBuilder f, bool keepEmpty)
    {
        var pf = new PreviewFolder { Nid = f.Id, Name = f.Name, ContainerClass = f.ContainerClass, ItemCount = ItemIds(f.Id).Count };
        foreach (var child in f.Children)
        {
            var c = Build(child, keepEmpty);
            if (c is not null) pf.Children.Add(c);
        }
        // Children are built first, so a folder with no items of its own survives when any
        // descendant has items, as long as TotalItemCount includes descendants.
        if (!keepEmpty && pf.TotalItemCount <= 0) return null;
        return pf;
    }

    public IReadOnlyList<uint> ItemIds(uint folderId) =>
        _itemsByFolder.TryGetValue(folderId, out var list) ? list.ConvertAll(i => i.Nid) : Array.Empty<uint>();

    public List<PreviewItem> GetItems(uint folderId, int max = 5000, CancellationToken ct = default) =>
        _itemsByFolder.TryGetValue(folderId, out var list) ? list.Take(max).ToList() : new List<PreviewItem>();

    public virtual PreviewDetail GetDetail(uint itemId) =>
        MimeConverter.Detail(Load(itemId), FallbackDate(itemId));

    public virtual MessageContent ReadForPst(uint itemId)
    {
        bool isRead = _items.TryGetValue(itemId, out var s) && s.IsRead;
        // The final argument is passed as true on every PST read from MIME sources.
        return MimeConverter.ToPst(Load(itemId), isRead, FallbackDate(itemId), true);
    }

    public virtual MailDocument ReadDocument(uint itemId) =>
        MimeConverter.ToDocument(Load(itemId), FallbackDate(itemId));

    private DateTime? FallbackDate(uint itemId) =>
        _fallbackDates.TryGetValue(itemId, out var d) ? d : null;

    protected abstract MimeMessage Load(uint itemId);

    public virtual void Dispose()
    {
    }

    protected sealed class FolderBuilder
    {
        internal FolderBuilder(uint id, string name) { Id = id; Name = name; }
        public uint Id { get; }
        public string Name { get; }
        public string ContainerClass { get; set; } = "IPF.Note";
        public List<FolderBuilder> Children { get; } = new();
    }
}
