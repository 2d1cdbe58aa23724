/*
 * Creates a new file in the NDB layout by writing sequentially: callers write blocks and nodes,
 * and each allocation moves one cursor forward through fixed-size regions. Allocate is the only
 * path to file space. It skips the page-map pages reserved at the start of each region and never
 * lets an allocation cross a region boundary. When the cursor moves into a later region, it closes
 * every region it passed, writing that region's AMap (plus a PMap for every eighth region) and
 * recording its free-slot count and longest free run. Finish then builds the NBT and BBT from the
 * recorded entries, writes the FMap, FPMap and DList pages and the header, and no allocation is
 * allowed after it. NodeData holds one node's block payloads and its nested subnodes.
 */
using System.Buffers.Binary;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Writer;

/// <summary>
/// Creates Unicode PST files: AMap over the file area, local PMaps, an FMap summarising free-block
/// availability, blocks with XBLOCK trees, SLBLOCK-based subnodes and B-tree pages.
/// </summary>
public sealed class NdbWriter : IDisposable
{
    /// <summary>
    /// The first region's AMap page sits at this offset, and the constructor sets the file length
    /// here. The bytes before it hold the header and the DList page, which are written only in
    /// Finish.
    /// </summary>
    const long AMapFirst = 0x4400;
    /// <summary>
    /// One region is 496 pages, or 253,952 bytes. The 496-byte AMap bitmap gives one bit per
    /// 64-byte slot, so 496 * 8 = 3968 slots, which equals 253,952 / 64.
    /// </summary>
    const long AMapSpan = 496 * PageSize;
    const int PageSize = 512;
    const int SlotSize = 64;
    const int SlotsPerRegion = (int)(AMapSpan / SlotSize);
    const long DListOffset = 0x4200;
    const int BlockTrailer = 16;
    /// <summary>
    /// An 8176-byte payload minus an 8-byte header leaves 8168 bytes. That holds 1021 BIDs in an
    /// XBLOCK, 340 entries of 24 bytes in an SLBLOCK, or 510 entries of 16 bytes in an SIBLOCK.
    /// </summary>
    const int XBlockMaxEntries = (NodeData.MaxBlockData - 8) / 8;
    const int SlBlockMaxEntries = (NodeData.MaxBlockData - 8) / 24;
    const int SiBlockMaxEntries = (NodeData.MaxBlockData - 8) / 16;

    readonly FileStream _fs;
    long _cursor;
    bool _finished;
    /// <summary>
    /// Block BIDs start at 4 and step by 4, leaving the low two bits clear; WriteBlock sets the bit
    /// worth 2 on internal blocks.
    /// </summary>
    ulong _nextBid = 4;
    /// <summary>
    /// B-tree pages get their own counter starting at 1, and its final value goes into the header.
    /// </summary>
    ulong _nextPageBid = 1;
    /// <summary>
    /// Holds every block in write order; Finish sorts it by BID to build the BBT leaves.
    /// </summary>
    readonly List<(ulong Bid, ulong Offset, ushort Size)> _bbt = [];
    readonly List<NbtEntry> _nbt = [];
    readonly HashSet<uint> _nids = [];
    /// <summary>
    /// Stays -1 until the constructor enters region 0. _amapBits always describes only this current
    /// region and is cleared on each EnterRegion.
    /// </summary>
    long _region = -1;
    readonly byte[] _amapBits = new byte[496];
    /// <summary>
    /// Both lists are indexed by region number and are appended only by FinishRegion, so region r's
    /// values sit at position r.
    /// </summary>
    readonly List<int> _regionFree = [];
    readonly List<byte> _regionMaxRun = [];

    public CryptMethod Crypt { get; }
    public string Path { get; }
    public long BytesWritten => _cursor;

