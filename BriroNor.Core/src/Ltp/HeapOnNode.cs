using System.Buffers.Binary;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Ltp;

// Heap-on-node: the LTP storage layer. A node's data blocks form a small heap
// addressed by HIDs with `index` and `block` components.
public sealed class HeapOnNode
{
    public LtpNode Node { get; }
    public byte ClientSig { get; }
    public uint UserRoot { get; }

    private readonly List<byte[]> _blocks;
    private readonly bool _wideHid;

    public const byte HnSignature = 0xEC;
    public const byte ClientTC = 0x7C;
    public const byte ClientBTH = 0xB5;
    public const byte ClientPC = 0xBC;

    public HeapOnNode(LtpNode node)
    {
        Node = node;
        _blocks = node.Blocks;
        // The 4K format uses a 14-bit index and a block number from bit 19, while other formats
        // use 11 bits and bit 16.
        _wideHid = node.Reader.Info.Format == PstFormat.Unicode4K;

        // The first block must at least hold the 12-byte heap header.
        if (_blocks.Count == 0 || _blocks[0].Length < 12)
            throw new PstFormatException($"Node 0x{node.Nid:X} has no heap data.");
        var b = _blocks[0];
        if (b[2] != HnSignature)
            throw new PstFormatException($"Node 0x{node.Nid:X} is not a heap (signature 0x{b[2]:X2}).");
        ClientSig = b[3];
        UserRoot = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4));
    }

    // HID layout: 5 bits alignment, index, block.
    public static (int Index, int Block) SplitHid(uint hid, bool wide)
        => wide
            ? ((int)((hid >> 5) & 0x3FFF), (int)(hid >> 19))
            : ((int)((hid >> 5) & 0x7FF), (int)(hid >> 16));

    public ReadOnlySpan<byte> Get(uint hid)
    {
        // Empty record.
        if (hid == 0) return ReadOnlySpan<byte>.Empty;
        // HIDs have their low five bits clear, and anything else is treated as a NID.
        if ((hid & 0x1F) != 0) throw new PstFormatException($"0x{hid:X} is not a HID.");
        var (index, block) = SplitHid(hid, _wideHid);
        if (block >= _blocks.Count)
            throw new PstFormatException($"HID 0x{hid:X} refers to missing heap block {block}.");
        var data = _blocks[block];

        // Page map at the offset held in the first u16: a u16 count, then u16
        // offsets from +4. offset[index - 1] .. offset[index] is our allocation.
        int pageStart = BinaryPrimitives.ReadUInt16LittleEndian(data);
        if (pageStart + 4 > data.Length)
            throw new PstFormatException($"Heap block {block} of node 0x{Node.Nid:X} has an invalid page map.");

        int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pageStart));
        // Indexes are 1-based, so index 1 covers the range from offset[0] to offset[1].
        if (index < 1 || index > count)
            throw new PstFormatException($"HID 0x{hid:X} index out of range in node 0x{Node.Nid:X}.");

        int start = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pageStart + 4 + (index - 1) * 2));
        int end = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pageStart + 4 + index * 2));
        if (end < start || end > data.Length)
            throw new PstFormatException($"HID 0x{hid:X} has an invalid extent in node 0x{Node.Nid:X}.");

        return data.AsSpan(start, end - start);
    }

    // Resolves an HNID: an HID stays in the heap, otherwise it is the NID of a
    // subnode holding the data.
    public byte[] ReadHnid(uint hnid)
    {
        if (hnid == 0) return [];
        // A nonzero value in the low five bits marks a subnode NID rather than a heap HID.
        if ((hnid & 0x1F) == 0)
            return Get(hnid).ToArray();
        return Node.ReadSubnodeData(hnid);
    }
}
