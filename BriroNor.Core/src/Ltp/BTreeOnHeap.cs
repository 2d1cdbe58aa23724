using System.Buffers.Binary;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Ltp;

// BTreeOnHeap (BTH): used for property contexts, the hierarchy and contents
// tables of a folder, and the named property map.
public sealed class BTreeOnHeap
{
    private readonly HeapOnNode _heap;
    public int KeySize { get; }
    public int EntrySize { get; }
    public int IndexLevels { get; }
    public uint Root { get; }

    public BTreeOnHeap(HeapOnNode heap, uint hidHeader)
    {
        _heap = heap;
        var h = heap.Get(hidHeader);
        // The header must hold at least 8 bytes: signature, key size, entry size, level count and
        // a 4-byte root HID. A key size of 0 is refused, as records of no length never end a leaf.
        if (h.Length < 8 || h[0] != HeapOnNode.ClientBTH || h[1] == 0)
            throw new PstFormatException($"Invalid BTH header in node 0x{heap.Node.Nid:X}.");
        KeySize = h[1];
        EntrySize = h[2];
        IndexLevels = h[3];
        Root = BinaryPrimitives.ReadUInt32LittleEndian(h[4..]);
    }

    // All records as (key, value) pairs, in key order.
    public List<(byte[] Key, byte[] Value)> ReadAll()
    {
        var list = new List<(byte[], byte[])>();
        // A zero root means the tree is empty.
        if (Root != 0)
            Collect(Root, IndexLevels, list);
        return list;
    }

    private void Collect(uint hid, int level, List<(byte[], byte[])> list)
    {
        var data = _heap.Get(hid);
        if (level > 0)
        {
            // Intermediate BTHINTERMEDIATE: (key[keySize], HID child).
            int rec = KeySize + 4;
            // Trailing bytes shorter than one whole record are ignored.
            for (int off = 0; off + rec <= data.Length; off += rec)
                Collect(BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(off + KeySize)), level - 1, list);
            return;
        }
        int entry = KeySize + EntrySize;
        for (int off = 0; off + entry <= data.Length; off += entry)
            list.Add((data.Slice(off, KeySize).ToArray(), data.Slice(off + KeySize, EntrySize).ToArray()));
    }
}
