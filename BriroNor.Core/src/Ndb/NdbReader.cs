/*
 * Reads a node database file through random-access reads. The constructor parses the header, and
 * later calls fetch pages and blocks by file offset, validate and search B-tree pages to map node
 * and block IDs to index entries, and decrypt, inflate and join block data from data trees and
 * subnode trees. Lookups run TryFindNode or TryFindBlock, then SearchTree, ReadBTPage and
 * ReadPage; block reads run ReadBlock, ReadBlockRaw and DecodeBlockData. Pages are shared through
 * a locked cache, and while Tolerant is set many format problems go into a capped issue list
 * instead of being thrown. Indexes given to UseIndexes replace the on-disk trees for every later
 * lookup and enumeration.
 */
namespace BriroNor.Core.Ndb;

using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;

public sealed class NdbReader : IDisposable
{
    public PstHeader Header { get; }
    public FormatInfo Info { get; }
    public long Length { get; }
    public string? Path { get; }

    /// <summary>
    /// When true, page BID, CRC and signature problems, block trailer problems and unreadable
    /// subtrees during enumeration are recorded through AddIssue instead of thrown. A B-tree page
    /// whose trailer type is wrong still throws.
    /// </summary>
    public bool Tolerant { get; set; } = true;

    /// <summary>
    /// Guards _pageCache only. _issues is locked on itself, so the two locks never nest.
    /// </summary>
    readonly object _cacheLock = new();
    /// <summary>
    /// Bounds the cache. Once this many pages are held, the whole cache is emptied before the next
    /// insert rather than evicting single pages.
    /// </summary>
    const int MaxCachedPages = 8192;
    readonly Dictionary<ulong, byte[]> _pageCache = new();
    readonly List<NdbIssue> _issues = new();

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate while other threads keep adding
    /// issues.
    /// </summary>
    public IReadOnlyList<NdbIssue> Issues { get { lock (_issues) return _issues.ToArray(); } }
    /// <summary>The number of issues so far, without the snapshot's copy.</summary>
    public int IssueCount { get { lock (_issues) return _issues.Count; } }

    Dictionary<ulong, BbtEntry>? _blockIndex;
    Dictionary<uint, NbtEntry>? _nodeIndex;

    /// <summary>
    /// The dictionaries are stored by reference and are not copied. From then on, a non-null index
    /// answers every lookup and enumeration for its tree, including misses, and the on-disk tree is
    /// no longer read.
    /// </summary>
    public void UseIndexes(Dictionary<ulong, BbtEntry> blocks, Dictionary<uint, NbtEntry> nodes)
    {
        _blockIndex = blocks;
        _nodeIndex = nodes;
    }

    public bool HasRebuiltIndexes => _blockIndex is not null || _nodeIndex is not null;

