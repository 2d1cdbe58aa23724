/*
 * Recovers index data by scanning a PST file directly, without trusting its B-trees. The file is
 * read in 8 MiB chunks starting at the first AMap offset. Each read also reaches back by one
 * maximum block plus one page, so a block or page that straddles a chunk boundary is still fully
 * in the buffer. ScanBlocks takes each chunk's data blocks, identified by their trailers, and
 * ScanPages takes its NBT leaf pages, and both fill one shared ScanResult. Node entries are merged
 * only after all chunks are scanned, so the highest page BID wins regardless of file order.
 */
using System.Buffers.Binary;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Recovery;

/// <summary>
/// Findings of a raw scan through the file: self‑describing data blocks and the leaf pages of the node B‑tree.
/// </summary>
public sealed class ScanResult
{
    /// <summary>
    /// Keyed by BID with its lowest bit cleared; a later match under the same key overwrites an
    /// earlier one.
    /// </summary>
    public Dictionary<ulong, BbtEntry> Blocks { get; } = [];
    /// <summary>Nid‑keyed nodes found in NBT leaf pages, with the BID of the page they came from. Among duplicates, the page with the higher BID wins.</summary>
    public Dictionary<uint, (NbtEntry Entry, ulong PageBid)> Nodes { get; } = [];
    /// <summary>Copies of nodes whose entry is outdated relative to <see cref="Nodes"/>.</summary>
    public Dictionary<uint, NbtEntry> StaleNodes { get; } = [];
    public int NbtPages { get; set; }
    /// <summary>
    /// Counts blocks whose trailer and signature matched but whose data CRC did not.
    /// </summary>
    public int CorruptBlockCandidates { get; set; }
    public long BytesScanned { get; set; }
}

/// <summary>Scans a defective PST file for recoverable blocks and node B‑tree pages.</summary>
public sealed class BlockScanner(NdbReader ndb)
{
    private readonly FormatInfo _info = ndb.Info;

    /// <summary>Searches for data blocks and NBT pages.</summary>
    public ScanResult Scan(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var result = new ScanResult();
        long fileLen = ndb.Length;
        long first = _info.FirstAMapOffset;
        const int Chunk = 8 * 1024 * 1024;
        int overlap = _info.MaxBlockSize + _info.PageSize;
        var buffer = new byte[Chunk + overlap];
        var candidates = new List<(NbtEntry Entry, ulong Bid)>();

        for (long chunkStart = first; chunkStart < fileLen; chunkStart += Chunk)
        {
            ct.ThrowIfCancellationRequested();
            // Starting the read before chunkStart lets a block end inside this chunk even when its
            // data begins in the previous chunk.
            var bufStart = Math.Max(0, chunkStart - overlap);
            int readLen = (int)Math.Min(buffer.Length, fileLen - bufStart);
            // ReadAvailable may return fewer bytes than requested, so span and limitTo follow the
            // bytes actually read.
            int got = ndb.ReadAvailable(bufStart, buffer.AsSpan(0, readLen));
            var span = buffer.AsSpan(0, got);
            long limitTo = Math.Min(fileLen, bufStart + got);

            ScanBlocks(span, bufStart, chunkStart, Math.Min(chunkStart + Chunk, limitTo), result);
            ScanPages(span, bufStart, chunkStart, Math.Min(chunkStart + Chunk, limitTo), candidates, result);
            result.BytesScanned = Math.Min(chunkStart + Chunk, limitTo) - first;
            // The Math.Max(1, …) guard avoids dividing by zero when the file ends at the first
            // AMap offset.
            progress?.Report((double)(Math.Min(chunkStart + Chunk, limitTo) - first) / Math.Max(1, fileLen - first));
        }

        // Assemble the node index: if there are multiple candidates for a Nid, the larger block ID wins.
        foreach (var (e, bid) in candidates)
        {
            if (result.Nodes.TryGetValue(e.Nid, out var cur))
            {
                if (bid > cur.PageBid)
                {
                    // The displaced entry becomes stale only if it differs from the winner, so
                    // identical copies on several pages are not flagged.
                    if (cur.Entry != e) result.StaleNodes[e.Nid] = cur.Entry;
                    result.Nodes[e.Nid] = (e, bid);
                }
                else if (cur.Entry != e) result.StaleNodes.TryAdd(e.Nid, e);
            }
            else result.Nodes[e.Nid] = (e, bid);
        }
        return result;
    }

