using BriroNor.Core.Conversion;
using BriroNor.Core.Preview;
using BriroNor.Core.Writer;
using BriroNor.Mail.Pdf;

namespace BriroNor.Mail;

/// <summary>Everything the explorer knows about a mail archive: its folders and its
/// messages.</summary>
public interface IMailSource : IPreviewSource, IDisposable
{
    /// <summary>Messages pulled in but not displayed faithfully - malformed encodings,
    /// charsets the reader could not apply, attachments that will not decode. Surfaced
    /// to the user at export rather than swallowed silently.</summary>
    IReadOnlyList<string> Warnings { get; }

    string DisplayName { get; }

    /// <summary>The ids of a folder's items, in the order they are listed.</summary>
    IReadOnlyList<uint> ItemIds(uint folderId);

    /// <summary>What the HTML and PDF renderers print from the same source the PST
    /// writer reads, so all three agree on a message.</summary>
    MailDocument ReadDocument(uint itemId);
}

/// <summary>Opens mail archives. Each format reader decides which of the given
/// files it claims.</summary>
public static class MailSources
{
    /// <param name="paths">Files and/or folders. Each mail file is one archive;
    /// folders are handed to the EML and mbox readers. A mixed selection still works.</param>
    public static IMailSource Open(IReadOnlyList<string> paths,
        IProgress<ConversionProgress>? progress = null, CancellationToken ct = default)
    {
        var sources = new List<IMailSource>();
        try
        {
            // PST files are detected and opened one archive each. The other formats gather all
            // their files into one source.
            foreach (var p in paths.Where(p => File.Exists(p) && Pst.PstMailSource.IsPstFile(p)))
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new ConversionProgress("Reading", Path.GetFileName(p), 0, 0, 0, 0));
                sources.Add(Pst.PstMailSource.Open(p));
            }

            var olmFiles = paths.Where(p => File.Exists(p) && Olm.OlmSource.IsOlmFile(p)).ToList();
            if (olmFiles.Count > 0) sources.Add(Olm.OlmSource.Open(olmFiles, progress, ct));

            var directories = paths.Where(Directory.Exists).ToList();
            // Directories go to the EML reader here and to the mbox reader below. Each reader
            // picks what it recognises.
            var emlFiles = paths.Where(p => File.Exists(p) && Eml.EmlSource.IsEmlFile(p))
                .Concat(directories).ToList();
            if (emlFiles.Count > 0)
                AddIfNotEmpty(sources, Eml.EmlSource.Open(emlFiles, progress, ct));

            // Mbox last: files already claimed above are excluded. Directories are
            // handed to it as well.
            var claimed = paths.Where(p => File.Exists(p) &&
                (Pst.PstMailSource.IsPstFile(p) || Olm.OlmSource.IsOlmFile(p) || Eml.EmlSource.IsEmlFile(p))).ToList();
            // Files already matched by the PST, OLM or EML checks are left out, so mbox takes
            // every remaining file, even one none of the readers recognise.
            var mboxFiles = paths.Where(p => File.Exists(p) && !claimed.Contains(p)).Concat(directories).ToList();
            if (mboxFiles.Count > 0)
                AddIfNotEmpty(sources, Mbox.MboxSource.Open(mboxFiles, progress, ct),
                    keepWarnings: directories.Count < mboxFiles.Count);
        }
        catch
        {
            // Sources opened before a failure or cancellation are disposed, since the caller never
            // receives them.
            foreach (var s in sources) s.Dispose();
            throw;
        }

        // A single source is returned as is, without an extra composite root level.
        if (sources.Count == 1) return sources[0];

        // Trailing separators are trimmed so a folder path yields its folder name. A bare root
        // path can still come out empty, which falls back to "Mail".
        var name = paths.Count == 1 ? Path.GetFileName(paths[0].TrimEnd('\\', '/')) : "Mail";
        return new CompositeMailSource(name.Length > 0 ? name : "Mail", sources);
    }

    private static void AddIfNotEmpty(List<IMailSource> sources, IMailSource source, bool keepWarnings = true)
    {
        if (source.RootFolder.TotalItemCount > 0 || (keepWarnings && source.Warnings.Count > 0)) sources.Add(source);
        else source.Dispose();
    }
}

/// <summary>Several mail archives opened together, each shown as its own branch of one
/// tree.</summary>
internal sealed class CompositeMailSource : IMailSource
{
    private readonly List<IMailSource> _sources;

    /// <summary>Preview ids only need to be unique within this object.</summary>
    private readonly List<(int Source, uint Nid)> _folders = new() { (-1, 0) };
    private readonly List<(int Source, uint Nid)> _items = new();
    private readonly Dictionary<(int Source, uint Nid), uint> _itemIds = new();
    private readonly object _lock = new();

