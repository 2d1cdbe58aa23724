using System.Buffers.Binary;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Ltp;

/// <summary>
/// A property context stores one value per property ID, read from a BTH rooted at the heap's user
/// root.
/// </summary>
public sealed class PropertyContext : PropertyBag
{
    public LtpNode Node { get; }

    // Properties whose value could not be read (decode failure or a broken
    // heap HID).
    public List<(ushort Id, PropType Type, string Why)> Errors { get; } = [];

    public PropertyContext(LtpNode node)
    {
        Node = node;
        var heap = new HeapOnNode(node);
        if (heap.ClientSig != HeapOnNode.ClientPC)
            throw new PstFormatException($"Node 0x{node.Nid:X} is not a property context (client signature 0x{heap.ClientSig:X2}).");

        // PC BTH: key = 2-byte property ID, entry = 2-byte type + 4-byte value or HNID.
        var bth = new BTreeOnHeap(heap, heap.UserRoot);
        if (bth.KeySize != 2 || bth.EntrySize != 6)
            throw new PstFormatException($"Node 0x{node.Nid:X} has an invalid PC BTH layout.");
        foreach (var (key, val) in bth.ReadAll())
        {
            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(key);
            var type = (PropType)BinaryPrimitives.ReadUInt16LittleEndian(val);
            uint hnidOrValue = BinaryPrimitives.ReadUInt32LittleEndian(val.AsSpan(2));
            try
            {
                // A repeated ID overwrites the earlier one, since the map is keyed by ID alone.
                Map[id] = new PropValue(id, type, ReadValue(heap, type, hnidOrValue, val));
            }
            catch (Exception e) when (e is PstFormatException or IOException or InvalidDataException)
            {
                // A broken store record must not lose the rest of the message
                // (header, transport headers, attachments).
                Errors.Add((id, type, e.Message));
            }
        }
    }

    public static PropertyContext Open(NdbReader reader, uint nid) => new(LtpNode.Open(reader, nid));

    // In-place values live in the PC entry, everything else is an
    // HNID -> heap HID or subnode NID.
    private static byte[] ReadValue(HeapOnNode heap, PropType type, uint hnid, byte[] entry)
    {
        if (PropTypeInfo.IsPcInline(type))
        {
            int size = PropTypeInfo.FixedSize(type);
            // Inline values occupy at most 4 bytes after the 2-byte type, so FixedSize must not
            // exceed 4.
            return entry.AsSpan(2, size).ToArray();
        }
        // A zero HNID yields an empty array rather than an error.
        return heap.ReadHnid(hnid);
    }
}