    public NdbWriter(string path, CryptMethod crypt = CryptMethod.Permute)
    {
        if (crypt is not (CryptMethod.None or CryptMethod.Permute))
            throw new ArgumentException("Only no encoding or compressible encoding is supported for new files.");
        Path = path;
        Crypt = crypt;
        // CreateNew makes the constructor throw if the file already exists; the stream uses a 1
        // MiB buffer.
        _fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20);
        _fs.SetLength(AMapFirst);
        _cursor = AMapFirst;
        EnterRegion(0);
    }

    /// <summary>
    /// The FMap regions are 128, 624, 1120 and so on; the FPMap regions are 8192, 39936 and so on.
    /// </summary>
    static bool IsFMapRegion(long r) => r >= 128 && (r - 128) % 496 == 0;
    static bool IsFPMapRegion(long r) => r >= 8192 && (r - 8192) % 31744 == 0;
    // Pages occupied at the start of each region by page-map structures.
    static int ReservedPages(long r) => IsFPMapRegion(r) ? 3 : IsFMapRegion(r) ? 3 : r % 8 == 0 ? 2 : 1;
    /// <summary>
    /// For example, region 1 starts at 0x4400 + 0x3E000 = 0x42400.
    /// </summary>
    static long RegionStart(long r) => AMapFirst + r * AMapSpan;

    /// <summary>Allocates a block of raw file region of the given size and alignment.</summary>
    long Allocate(int size, int align)
    {
        if (_finished) throw new InvalidOperationException("Writer already finished.");
        // This rounds the cursor up to the alignment: a cursor of 0x4470 with 64-byte alignment
        // becomes 0x4480.
        long pos = (_cursor + align - 1) / align * align;
        while (true)
        {
            // Each retry moves pos forward. A position inside the reserved pages jumps past them.
            // A request that would overrun the region jumps to the next region's start, where the
            // reserved check then applies.
            long r = (pos - AMapFirst) / AMapSpan;
            long start = RegionStart(r);
            long reservedEnd = start + ReservedPages(r) * PageSize;
            if (pos < reservedEnd) { pos = reservedEnd; continue; }
            if (pos + size > start + AMapSpan) { pos = start + AMapSpan; continue; }
            // Every region passed is closed, including regions that hold no data, so each one gets
            // an AMap and a free-space record before the new region's slots are marked.
            if (r != _region) { while (_region < r) { FinishRegion(); EnterRegion(_region + 1); } }
            int firstSlot = (int)((pos - start) / SlotSize);
            int slots = (size + SlotSize - 1) / SlotSize;
            // Bits are set most-significant first, so slot 0 is bit 0x80 of byte 0. A 200-byte
            // request at slot 5 marks four slots, 5 through 8.
            for (int s = firstSlot; s < firstSlot + slots; s++)
                _amapBits[s >> 3] |= (byte)(1 << (7 - (s & 7)));
            // The cursor never moves back, so space skipped by alignment or by region hops stays
            // unmarked and counts as free.
            _cursor = pos + size;
            return pos;
        }
    }

    void EnterRegion(long r)
    {
        _region = r;
        Array.Clear(_amapBits);
        // In region 0, r % 8 == 0 gives 2 reserved pages, so 2 * 512 / 64 = 16 slots are marked at
        // the start.
        int reserved = ReservedPages(r) * PageSize / SlotSize;
        for (int s = 0; s < reserved; s++)
            _amapBits[s >> 3] |= (byte)(1 << (7 - (s & 7)));
    }

    void FinishRegion()
    {
        long start = RegionStart(_region);
        WriteMapPage(start, PageType.AMap, _amapBits);
        // The PMap is written as all 0xFF, marking every page.
        if (_region % 8 == 0)
        {
            var pmap = new byte[SlotsPerRegion / 8];
            Array.Fill(pmap, (byte)0xFF);
            WriteMapPage(start + PageSize, PageType.PMap, pmap);
        }
        // The scan covers all 3968 slots; the reserved slots are already marked and end any run.
        int free = 0, run = 0, maxRun = 0;
        for (int s = 0; s < SlotsPerRegion; s++)
        {
            if ((_amapBits[s >> 3] & (1 << (7 - (s & 7)))) != 0) { run = 0; continue; }
            free++; run++;
            if (run > maxRun) maxRun = run;
        }
        _regionFree.Add(free);
        // The longest run is capped at 255 slots because it is stored in one byte for the FMap and
        // the header.
        _regionMaxRun.Add((byte)Math.Min(255, maxRun));
    }

    void WriteMapPage(long ib, PageType type, ReadOnlySpan<byte> bits)
    {
        var page = new byte[PageSize];
        bits.CopyTo(page);
        // Map pages use their own file offset as the BID and carry a zero signature.
        WritePageTrailer(page, type, (ulong)ib, (ulong)ib, false);
        WriteAt(ib, page);
    }

    static void WritePageTrailer(byte[] page, PageType type, ulong ib, ulong bid, bool signature)
    {
        // The trailer holds the page type twice, then the signature, a CRC over the first 496
        // bytes, and the BID.
        page[496] = (byte)type;
        page[497] = (byte)type;
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(498), signature ? PstCrc.Signature(ib, bid) : (ushort)0);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(500), PstCrc.Compute(page.AsSpan(0, 496)));
        BinaryPrimitives.WriteUInt64LittleEndian(page.AsSpan(504), bid);
    }

    void WriteAt(long offset, ReadOnlySpan<byte> data)
    {
        if (_fs.Position != offset) _fs.Position = offset;
        _fs.Write(data);
    }

    public ulong WriteBlock(ReadOnlySpan<byte> data, bool isInternal)
    {
        if (data.Length > NodeData.MaxBlockData)
            throw new ArgumentException("Block data too large.");
        // For example, when _nextBid is 8, an internal block gets BID 10 and an external one gets
        // BID 8.
        ulong bid = _nextBid | (ulong)(isInternal ? 2 : 0);
        _nextBid += 4;
        // The data plus the 16-byte trailer is rounded up to 64 bytes. A 100-byte payload gives
        // 116, rounded to 128, with the trailer at bytes 112 to 127 and zero padding before it.
        int total = (data.Length + BlockTrailer + SlotSize - 1) / SlotSize * SlotSize;
        long offset = Allocate(total, SlotSize);
        var block = new byte[total];
        data.CopyTo(block);
        // Only external blocks are permuted. The CRC below is computed after encoding, so it
        // covers the bytes as stored.
        if (!isInternal && Crypt == CryptMethod.Permute)
            PstCrypto.EncodePermute(block.AsSpan(0, data.Length));
        var trailer = block.AsSpan(total - BlockTrailer);
        BinaryPrimitives.WriteUInt16LittleEndian(trailer, (ushort)data.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(trailer[2..], PstCrc.Signature((ulong)offset, bid));
        BinaryPrimitives.WriteUInt32LittleEndian(trailer[4..], PstCrc.Compute(block.AsSpan(0, data.Length)));
        BinaryPrimitives.WriteUInt64LittleEndian(trailer[8..], bid);
        WriteAt(offset, block);
        // The BBT records the unpadded data length, not the rounded allocation.
        _bbt.Add((bid, (ulong)offset, (ushort)data.Length));
        return bid;
    }

    public ulong WriteDataTree(IReadOnlyList<byte[]> blocks)
    {
        // With no blocks, nothing is written and the BID is 0; a single block needs no XBLOCK.
        if (blocks.Count == 0) return 0;
        if (blocks.Count == 1) return WriteBlock(blocks[0], false);
        var dataBids = new List<ulong>(blocks.Count);
        long total = 0;
        var full = new byte[NodeData.MaxBlockData];
        for (int i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            // Every block except the last is zero-padded to the full 8176 bytes, and total counts
            // the padded size. Blocks of 100 and 50 bytes are stored as 8176 and 50, giving a
            // total of 8226.
            if (i < blocks.Count - 1 && b.Length < NodeData.MaxBlockData)
            {
                Array.Clear(full);
                b.CopyTo(full, 0);
                dataBids.Add(WriteBlock(full, false));
                total += NodeData.MaxBlockData;
            }
            else
            {
                dataBids.Add(WriteBlock(b, false));
                total += b.Length;
            }
        }
        // Up to 1021 blocks fit under one level-1 XBLOCK. Beyond that, groups of 1021 go under a
        // level-2 block, and more than 1021 * 1021 blocks throws.
        if (dataBids.Count <= XBlockMaxEntries)
            return WriteXBlock(1, dataBids, total);
        var secondLevel = new List<ulong>();
        for (int i = 0; i < dataBids.Count; i += XBlockMaxEntries)
        {
            int count = Math.Min(XBlockMaxEntries, dataBids.Count - i);
            long covered = 0;
            // This byte count follows the same padding rule, so each level-1 block reports the
            // length it covers.
            for (int j = i; j < i + count; j++) covered += j < blocks.Count - 1 ? NodeData.MaxBlockData : blocks[j].Length;
            secondLevel.Add(WriteXBlock(1, dataBids.GetRange(i, count), covered));
        }
        if (secondLevel.Count > XBlockMaxEntries)
            throw new InvalidOperationException("Data stream is too large for a PST node.");
        return WriteXBlock(2, secondLevel, total);
    }

    ulong WriteXBlock(int level, List<ulong> bids, long total)
    {
        // The stored total is a 32-bit field.
        if (total > uint.MaxValue)
            throw new InvalidOperationException("Data stream exceeds 4 GB.");
        var data = new byte[8 + bids.Count * 8];
        // The header is type 0x01, then the level, the entry count and the total byte count,
        // followed by the BIDs.
        data[0] = 0x01;
        data[1] = (byte)level;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), (ushort)bids.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), (uint)total);
        for (int i = 0; i < bids.Count; i++) BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(8 + i * 8), bids[i]);
        return WriteBlock(data, true);
    }

    /// <summary>Writes a subnode B-tree from (nid, data) pairs, returning the first-level BID.</summary>
    public ulong WriteSubnodes(IReadOnlyList<(uint Nid, NodeData Data)> subnodes)
    {
        if (subnodes.Count == 0) return 0;
        var entries = new List<(ulong Nid, ulong BidData, ulong BidSub)>(subnodes.Count);
        // Subnodes are written in ascending NID order. Each one's nested subnodes and data are
        // written first through WriteNode, so the recursion goes depth-first.
        foreach (var (nid, data) in subnodes.OrderBy(s => s.Nid))
        {
            var (db, sb) = WriteNode(data);
            entries.Add((nid, db, sb));
        }
        // Duplicate NIDs are detected only after all subnode blocks have been written.
        for (int i = 1; i < entries.Count; i++)
            if (entries[i].Nid == entries[i - 1].Nid) throw new InvalidOperationException($"Duplicate subnode NID 0x{entries[i].Nid:X}.");
        // Up to 340 entries fit in one SLBLOCK. More are split into chunks of 340, indexed by an
        // SIBLOCK keyed on each chunk's first NID; with at most 510 chunks, the limit is 173,400
        // subnodes.
        if (entries.Count <= SlBlockMaxEntries)
            return WriteSlBlock(entries);
        var siEntries = new List<(ulong Nid, ulong Bid)>();
        for (int i = 0; i < entries.Count; i += SlBlockMaxEntries)
        {
            var chunk = entries.GetRange(i, Math.Min(SlBlockMaxEntries, entries.Count - i));
            siEntries.Add((chunk[0].Nid, WriteSlBlock(chunk)));
        }
        if (siEntries.Count > SiBlockMaxEntries) throw new InvalidOperationException("Too many subnodes in one node.");
        var si = new byte[8 + siEntries.Count * 16];
        // Here the block type is 0x02 with level 1; WriteSlBlock uses the same type with level 0.
        si[0] = 0x02;
        si[1] = 0x01;
        BinaryPrimitives.WriteUInt16LittleEndian(si.AsSpan(2), (ushort)siEntries.Count);
        for (int i = 0; i < siEntries.Count; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(si.AsSpan(8 + i * 16), siEntries[i].Nid);
            BinaryPrimitives.WriteUInt64LittleEndian(si.AsSpan(16 + i * 16), siEntries[i].Bid);
        }
        return WriteBlock(si, true);
    }

    ulong WriteSlBlock(List<(ulong Nid, ulong BidData, ulong BidSub)> entries)
    {
        var data = new byte[8 + entries.Count * 24];
        data[0] = 0x02;
        data[1] = 0x00;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), (ushort)entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            var e = data.AsSpan(8 + i * 24);
            BinaryPrimitives.WriteUInt64LittleEndian(e, entries[i].Nid);
            BinaryPrimitives.WriteUInt64LittleEndian(e[8..], entries[i].BidData);
            BinaryPrimitives.WriteUInt64LittleEndian(e[16..], entries[i].BidSub);
        }
        return WriteBlock(data, true);
    }

    /// <summary>Writes a node's data and subnode tree, returning (dataBid, subnodeBid).</summary>
    public (ulong BidData, ulong BidSub) WriteNode(NodeData node)
    {
        // The subnode tree is written before the data tree, so its blocks get the lower BIDs.
        var bidSub = WriteSubnodes(node.Subnodes);
        return (WriteDataTree(node.Blocks), bidSub);
    }

    public void AddNode(uint nid, NodeData node, uint nidParent = 0)
    {
        var (db, sb) = WriteNode(node);
        // AddNode writes the blocks immediately, whereas AddNodeEntry only records an entry for
        // BIDs that were already written.
        AddNodeEntry(nid, db, sb, nidParent);
    }

    public void AddNodeEntry(uint nid, ulong bidData, ulong bidSub, uint nidParent)
    {
        if (!_nids.Add(nid)) throw new InvalidOperationException($"Duplicate node NID 0x{nid:X}.");
        _nbt.Add(new NbtEntry(nid, bidData, bidSub, nidParent));
    }

    public bool HasNode(uint nid) => _nids.Contains(nid);

    /// <summary>Completes the file: writes the FMap/DList, B-tree pages and header. Must be called once.</summary>
    /// <remarks>
    /// The finished file keeps the logical size of every region even when a region contains no data.
    /// </remarks>
    public void Finish(uint[] nidHighWater)
    {
        // A repeated call returns without writing anything.
        if (_finished) return;
        // NBT: leaves sorted by NID.
        var nbtLeaves = _nbt.OrderBy(e => e.Nid).Select(e => (key: (ulong)e.Nid, (Action<Span<byte>>)(s =>
        {
            BinaryPrimitives.WriteUInt64LittleEndian(s, e.Nid);
            BinaryPrimitives.WriteUInt64LittleEndian(s[8..], e.BidData);
            BinaryPrimitives.WriteUInt64LittleEndian(s[16..], e.BidSub);
            BinaryPrimitives.WriteUInt32LittleEndian(s[24..], e.NidParent);
        }))).ToList();
        // The B-tree pages are allocated after every block, so they follow the data in the file.
        var nbtRoot = WriteBTree(PageType.NBT, nbtLeaves, 32);

        var bbtEntries = _bbt.OrderBy(b => b.Bid).ToList();
        var bbtLeaves = bbtEntries.Select(b => (key: b.Bid, (Action<Span<byte>>)(s =>
        {
            BinaryPrimitives.WriteUInt64LittleEndian(s, b.Bid);
            BinaryPrimitives.WriteUInt64LittleEndian(s[8..], b.Offset);
            BinaryPrimitives.WriteUInt16LittleEndian(s[16..], b.Size);
            // Every block is written with the same reference count of 2.
            BinaryPrimitives.WriteUInt16LittleEndian(s[18..], 2);
        }))).ToList();
        var bbtRoot = WriteBTree(PageType.BBT, bbtLeaves, 24);

        // The last region is closed only after the B-tree pages are allocated, because those pages
        // may have opened new regions.
        FinishRegion();
        _finished = true;
        long regions = _region + 1;
        // The end of file is the end of the last region's full span, even when the cursor stopped
        // earlier in that region.
        long eof = RegionStart(regions);
        long amapLast = RegionStart(regions - 1);

        // FMap pages summarise the free-run capacity of each region.
        for (long r = 128; r < regions; r += 496)
        {
            var page = new byte[496];
            // The FMap page in region r holds one byte per region, for regions r through r + 495.
            // It is written to the third page, which ReservedPages keeps free.
            for (int j = 0; j < page.Length && r + j < regions; j++) page[j] = _regionMaxRun[(int)(r + j)];
            WriteMapPage(RegionStart(r) + 2 * PageSize, PageType.FMap, page);
        }
        // FPMap pages: this writer never deallocates, so everything in its regions is allocated.
        for (long r = 8192; r < regions; r += 31744)
        {
            var page = new byte[496];
            Array.Fill(page, (byte)0xFF);
            WriteMapPage(RegionStart(r) + 2 * PageSize, PageType.FPMap, page);
        }

        long freeBytes = 0;
        foreach (var free in _regionFree) freeBytes += (long)free * SlotSize;
        WriteDList(regions);
        _fs.SetLength(eof);

        // The header is written last, after all other content, and the flush forces everything to
        // disk.
        var header = BuildHeader(nidHighWater, (ulong)eof, (ulong)amapLast, (ulong)freeBytes, nbtRoot, bbtRoot, regions);
        WriteAt(0, header);
        _fs.Flush(true);
    }

    /// <summary>Writes a B-tree of the given page type from sorted (key, entry-writer) pairs; returns the root BREF.</summary>
    BRef WriteBTree(PageType type, List<(ulong Key, Action<Span<byte>> Write)> leaves, int leafEntrySize)
    {
        // Entries fill bytes 0 to 487, and the metadata sits at 488 to 491. That fits 15 NBT or 20
        // BBT leaf entries, or 20 internal entries.
        int leafMax = 488 / leafEntrySize;
        const int intMax = 488 / 24;
        var currentLevel = new List<(ulong Key, BRef Ref)>();
        int i = 0;
        // Empty input still writes one empty leaf page keyed 0, so a root always exists.
        while (i < leaves.Count || (i == 0 && leaves.Count == 0))
        {
            int count = Math.Min(leafMax, leaves.Count - i);
            var page = new byte[PageSize];
            for (int j = 0; j < count; j++)
                leaves[i + j].Write.Invoke(page.AsSpan(j * leafEntrySize, leafEntrySize));
            var r = WriteBTPage(page, type, count, leafMax, leafEntrySize, 0);
            // Each page is keyed by its first entry's key.
            currentLevel.Add((count > 0 ? leaves[i].Key : 0, r));
            if (leaves.Count == 0) break;
            i += leafMax;
        }
        int level = 0;
        // Levels are built upward, grouping up to 20 children per page until one page remains. For
        // example, 300 BBT entries make 15 leaf pages under a single level-1 root.
        while (currentLevel.Count > 1)
        {
            level++;
            var next = new List<(ulong Key, BRef Ref)>();
            for (int j = 0; j < currentLevel.Count;)
            {
                int count = Math.Min(intMax, currentLevel.Count - j);
                var page = new byte[PageSize];
                for (int k = 0; k < count; k++)
                {
                    var e = page.AsSpan(k * 24, 24);
                    BinaryPrimitives.WriteUInt64LittleEndian(e, currentLevel[j + k].Key);
                    BinaryPrimitives.WriteUInt64LittleEndian(e[8..], currentLevel[j + k].Ref.Bid);
                    BinaryPrimitives.WriteUInt64LittleEndian(e[16..], currentLevel[j + k].Ref.Ib);
                }
                next.Add((currentLevel[j].Key, WriteBTPage(page, type, count, intMax, 24, level)));
                j += intMax;
            }
            currentLevel = next;
        }
        return currentLevel[0].Ref;
    }

    BRef WriteBTPage(byte[] page, PageType type, int count, int max, int entrySize, int level)
    {
        long ib = Allocate(PageSize, PageSize);
        ulong pageBid = _nextPageBid++;
        // These four bytes hold the entry count, the capacity, the entry size and the level.
        page[488] = (byte)count;
        page[489] = (byte)max;
        page[490] = (byte)entrySize;
        page[491] = (byte)level;
        WritePageTrailer(page, type, (ulong)ib, pageBid, true);
        WriteAt(ib, page);
        return new BRef(pageBid, (ulong)ib);
    }

    void WriteDList(long regions)
    {
        var page = new byte[PageSize];
        // Entries are kept largest first; 119 entries is the most the page holds.
        var order = Enumerable.Range(0, (int)regions).Where(i => _regionFree[i] > 0)
            .OrderByDescending(i => _regionFree[i]).Take(119).ToList();
        page[0] = 0x01;
        page[1] = (byte)order.Count;
        // Offset 4 holds the index of the last region.
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(4), (uint)(regions - 1));
        for (int i = 0; i < order.Count; i++)
        {
            int region = order[i];
            // The region number goes in the low 20 bits and the free slots, capped at 4095, in the
            // high 12. Region 3 with 100 free slots gives 3 | 100 << 20 = 0x06400003.
            uint entry = (uint)(region & 0xFFFFF) | (uint)Math.Min(_regionFree[region], 4095) << 20;
            BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(8 + i * 4), entry);
        }
        // The DList uses its fixed offset as its BID and, unlike map pages, carries a signature.
        WritePageTrailer(page, PageType.DList, DListOffset, DListOffset, true);
        WriteAt(DListOffset, page);
    }

    byte[] BuildHeader(uint[] nidHighWater, ulong eof, ulong amapLast, ulong freeBytes, BRef nbt, BRef bbt, long regions)
    {
        var h = new byte[564];
        BinaryPrimitives.WriteUInt32LittleEndian(h, 0x4E444221);       // "!BDN"
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(8), 0x4D53); // wMagicClient "SM"
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(10), 23);    // wVer: Unicode
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(12), 19);    // wVerClient
        h[14] = 1;
        h[15] = 1;
        // This records the next page BID, set after all B-tree pages were written.
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(32), _nextPageBid);
        // The field gets a random value from 1 to int.MaxValue - 1.
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(40), (uint)Random.Shared.Next(1, int.MaxValue));
        // nidHighWater needs at least 32 elements, or indexing throws.
        for (int i = 0; i < 32; i++) BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(44 + i * 4), nidHighWater[i]);
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(184), eof);
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(192), amapLast);
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(200), freeBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(208), 0);
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(216), nbt.Bid);
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(224), nbt.Ib);
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(232), bbt.Bid);
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(240), bbt.Ib);
        h[248] = 0x02;
        // Only the first 128 regions' longest-run bytes fit here; the FMap pages cover later
        // regions.
        for (int i = 0; i < 128; i++) h[256 + i] = i < regions ? _regionMaxRun[i] : (byte)0;
        for (int i = 0; i < 128; i++) h[384 + i] = 0xFF;
        h[512] = 0x80;
        h[513] = (byte)Crypt;
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(516), _nextBid);
        // Both CRCs are computed after every other field is set. The second covers bytes 8 to 523,
        // which include _nextBid but not the first CRC.
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), PstCrc.Compute(h.AsSpan(8, 471)));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(524), PstCrc.Compute(h.AsSpan(8, 516)));
        return h;
    }

    /// <summary>
    /// Dispose closes the stream without calling Finish, so no B-trees or header are written.
    /// </summary>
    public void Dispose() => _fs.Dispose();
}

