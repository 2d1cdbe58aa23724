namespace BriroNor.Core.Ndb;

/// <summary>Sizes of the NDB structures for one of the three file formats (MS-PST 2.2.2).</summary>
public sealed class FormatInfo
{
    public PstFormat Format { get; }
    public bool IsUnicode => Format != PstFormat.Ansi;
    public int PageSize { get; }
    public int PageTrailerSize { get; }
    /// <summary>Bytes of a B-tree page that hold entries; the counts follow them.</summary>
    public int BTreeEntriesSize { get; }
    public int BlockTrailerSize { get; }
    public int BlockAlignment { get; }
    public int MaxBlockSize { get; }
    public int MaxBlockData => MaxBlockSize - BlockTrailerSize;
    public int BidSize => IsUnicode ? 8 : 4;
    public long FirstAMapOffset => 0x4400;

    FormatInfo(PstFormat format, int pageSize, int pageTrailer, int entries, int blockTrailer, int alignment, int maxBlock)
    {
        Format = format;
        PageSize = pageSize;
        PageTrailerSize = pageTrailer;
        BTreeEntriesSize = entries;
        BlockTrailerSize = blockTrailer;
        BlockAlignment = alignment;
        MaxBlockSize = maxBlock;
    }

    public static readonly FormatInfo Ansi = new(PstFormat.Ansi, 512, 12, 496, 12, 64, 8192);
    public static readonly FormatInfo Unicode = new(PstFormat.Unicode, 512, 16, 488, 16, 64, 8192);
    public static readonly FormatInfo Unicode4K = new(PstFormat.Unicode4K, 4096, 24, 4056, 24, 512, 65536);

    public static FormatInfo For(PstFormat format) => format switch
    {
        PstFormat.Ansi => Ansi,
        PstFormat.Unicode => Unicode,
        _ => Unicode4K,
    };

    /// <summary>Bytes a block of <paramref name="cb"/> data bytes takes on disk: data and trailer,
    /// rounded up to the block alignment.</summary>
    public int BlockDiskSize(int cb) => (cb + BlockTrailerSize + BlockAlignment - 1) / BlockAlignment * BlockAlignment;
}
