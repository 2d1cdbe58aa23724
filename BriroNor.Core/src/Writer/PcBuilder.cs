using System.Buffers.Binary;
using BriroNor.Core.Ltp;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Writer;

/// <summary>
/// Builds the heap and property BTH for Property Context (PC) nodes;
/// large values become sub-nodes.
/// </summary>
public static class PcBuilder
{
    /// <summary>
    /// Builds a complete Property Context and adds its heap blocks
    /// to a node's NodeData.
    /// </summary>
    public static NodeData Build(IEnumerable<PropValue> props, SubnodeIds ids, NodeData? node = null)
    {
        node ??= new NodeData();

        var heap = new HeapBuilder(HeapOnNode.ClientPC);
        // The header is reserved first so it gets the first HID in block 0, and UserRoot can point
        // to it before any value items are allocated.
        uint header = heap.ReserveBthHeader();
        heap.UserRoot = header;

        // distinct property IDs, ascending
        var entries = props
            .GroupBy(p => p.Id)
            .Select(g => g.Last())
            .OrderBy(p => p.Id)
            .ToList();

        var records = new List<(byte[], byte[])>(entries.Count);
        foreach (var prop in entries)
        {
            var key = new byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(key, prop.Id);

            var data = new byte[6];
            BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)prop.Type);
            if (PropTypeInfo.IsPcInline(prop.Type))
            {
                int size = PropTypeInfo.FixedSize(prop.Type);
                // Fixed-size values are copied straight into the 4 value bytes of the record;
                // shorter data leaves the rest as zeros.
                prop.Data.AsSpan(0, Math.Min(size, prop.Data.Length)).CopyTo(data.AsSpan(2));
            }
            else
            {
                uint hnid = StoreValue(heap, node, ids, prop.Data);
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(2), hnid);
            }

            records.Add((key, data));
        }

        // The records build their data items after the value items, and the header is then written
        // into the slot reserved above.
        heap.BuildBth(2, 6, records, header);

        node.Blocks.AddRange(heap.Build());
        return node;
    }

    internal static uint StoreValue(HeapBuilder heap, NodeData node, SubnodeIds ids, byte[] value)
    {
        // An empty value is stored as HNID 0 instead of a heap item, because Allocate rejects
        // zero-length data.
        if (value.Length == 0)
        {
            return 0;
        }

        if (value.Length <= HeapBuilder.MaxItemSize)
        {
            return heap.Allocate(value);
        }

        // Too large for one heap item: store on a sub-node
        uint subnode = ids.Next(NidType.Ltp);
        node.AddSubnode(subnode, NodeData.FromBytes(value));
        return subnode;
    }
}