/// <summary>Data of a node: plain bytes are split into blocks of at most 8176 bytes by <see cref="FromBytes"/>.</summary>
public sealed class NodeData
{
    /// <summary>
    /// FromBytes keeps each block within MaxBlockData, while WriteBlock throws on any block added
    /// directly that is larger.
    /// </summary>
    public List<byte[]> Blocks { get; } = [];
    public List<(uint Nid, NodeData Data)> Subnodes { get; } = [];

    public const int MaxBlockData = 8176;

    public long DataLength { get { long t = 0; foreach (var b in Blocks) t += b.Length; return t; } }
    /// <summary>
    /// TotalLength adds every nested subnode's length recursively to this node's own data length.
    /// </summary>
    public long TotalLength => DataLength + Subnodes.Sum(s => s.Data.TotalLength);

    public static NodeData Empty() => new();

    public static NodeData FromBytes(ReadOnlySpan<byte> data)
    {
        var n = new NodeData();
        // For example, 20,000 bytes become blocks of 8176, 8176 and 3648. An empty span yields no
        // blocks, so WriteDataTree returns 0.
        for (int i = 0; i < data.Length; i += MaxBlockData)
            n.Blocks.Add(data.Slice(i, Math.Min(MaxBlockData, data.Length - i)).ToArray());
        return n;
    }

    /// <summary>
    /// Duplicate subnode NIDs are not checked here; WriteSubnodes rejects them.
    /// </summary>
    public void AddSubnode(uint nid, NodeData data) => Subnodes.Add((nid, data));
}