    private void ScanBlocks(ReadOnlySpan<byte> span, long bufStart, long from, long to, ScanResult result)
    {
        int align = _info.BlockAlignment, trailer = _info.BlockTrailerSize, maxData = _info.MaxBlockData;
        bool ansi = _info.Format == PstFormat.Ansi;
        // p is the end of a candidate block, rounded up to the block alignment. If from is already
        // aligned, it is skipped, because the previous chunk checked p == to. With align 64: from
        // 128 gives 192, and from 130 gives 192.
        long p = (from + align - 1) / align * align;
        if (p == from) p += align;
        for (; p <= to; p += align)
        {
            // The trailer ends at p, and since p ≤ to ≤ bufStart + got, it always lies within the
            // bytes read.
            int rel = (int)(p - bufStart) - trailer;
            if (rel < 0) continue;
            var t = span.Slice(rel, trailer);
            ushort cb = BinaryPrimitives.ReadUInt16LittleEndian(t);
            if (cb == 0 || cb > maxData) continue;
            int total = _info.BlockDiskSize(cb);
            // BlockDiskSize gives the whole on-disk size for cb data bytes, so the block starts
            // this far before its end.
            long start = p - total;
            if (start < _info.FirstAMapOffset) continue;
            int startRel = (int)(start - bufStart);
            if (startRel < 0) continue;
            ushort wSig = BinaryPrimitives.ReadUInt16LittleEndian(t.Slice(2));
            // ANSI trailers store the BID at offset 4 and the CRC at offset 8; Unicode trailers
            // swap these and widen the BID to 64 bits.
            ulong bid = ansi ? BinaryPrimitives.ReadUInt32LittleEndian(t.Slice(4)) : BinaryPrimitives.ReadUInt64LittleEndian(t.Slice(8));
            uint dwCrc = ansi ? BinaryPrimitives.ReadUInt32LittleEndian(t.Slice(8)) : BinaryPrimitives.ReadUInt32LittleEndian(t.Slice(4));
            // The signature must equal the one computed from this start offset and BID, so random
            // bytes rarely pass.
            if (bid == 0 || wSig != PstCrc.Signature((ulong)start, bid)) continue;
            if (PstCrc.Compute(span.Slice(startRel, cb), 0) != dwCrc) { result.CorruptBlockCandidates++; continue; }
            result.Blocks[bid & ~1UL] = new BbtEntry(bid, (ulong)start, cb, 0x02);
        }
    }

    private void ScanPages(ReadOnlySpan<byte> span, long bufStart, long from, long to, List<(NbtEntry, ulong)> entries, ScanResult result)
    {
        int ps = _info.PageSize;
        // Candidate pages start on 512-byte steps, beginning at the first one that ends after
        // from; pos + ps ≤ to keeps each page ending within this chunk. With ps 4096 and from
        // 8192, scanning starts at 4608.
        for (long pos = Math.Max(0, (from - ps + 1 + 511) / 512 * 512); pos + ps <= to; pos += 512)
        {
            int rel = (int)(pos - bufStart);
            if (rel < 0 || rel + ps > span.Length) continue;
            var pageSpan = span.Slice(rel, ps);
            var tr = ndb.ReadPageTrailer(pageSpan);                              // self‑describing: type 0x81, wSig from ibFile
            // A page is accepted only if both type bytes say NBT and its signature and CRC both
            // match.
            if (tr.Type != PageType.NBT || tr.TypeRepeat != (byte)PageType.NBT || tr.Sig != PstCrc.Signature((ulong)pos, tr.Bid) || ndb.ComputePageCrc(pageSpan) != tr.Crc) continue;
            NdbReader.BTPage page;
            // The collection expression copies the page into a new array before parsing.
            try { page = ndb.ParseBTPage([.. pageSpan], pos); } catch (PstFormatException) { continue; }
            if (page.Level != 0) continue;
            result.NbtPages++;
            for (int i = 0; i < page.Count; i++)
            {
                var e = ndb.ParseNbtEntry(page.Entry(i));
                // Entries with Nid 0 are skipped, and each kept entry carries its page BID for the
                // later merge.
                if (e.Nid != 0) entries.Add((e, tr.Bid));
            }
        }
    }
}