    /// <summary>
    /// The file is opened read-only with FileShare.ReadWrite, so other processes may keep it open
    /// for writing. The random-access hint suits the scattered page and block reads that follow.
    /// </summary>
    public NdbReader(string path)
        : this(File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.RandomAccess), ownsHandle: true)
    {
        Path = path;
    }

    public NdbReader(Microsoft.Win32.SafeHandles.SafeFileHandle handle, bool ownsHandle)
    {
        _handle = handle;
        _ownsHandle = ownsHandle;
        // Any failure here, including the refusal below, disposes an owned handle before the
        // exception propagates.
        try
        {
            Length = RandomAccess.GetLength(handle);

            // Files shorter than 4096 bytes give a shorter buffer, so ReadExact never runs past
            // the end just to fill the header buffer.
            var headerBuf = new byte[Math.Min(Length, 4096)];
            ReadExact(0, headerBuf);
            Header = PstHeader.Parse(headerBuf);
            Info = Header.Info;

            // A bad header CRC is only recorded and never thrown, whatever Tolerant says.
            if (!Header.FullCrcOk)
                AddIssue(0, "Header CRC mismatch.");
            // This check comes after parsing because the crypt method is only known from the
            // parsed header.
            if (Header.Crypt == CryptMethod.WindowsInformationProtection)
                throw new PstFormatException("This file is protected by Windows Information Protection and cannot be read.");
        }
        catch
        {
            // A refused file is let go at once when this reader owns its handle.
            if (ownsHandle) handle.Dispose();
            throw;
        }
    }
    readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;
    readonly bool _ownsHandle;

    internal void AddIssue(long offset, string msg)
    {
        // At most 10,000 issues are kept. Later ones are dropped without notice, which bounds
        // memory on badly damaged files.
        lock (_issues) if (_issues.Count < 10_000) _issues.Add(new NdbIssue(offset, msg));
    }

    // ---- I/O --------------------------------------------------------------

    public void ReadExact(long offset, Span<byte> buffer)
    {
        // RandomAccess.Read may return fewer bytes than asked for, so the loop keeps reading until
        // the span is full. Reaching end of file first throws with the offset where data ran out.
        int pos = 0;
        while (pos < buffer.Length)
        {
            int n = RandomAccess.Read(_handle, buffer[pos..], offset + pos);
            if (n <= 0) throw new PstFormatException($"Unexpected end of file at offset 0x{offset + pos:X}.");
            pos += n;
        }
    }

    /// <summary>
    /// Works like ReadExact but stops quietly at end of file and returns the byte count actually
    /// read, which may be less than buffer.Length.
    /// </summary>
    public int ReadAvailable(long offset, Span<byte> buffer)
    {
        int pos = 0;
        while (pos < buffer.Length)
        {
            int n = RandomAccess.Read(_handle, buffer[pos..], offset + pos);
            if (n <= 0) break;
            pos += n;
        }
        return pos;
    }

    public byte[] ReadPage(ulong ib)
    {
        // A cache hit returns the stored array itself, so every caller of the same offset shares
        // one array and must not write to it.
        lock (_cacheLock) if (_pageCache.TryGetValue(ib, out var cached)) return cached;
        // The check is written as a subtraction so that ib plus PageSize cannot overflow. For
        // example, with Length 0x10000, PageSize 512 and ib 0xFF00, only 256 bytes remain, so the
        // call throws.
        if (ib > (ulong)Length || (ulong)Length - ib < (ulong)Info.PageSize)
            throw new PstFormatException($"Page offset 0x{ib:X} is beyond end of file.");
        var data = new byte[Info.PageSize];
        ReadExact((long)ib, data);
        lock (_cacheLock)
        {
            // Two threads that miss at the same time may both read the page. The later store
            // simply replaces the earlier one.
            if (_pageCache.Count >= MaxCachedPages) _pageCache.Clear();
            _pageCache[ib] = data;
        }
        return data;
    }

    // ---- page trailer -----------------------------------------------------

    public readonly record struct PageTrailer(PageType Type, byte TypeRepeat, ushort Sig, uint Crc, ulong Bid);

    public PageTrailer ReadPageTrailer(ReadOnlySpan<byte> page)
    {
        // The trailer sits in the last PageTrailerSize bytes of the page.
        int off = Info.PageSize - Info.PageTrailerSize;
        var t = page[off..];
        // ANSI trailers hold a 4-byte BID at offset 4 and the CRC at offset 8. Other formats hold
        // the CRC at 4 and an 8-byte BID at 8.
        if (Info.Format == PstFormat.Ansi)
            return new PageTrailer((PageType)t[0], t[1],
                BinaryPrimitives.ReadUInt16LittleEndian(t[2..]),
                BinaryPrimitives.ReadUInt32LittleEndian(t[8..]),
                BinaryPrimitives.ReadUInt32LittleEndian(t[4..]));
        return new PageTrailer((PageType)t[0], t[1],
            BinaryPrimitives.ReadUInt16LittleEndian(t[2..]),
            BinaryPrimitives.ReadUInt32LittleEndian(t[4..]),
            BinaryPrimitives.ReadUInt64LittleEndian(t[8..]));
    }

    public uint ComputePageCrc(ReadOnlySpan<byte> page)
    {
        // The CRC covers everything before the trailer.
        int dataLen = Info.PageSize - Info.PageTrailerSize;
        return PstCrc.Compute(page[..dataLen]);
    }

    /// <summary>
    /// Checks run in a fixed order and report only the first failure: the type byte and its repeat,
    /// then the BID (skipped when expectedBid is 0), then the CRC, and finally the signature. The
    /// signature is checked only for BBT and NBT pages and is derived from the page offset and BID.
    /// </summary>
    public bool ValidatePage(ReadOnlySpan<byte> page, ulong ib, PageType expected, ulong expectedBid, out string? problem)
    {
        var t = ReadPageTrailer(page);
        problem = null;
        if (t.Type != expected || t.TypeRepeat != (byte)expected)
            problem = $"page type 0x{(byte)t.Type:X2} (expected 0x{(byte)expected:X2})";
        else if (expectedBid != 0 && t.Bid != expectedBid)
            problem = $"page BID 0x{t.Bid:X} (expected 0x{expectedBid:X})";
        else if (ComputePageCrc(page) != t.Crc)
            problem = "page CRC mismatch";
        else if (expected is PageType.BBT or PageType.NBT && t.Sig != PstCrc.Signature(ib, t.Bid))
            problem = "page signature mismatch";
        return problem is null;
    }

    // ---- B-tree pages -----------------------------------------------------

    public readonly struct BTPage
    {
        public readonly byte[] Data;
        public readonly int Count;
        public readonly int EntrySize;
        public readonly int Level;
        public BTPage(byte[] data, int count, int entrySize, int level) { Data = data; Count = count; EntrySize = entrySize; Level = level; }
        public ReadOnlySpan<byte> Entry(int i) => new(Data, i * EntrySize, EntrySize);
    }

    public BTPage ReadBTPage(BRef bref, PageType type)
    {
        var data = ReadPage(bref.Ib);
        if (!ValidatePage(data, bref.Ib, type, bref.Bid, out var problem))
        {
            var msg = $"B-tree page at 0x{bref.Ib:X}: {problem}";
            // Only a wrong trailer type is fatal in tolerant mode. It suggests the offset does not
            // point at this kind of page, so parsing its entries would be meaningless.
            if (!Tolerant || ReadPageTrailer(data).Type != type) throw new PstFormatException(msg);
            AddIssue((long)bref.Ib, msg);
        }
        return ParseBTPage(data, (long)bref.Ib);
    }

    public BTPage ParseBTPage(byte[] page, long offset)
    {
        // Entry data fills the first BTreeEntriesSize bytes, and the count, entry size and level
        // bytes follow them.
        int entriesSize = Info.BTreeEntriesSize;
        int count, entrySize, level;
        // Unicode4K pages have a 16-bit entry count with the size and level bytes at +4 and +5.
        // Other formats use a single count byte with size and level at +2 and +3.
        if (Info.Format == PstFormat.Unicode4K)
        {
            count = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(entriesSize));
            entrySize = page[entriesSize + 4];
            level = page[entriesSize + 5];
        }
        else
        {
            count = page[entriesSize];
            entrySize = page[entriesSize + 2];
            level = page[entriesSize + 3];
        }
        // Rejects layouts that would make Entry read past the entry area. For example, with 488
        // bytes of entries and 24-byte entries, a count of 20 needs 480 bytes and passes, while 21
        // needs 504 and throws.
        if (entrySize == 0 || count * entrySize > entriesSize)
            throw new PstFormatException($"B-tree page at 0x{offset:X} has an invalid entry layout.");
        return new BTPage(page, count, entrySize, level);
    }

    /// <summary>
    /// Keys are 8 bytes wide in Unicode files and 4 bytes wide in ANSI files, and sit at the start
    /// of each entry.
    /// </summary>
    ulong ReadKey(ReadOnlySpan<byte> entry) =>
        Info.IsUnicode ? BinaryPrimitives.ReadUInt64LittleEndian(entry) : BinaryPrimitives.ReadUInt32LittleEndian(entry);

    BRef ReadBRef(ReadOnlySpan<byte> s) =>
        Info.IsUnicode
            ? new BRef(BinaryPrimitives.ReadUInt64LittleEndian(s), BinaryPrimitives.ReadUInt64LittleEndian(s[8..]))
            : new BRef(BinaryPrimitives.ReadUInt32LittleEndian(s), BinaryPrimitives.ReadUInt32LittleEndian(s[4..]));

    /// <summary>
    /// In Unicode files the node ID occupies 8 bytes, but only its low 32 bits are kept.
    /// </summary>
    public NbtEntry ParseNbtEntry(ReadOnlySpan<byte> e)
    {
        if (!Info.IsUnicode)
            return new NbtEntry(
                BinaryPrimitives.ReadUInt32LittleEndian(e),
                BinaryPrimitives.ReadUInt32LittleEndian(e[4..]),
                BinaryPrimitives.ReadUInt32LittleEndian(e[8..]),
                BinaryPrimitives.ReadUInt32LittleEndian(e[12..]));
        return new NbtEntry(
            (uint)BinaryPrimitives.ReadUInt64LittleEndian(e),
            BinaryPrimitives.ReadUInt64LittleEndian(e[8..]),
            BinaryPrimitives.ReadUInt64LittleEndian(e[16..]),
            BinaryPrimitives.ReadUInt32LittleEndian(e[24..]));
    }

    public BbtEntry ParseBbtEntry(ReadOnlySpan<byte> e)
    {
        var bref = ReadBRef(e);
        // The two 16-bit fields after the BID and offset pair: the first is the block's byte
        // count, used as Cb by ReadBlockRaw.
        int off = Info.IsUnicode ? 16 : 8;
        return new BbtEntry(bref.Bid, bref.Ib,
            BinaryPrimitives.ReadUInt16LittleEndian(e[off..]),
            BinaryPrimitives.ReadUInt16LittleEndian(e[(off + 2)..]));
    }

    /// <summary>
    /// In an intermediate entry, the child page's BID and offset pair follows the key.
    /// </summary>
    public BRef ChildRef(ReadOnlySpan<byte> entry) => ReadBRef(entry[(Info.IsUnicode ? 8 : 4)..]);

    // ---- tree search ------------------------------------------------------

    const int MaxTreeDepth = 16;

    /// <summary>Descends to the leaf page containing <paramref name="key"/>. Returns the
    /// leaf page and the offset/size of the matching entry.</summary>
    bool SearchTree(BRef root, PageType type, ulong key, out byte[] page, out int offset, out int size)
    {
        var current = root;
        // The depth limit ends the search if page references loop or the tree is too deep. Running
        // out of depth returns false.
        for (int depth = 0; depth < MaxTreeDepth; depth++)
        {
            var bt = ReadBTPage(current, type);
            if (bt.Level > 0)
            {
                // find the rightmost child entry whose key <= key
                int child = -1;
                for (int i = 0; i < bt.Count; i++)
                {
                    if (ReadKey(bt.Entry(i)) > key) break;
                    child = i;
                }
                // The key is smaller than the first key on this page, so no subtree can hold it.
                if (child < 0) break;
                current = ChildRef(bt.Entry(child));
            }
            else
            {
                int lo = 0, hi = bt.Count - 1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) >> 1;
                    var midKey = ReadKey(bt.Entry(mid));
                    // The low bit of a block ID is ignored when matching. TryFindBlock clears it
                    // from the search key as well.
                    if (type == PageType.BBT) midKey &= ~1UL;
                    // The returned page is the cached array, and offset and size mark the matching
                    // entry within it.
                    if (midKey == key) { page = bt.Data; offset = mid * bt.EntrySize; size = bt.EntrySize; return true; }
                    if (midKey < key) lo = mid + 1; else hi = mid - 1;
                }
                break;
            }
        }
        page = Array.Empty<byte>(); offset = 0; size = 0;
        return false;
    }

    public bool TryFindNode(uint nid, out NbtEntry entry)
    {
        // With a rebuilt node index present, a missing nid returns false without consulting the
        // on-disk NBT.
        if (_nodeIndex is not null) return _nodeIndex.TryGetValue(nid, out entry);
        if (SearchTree(Header.NbtRoot, PageType.NBT, nid, out var page, out int off, out int sz))
        {
            entry = ParseNbtEntry(page.AsSpan(off, sz));
            return true;
        }
        entry = default;
        return false;
    }

    public bool TryFindBlock(ulong bid, out BbtEntry entry)
    {
        // Clearing the low bit makes IDs that differ only in that bit find the same entry in both
        // the rebuilt index and the on-disk tree.
        bid &= ~1UL;
        if (_blockIndex is not null) return _blockIndex.TryGetValue(bid, out entry);
        if (SearchTree(Header.BbtRoot, PageType.BBT, bid, out var page, out int off, out int sz))
        {
            entry = ParseBbtEntry(page.AsSpan(off, sz));
            return true;
        }
        entry = default;
        return false;
    }

    /// <summary>In-order traversal of all leaf entries of a tree.</summary>
    public IEnumerable<NbtEntry> EnumerateNodes()
    {
        // Rebuilt entries are sorted by Nid so that callers see key order, as they would from an
        // in-order walk of the tree.
        if (_nodeIndex is not null)
        {
            foreach (var entry in _nodeIndex.Values.OrderBy(e => e.Nid))
                yield return entry;
            yield break;
        }
        // The walk is lazy, so page reads and any exceptions happen while the caller iterates, not
        // when this method is called.
        foreach (var (pageData, off, sz) in EnumerateLeaves(Header.NbtRoot, PageType.NBT))
            yield return ParseNbtEntry(pageData.AsSpan(off, sz));
    }

    public IEnumerable<BbtEntry> EnumerateBlocks()
    {
        // A rebuilt block index replaces the on-disk BBT here too, as it does in TryFindBlock.
        if (_blockIndex is not null)
        {
            foreach (var entry in _blockIndex.Values.OrderBy(e => e.Bid))
                yield return entry;
            yield break;
        }
        foreach (var (pageData, off, sz) in EnumerateLeaves(Header.BbtRoot, PageType.BBT))
            yield return ParseBbtEntry(pageData.AsSpan(off, sz));
    }

    IEnumerable<(byte[] page, int offset, int size)> EnumerateLeaves(BRef root, PageType type)
    {
        // An explicit stack replaces recursion. The seen set of page offsets stops a page from
        // being visited twice, which also breaks reference cycles.
        var stack = new Stack<(BRef bref, int depth)>();
        var seen = new HashSet<ulong>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            var (bref, depth) = stack.Pop();
            if (depth > MaxTreeDepth || !seen.Add(bref.Ib)) continue;
            BTPage bt;
            try { bt = ReadBTPage(bref, type); }
            catch (PstFormatException ex) when (Tolerant) { AddIssue((long)bref.Ib, ex.Message); continue; }
            if (bt.Level > 0)
            {
                // Children are pushed last-to-first so that the leftmost child is popped first,
                // which keeps the leaves in key order.
                for (int i = bt.Count - 1; i >= 0; i--)
                    stack.Push((ChildRef(bt.Entry(i)), depth + 1));
            }
            else
            {
                for (int i = 0; i < bt.Count; i++)
                    yield return (bt.Data, i * bt.EntrySize, bt.EntrySize);
            }
        }
    }

    // ---- block reading ----------------------------------------------------

    public static bool IsInternalBid(ulong bid) => (bid & 2) != 0;

    public readonly record struct BlockTrailer(ushort Cb, ushort Sig, uint Crc, ulong Bid, ushort InflatedSize);

    public BlockTrailer ParseBlockTrailer(ReadOnlySpan<byte> t)
    {
        // ANSI trailers lay out size, signature, a 4-byte BID at 4 and the CRC at 8, and carry no
        // inflated size, so it is reported as 0.
        if (Info.Format == PstFormat.Ansi)
            return new BlockTrailer(
                BinaryPrimitives.ReadUInt16LittleEndian(t),
                BinaryPrimitives.ReadUInt16LittleEndian(t[2..]),
                BinaryPrimitives.ReadUInt32LittleEndian(t[8..]),
                BinaryPrimitives.ReadUInt32LittleEndian(t[4..]), 0);
        ushort cb = BinaryPrimitives.ReadUInt16LittleEndian(t);
        // Only Unicode4K trailers store an inflated size, at offset 18. Other formats report Cb,
        // so DecodeBlockData sees no compression for them.
        ushort inflated = Info.Format == PstFormat.Unicode4K
            ? BinaryPrimitives.ReadUInt16LittleEndian(t[18..]) : cb;
        return new BlockTrailer(cb,
            BinaryPrimitives.ReadUInt16LittleEndian(t[2..]),
            BinaryPrimitives.ReadUInt32LittleEndian(t[4..]),
            BinaryPrimitives.ReadUInt64LittleEndian(t[8..]), inflated);
    }

    /// <summary>Reads a block as stored on disk (not decrypted or decompressed),
    /// including trailer verification.</summary>
    public (byte[] raw, BlockTrailer tr) ReadBlockRaw(in BbtEntry entry)
    {
        // The size on disk includes padding and the trailer, so it is at least Cb. The bounds
        // check uses subtraction to avoid overflow, as ReadPage does.
        int diskSize = Info.BlockDiskSize(entry.Cb);
        if (entry.Ib > (ulong)Length || (ulong)Length - entry.Ib < (ulong)diskSize)
            throw new PstFormatException($"Block 0x{entry.Bid:X} extends beyond end of file.");
        var buf = new byte[diskSize];
        ReadExact((long)entry.Ib, buf);
        var tr = ParseBlockTrailer(buf.AsSpan(diskSize - Info.BlockTrailerSize));
        // Only the first Cb bytes are block data. The remaining bytes of buf are padding and the
        // trailer.
        var raw = buf.AsSpan(0, entry.Cb);
        string? problem = null;
        if (tr.Cb != entry.Cb) problem = $"size {tr.Cb} does not match index size {entry.Cb}";
        else if ((tr.Bid & ~1UL) != (entry.Bid & ~1UL)) problem = $"trailer BID 0x{tr.Bid:X}";
        else if (PstCrc.Compute(raw) != tr.Crc) problem = "CRC mismatch";
        if (problem is not null)
        {
            var msg = $"Block 0x{entry.Bid:X} at 0x{entry.Ib:X}: {problem}";
            if (!Tolerant) throw new PstFormatException(msg);
            AddIssue((long)entry.Ib, msg);
        }
        // In tolerant mode the data is returned even when a check failed, and the problem has
        // already been recorded as an issue.
        return (raw.ToArray(), tr);
    }

    public byte[] ReadBlock(ulong bid)
    {
        if (!TryFindBlock(bid, out var entry))
            throw new PstFormatException($"Block 0x{bid:X} not found in block index.");
        return ReadBlock(entry);
    }

    public byte[] ReadBlock(in BbtEntry entry)
    {
        var (raw, tr) = ReadBlockRaw(entry);
        return DecodeBlockData(raw, entry.Bid, tr);
    }

    /// <summary>Applies decryption and decompression to raw block data.
    /// Internal blocks are never encrypted.</summary>
    public byte[] DecodeBlockData(byte[] data, ulong bid, in BlockTrailer tr)
    {
        // Decryption is applied only to non-internal blocks. Cyclic decryption is keyed by the low
        // 32 bits of the BID.
        if (!IsInternalBid(bid))
        {
            switch (Header.Crypt)
            {
                case CryptMethod.Cyclic: PstCrypto.Cyclic(data, (uint)bid); break;
                case CryptMethod.Permute: PstCrypto.DecodePermute(data); break;
            }
        }
        // A Unicode4K block counts as compressed only when its trailer's inflated size is non-zero
        // and differs from the stored length. For example, 1200 stored bytes with an inflated size
        // of 4000 are inflated, while equal sizes pass through unchanged.
        if (Info.Format == PstFormat.Unicode4K && tr.InflatedSize != 0 && tr.InflatedSize != data.Length)
            data = Inflate(data, tr.InflatedSize);
        return data;
    }

    static byte[] Inflate(byte[] data, int size)
    {
        var output = new byte[size];
        using var ms = new MemoryStream(data);
        Stream? stream;
        // A zlib header is recognised by a compression-method nibble of 8 and a first 16 bits
        // divisible by 31. For example, 0x78 0x9C gives 30876, which is 31 × 996. Anything else is
        // treated as raw deflate.
        if (data.Length > 2 && (data[0] & 0x0F) == 0x08 && ((data[0] << 8) | data[1]) % 31 == 0)
            stream = new ZLibStream(ms, CompressionMode.Decompress);
        else
            stream = new DeflateStream(ms, CompressionMode.Decompress);
        using (stream)
        {
            int total = 0;
            while (total < size)
            {
                int read = stream.Read(output, total, size - total);
                if (read <= 0) break;
                total += read;
            }
            // Output shorter than the expected size throws, so callers never receive a partly
            // filled buffer.
            if (total != size)
                throw new PstFormatException($"Compressed block inflated to {total} bytes, expected {size}.");
        }
        return output;
    }

    /// <summary>Reads a data tree (BID → possibly XBLOCK/XXBLOCK → data blocks) and
    /// collects the data blocks in order.</summary>
    public List<byte[]> ReadDataTreeBlocks(ulong bid)
    {
        var result = new List<byte[]>();
        // A BID of 0 means the node has no data, so the result is an empty list and ReadDataTree
        // returns an empty array.
        if (bid == 0) return result;
        CollectDataBlocks(bid, result, 0);
        return result;
    }

    void CollectDataBlocks(ulong bid, List<byte[]> result, int depth)
    {
        var data = ReadBlock(bid);
        // A non-internal BID is a data block and is taken as is. Only internal blocks are parsed
        // as XBLOCK or XXBLOCK.
        if (!IsInternalBid(bid))
        {
            result.Add(data);
            return;
        }
        // An internal block must start with type byte 0x01 and hold an 8-byte header. The depth
        // limit of 2 bounds nesting when block references loop.
        if (depth > 2 || data.Length < 8 || data[0] != 0x01)
            throw new PstFormatException($"Block 0x{bid:X} is not a valid XBLOCK/XXBLOCK.");
        int level = data[1];
        int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));
        int bidSize = Info.BidSize;
        // For example, 3 children with 8-byte BIDs need 8 + 24 = 32 bytes. A count that claims
        // more than the block holds throws.
        if (8 + count * bidSize > data.Length)
            throw new PstFormatException($"XBLOCK 0x{bid:X} entry count is invalid.");
        for (int i = 0; i < count; i++)
        {
            ulong child = bidSize == 8
                ? BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8 + i * 8))
                : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8 + i * 4));
            // At level 1 the children must be data blocks. Higher levels recurse, so the data
            // blocks are appended in left-to-right order.
            if (level == 1)
            {
                if (IsInternalBid(child)) throw new PstFormatException($"XBLOCK 0x{bid:X} references an internal block.");
                result.Add(ReadBlock(child));
            }
            else CollectDataBlocks(child, result, depth + 1);
        }
    }

    public byte[] ReadDataTree(ulong bid)
    {
        var blocks = ReadDataTreeBlocks(bid);
        // A single block is returned without copying, so the result may be the same array that
        // ReadBlock produced.
        if (blocks.Count == 1) return blocks[0];
        int total = 0;
        foreach (var b in blocks) total += b.Length;
        var result = new byte[total];
        int pos = 0;
        foreach (var b in blocks) { b.CopyTo(result, pos); pos += b.Length; }
        return result;
    }

    /// <summary>Reads a subnode tree rooted at the given subnode-tree BID.</summary>
    public Dictionary<uint, SubnodeEntry> ReadSubnodes(ulong bidSub)
    {
        var result = new Dictionary<uint, SubnodeEntry>();
        if (bidSub == 0) return result;
        CollectSubnodes(bidSub, result, 0);
        return result;
    }

    /// <summary>
    /// Subnode blocks start with type byte 0x02, and nesting is limited to depth 4. The header is 8
    /// bytes in Unicode files and 4 in ANSI files.
    /// </summary>
    void CollectSubnodes(ulong bid, Dictionary<uint, SubnodeEntry> map, int depth)
    {
        var data = ReadBlock(bid);
        if (depth > 4 || data.Length < 4 || data[0] != 0x02)
            throw new PstFormatException($"Block 0x{bid:X} is not a valid subnode block.");
        byte level = data[1];
        int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));
        bool unicode = Info.IsUnicode;
        int hdr = unicode ? 8 : 4;
        if (level == 0)
        {
            // Each leaf entry holds a node ID, a data BID and a subnode BID. Only the low 32 bits
            // of a Unicode node ID are kept.
            int entrySize = unicode ? 24 : 12;
            if (hdr + count * entrySize > data.Length)
                throw new PstFormatException($"SLBLOCK 0x{bid:X} entry count is invalid.");
            for (int i = 0; i < count; i++)
            {
                var s = data.AsSpan(hdr + i * entrySize, entrySize);
                var e = unicode
                    ? new SubnodeEntry((uint)BinaryPrimitives.ReadUInt64LittleEndian(s),
                        BinaryPrimitives.ReadUInt64LittleEndian(s[8..]), BinaryPrimitives.ReadUInt64LittleEndian(s[16..]))
                    : new SubnodeEntry(BinaryPrimitives.ReadUInt32LittleEndian(s),
                        BinaryPrimitives.ReadUInt32LittleEndian(s[4..]), BinaryPrimitives.ReadUInt32LittleEndian(s[8..]));
                // A node ID seen twice keeps the last entry read.
                map[e.Nid] = e;
            }
        }
        else
        {
            // Intermediate entries hold a key followed by the child block's BID, and only the
            // child BID is used.
            int entrySize = unicode ? 16 : 8;
            if (hdr + count * entrySize > data.Length)
                throw new PstFormatException($"SIBLOCK 0x{bid:X} entry count is invalid.");
            for (int i = 0; i < count; i++)
            {
                var s = data.AsSpan(hdr + i * entrySize, entrySize);
                ulong child = unicode
                    ? BinaryPrimitives.ReadUInt64LittleEndian(s[8..])
                    : BinaryPrimitives.ReadUInt32LittleEndian(s[4..]);
                CollectSubnodes(child, map, depth + 1);
            }
        }
    }

    /// <summary>
    /// A handle passed in with ownsHandle false stays open for its caller. The page cache is left
    /// as it is.
    /// </summary>
    public void Dispose() { if (_ownsHandle) _handle.Dispose(); }
}