    public CompositeMailSource(string displayName, List<IMailSource> sources)
    {
        DisplayName = displayName;
        _sources = sources;

        RootFolder = new PreviewFolder { Nid = 1, Name = displayName };
        for (int i = 0; i < sources.Count; i++)
        {
            var map = Map(i, sources[i].RootFolder);
            // Each source root becomes a branch named after the source's DisplayName, with the
            // root's own id mapped like any other folder.
            RootFolder.Children.Add(new PreviewFolder { Nid = map.Nid, Name = sources[i].DisplayName, ItemCount = map.ItemCount, ContainerClass = map.ContainerClass });
            RootFolder.Children[^1].Children.AddRange(map.Children);
        }
        // Warnings are copied once here, so later warnings from a child source do not appear in
        // this list.
        Warnings = sources.SelectMany(s => s.Warnings).ToList();
    }

    public string DisplayName { get; }
    public PreviewFolder RootFolder { get; }
    public IReadOnlyList<string> Warnings { get; }

    private PreviewFolder Map(int source, PreviewFolder f)
    {
        _folders.Add((source, f.Nid));
        var r = new PreviewFolder { Nid = (uint)_folders.Count, Name = f.Name, ContainerClass = f.ContainerClass, ItemCount = f.ItemCount };
        foreach (var c in f.Children) r.Children.Add(Map(source, c));
        return r;
    }

    private (IMailSource Source, uint Local) Folder(uint id)
    {
        // Ids 0 and 1 are rejected: 1 is the composite root, which belongs to no source.
        if (id < 2 || id > _folders.Count) throw new ArgumentOutOfRangeException(nameof(id));
        var (source, nid) = _folders[(int)id - 1];
        return (_sources[source], nid);
    }

    private uint ItemId(int source, uint local)
    {
        // Item ids are assigned lazily as folders are listed, possibly from several threads, so
        // the lookup and the append must happen under one lock. The same (source, local) pair
        // always maps to the same id.
        lock (_lock)
        {
            if (_itemIds.TryGetValue((source, local), out var existing)) return existing;
            _items.Add((source, local));
            return _itemIds[(source, local)] = (uint)_items.Count;
        }
    }

    private (IMailSource Source, uint Local) Item(uint id)
    {
        lock (_lock)
        {
            if (id < 1 || id > _items.Count) throw new ArgumentOutOfRangeException(nameof(id));
            var (source, local) = _items[(int)id - 1];
            return (_sources[source], local);
        }
    }

    private int SourceIndex(uint folderId) => _folders[(int)folderId - 1].Source;

    public IReadOnlyList<uint> ItemIds(uint folderId)
    {
        // The composite root holds no items of its own; only its branches do.
        if (folderId == 1) return Array.Empty<uint>();
        var (source, local) = Folder(folderId);
        int index = SourceIndex(folderId);
        return source.ItemIds(local).Select(i => ItemId(index, i)).ToList();
    }

    public List<PreviewItem> GetItems(uint folderId, int max = 5000, CancellationToken ct = default)
    {
        if (folderId == 1) return new List<PreviewItem>();
        var (source, local) = Folder(folderId);
        int index = SourceIndex(folderId);
        // Items are re-created with composite ids. Returning the source's objects would expose
        // local ids that clash across sources.
        return source.GetItems(local, max, ct)
            .Select(i => new PreviewItem
            {
                Nid = ItemId(index, i.Nid), Subject = i.Subject, From = i.From, Date = i.Date,
                Size = i.Size, HasAttachments = i.HasAttachments, IsRead = i.IsRead, MessageClass = i.MessageClass,
            }).ToList();
    }

    public PreviewDetail GetDetail(uint itemId)
    {
        var (s, l) = Item(itemId); return s.GetDetail(l);
    }

    public MailDocument ReadDocument(uint itemId)
    {
        var (s, l) = Item(itemId); return s.ReadDocument(l);
    }

    public void Dispose()
    {
        // The composite owns its sources, so disposing it disposes them all.
        foreach (var s in _sources) s.Dispose();
    }
}

/// <summary>Who put a message in a mail store: a display name and an address.</summary>
public sealed record MailPerson(string Name, string Address)
{
    /// <summary>The name to show a human - falls back to the address when there is no
    /// name, since a blank sender/recipient is worse than an ugly one.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Address.Trim() : Name.Trim();

    /// <summary>
    /// True only when both name and address are blank. A person with just one of them still counts.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Address);

    /// <summary>The address type a one-off recipient carries: SMTP for a normal address,
    /// EX for an X.500 /O=... route. Empty when the address type is unrecognisable rather
    /// than guessed.</summary>
    public string AddressType =>
        Address.Contains('@') ? "SMTP" :
        Address.StartsWith("/O=", StringComparison.OrdinalIgnoreCase) ? "EX" : "";

    /// <summary>RFC 5322 display form, "Name &lt;address&gt;" when both are known.</summary>
    public override string ToString() =>
        AddressType == "" || DisplayName == Address ? DisplayName : $"{DisplayName} <{Address}>";

    internal static MailPerson From(MimeKit.MailboxAddress a) => new(a.Name ?? "", a.Address ?? "");
}
