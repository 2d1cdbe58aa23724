using BriroNor.Core.Ndb;

namespace BriroNor.Core.Ltp;

// A node with its data (BidData) and optional subnodes (BidSub) on top - in
// NDB terms, addressing for everything built on the LTP layer.
public sealed class LtpNode
{
    public NdbReader Reader { get; }
    public uint Nid { get; }
    public ulong BidData { get; }
    public ulong BidSub { get; }

    private List<byte[]>? _blocks;
    private Dictionary<uint, SubnodeEntry>? _subnodes;

    public LtpNode(NdbReader reader, uint nid, ulong bidData, ulong bidSub)
    {
        Reader = reader;
        Nid = nid;
        BidData = bidData;
        BidSub = bidSub;
    }

    public static LtpNode Open(NdbReader reader, uint nid)
    {
        if (!reader.TryFindNode(nid, out var e))
            throw new PstFormatException($"Node 0x{nid:X} not found.");
        return new LtpNode(reader, nid, e.BidData, e.BidSub);
    }

    public static LtpNode FromEntry(NdbReader reader, in NbtEntry e)
        => new(reader, e.Nid, e.BidData, e.BidSub);

    /// <summary>
    /// Data blocks are read once and cached; later callers share the same list.
    /// </summary>
    public List<byte[]> Blocks => _blocks ??= Reader.ReadDataTreeBlocks(BidData);

    public Dictionary<uint, SubnodeEntry> Subnodes => _subnodes ??= Reader.ReadSubnodes(BidSub);

    /// <summary>
    /// A node with a zero BidSub has no subnode tree, so the check avoids reading one.
    /// </summary>
    public bool HasSubnode(uint nid) => BidSub != 0 && Subnodes.ContainsKey(nid);

    // Data of a subnode viewed as its own node.
    public LtpNode OpenSubnode(uint nid)
    {
        if (!Subnodes.TryGetValue(nid, out var s))
            throw new PstFormatException($"Subnode 0x{nid:X} not found in node 0x{Nid:X}.");
        // A subnode is addressed through its own data and subnode BIDs, not those of its parent.
        return new LtpNode(Reader, s.Nid, s.BidData, s.BidSub);
    }

    // All data blocks concatenated (e.g. an attachment content node).
    public byte[] ReadAll()
    {
        var blocks = Blocks;
        // A single block is returned as is without copying, so callers must not modify it.
        if (blocks.Count == 1) return blocks[0];
        int total = 0;
        // The total is an int, so data larger than int.MaxValue would overflow.
        foreach (var b in blocks) total += b.Length;
        var data = new byte[total];
        int p = 0;
        foreach (var b in blocks) { b.CopyTo(data, p); p += b.Length; }
        return data;
    }

    // Subnodes carry their own BID trees.
    public byte[] ReadSubnodeData(uint nid) => OpenSubnode(nid).ReadAll();
}
