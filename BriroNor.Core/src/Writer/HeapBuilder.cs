using System.Buffers.Binary;
using BriroNor.Core.Ltp;

namespace BriroNor.Core.Writer;

/// <summary>
/// Builds the heap-on-node (HN) blocks and BTH structures. Item data is filled
/// towards increasing offsets, the page map grows with each item, and each block
/// holds at most 2047 items.
/// </summary>
public sealed class HeapBuilder
{
    /// <summary>
    /// Largest single heap item; anything longer must be stored outside the heap, which
    /// PcBuilder.StoreValue does by moving it to a sub-node.
    /// </summary>
    public const int MaxItemSize = 3580;

    private sealed class Block
    {
        public int HeaderSize;
        public int ItemBytes;
        public readonly List<byte[]> Items = [];
        /// <summary>
        /// Map holds item count, free count and one offset per item plus a closing end offset,
        /// hence the +1; with 3 items and one pending, 4 + 2 * 5 = 14 bytes.
        /// </summary>
        public int MapSize(int extraItems = 0) => 4 + 2 * (Items.Count + extraItems + 1);
        public int Used(int extraItems = 0)
        {
            int raw = HeaderSize + ItemBytes;
            // Item data is padded to an even length before the map starts, matching mapStart in
            // Build.
            return raw + (raw & 1) + MapSize(extraItems);
        }
    }

    private readonly List<Block> _blocks = [];
    private readonly byte _clientSig;

    public HeapBuilder(byte clientSig)
    {
        _clientSig = clientSig;
        // Block 0 always exists and reserves the 12-byte full heap header, so the first Allocate
        // never has to create it.
        _blocks.Add(new Block { HeaderSize = 12 });
    }

    public uint UserRoot { get; set; }

    // Block 0 holds the full heap header (12 bytes), blocks 8, 136, 264, ... hold a
    // bitmap header with 128 fill levels (66 bytes), all others only the map pointer.
    private static int HeaderSizeFor(int blockIndex)
    {
        if (blockIndex == 0)
        {
            return 12;
        }

        // Index 8 and then every 128th block after it (136, 264) carry the fill-level bitmap; this
        // matches the loop stepping by 0x80 from 8 in Build.
        return blockIndex % 128 == 8 ? 66 : 2;
    }

    /// <summary>
    /// Usable bytes per heap block; both the overflow check and the fill level are measured against
    /// it.
    /// </summary>
    private const int BlockCapacity = 8176;

    /// <summary>Allocates a heap item and returns its HID.</summary>
    public uint Allocate(ReadOnlySpan<byte> data)
    {
        if (data.Length > MaxItemSize)
        {
            throw new ArgumentException($"Heap item of {data.Length} bytes exceeds {MaxItemSize}.");
        }

        if (data.Length == 0)
        {
            throw new ArgumentException("Zero-length heap items are not allowed; use a null HNID.");
        }

        var current = _blocks[^1];
        int need = data.Length;
        // Opens a new block when the item plus its map entry would overflow, or when the 11-bit
        // item index field (max 0x7FF) is full.
        if (HeaderSizeAligned(current, need) + current.MapSize(1) > BlockCapacity
            || current.Items.Count >= 0x7FF)
        {
            // The block index is stored in the upper 16 bits of the HID, so at most 0xFFFF blocks
            // can be addressed.
            if (_blocks.Count >= 0xFFFF)
            {
                throw new InvalidOperationException("Heap is too large.");
            }

            current = new Block { HeaderSize = HeaderSizeFor(_blocks.Count) };
            _blocks.Add(current);
        }

        current.Items.Add(data.ToArray());
        current.ItemBytes += data.Length;

        int index = _blocks.Count - 1;
        // Item indexes are 1-based; the second item in block 1 gives (1 << 16) | (2 << 5) =
        // 0x10040.
        int itemIndex = current.Items.Count;
        return (uint)((index << 16) | (itemIndex << 5));
    }

    private static int HeaderSizeAligned(Block b, int extra)
    {
        int raw = b.HeaderSize + b.ItemBytes + extra;
        return raw + (raw & 1);
    }

    public void Overwrite(uint hid, ReadOnlySpan<byte> data)
    {
        int block = (int)(hid >> 16);
        // Reverses the 1-based item index that Allocate encodes.
        int item = (int)((hid >> 5) & 0x7FF) - 1;
        var existing = _blocks[block].Items[item];
        // Overwrite only replaces bytes in place, so the item length and every offset already laid
        // out stay valid.
        if (existing.Length != data.Length)
        {
            throw new ArgumentException("Overwrite size mismatch.");
        }

        data.CopyTo(existing);
    }

    /// <summary>
    /// Lays out every block with its items and page map, computes the per-block
    /// fill levels and returns the finished blocks.
    /// </summary>
    public List<byte[]> Build()
    {
        var result = new List<byte[]>(_blocks.Count);
        var fill = new byte[_blocks.Count];
        var raw = new List<byte[]>(_blocks.Count);

        for (int i = 0; i < _blocks.Count; i++)
        {
            var b = _blocks[i];
            int total = b.Used(0);
            var data = new byte[total];
            int pos = b.HeaderSize;

            var offsets = new int[b.Items.Count + 1];
            for (int n = 0; n < b.Items.Count; n++)
            {
                offsets[n] = pos;
                b.Items[n].CopyTo(data, pos);
                pos += b.Items[n].Length;
            }

            // The closing offset marks where the last item ends, so each item's length is the
            // difference between neighbouring offsets.
            offsets[b.Items.Count] = pos;

            int mapStart = pos + (pos & 1);

            // Page map pointer, then the map: item count, free count, item offsets.
            BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)mapStart);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(mapStart), (ushort)b.Items.Count);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(mapStart + 2), 0);
            for (int n = 0; n <= b.Items.Count; n++)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(mapStart + 4 + (n * 2)), (ushort)offsets[n]);
            }

            // Fill level is derived from the block's remaining space; a block using 4600 bytes
            // leaves 3576 free, which gives level 1.
            fill[i] = FillLevel(BlockCapacity - total);
            raw.Add(data);
        }

        var first = raw[0];
        first[2] = HeapOnNode.HnSignature;
        first[3] = _clientSig;
        BinaryPrimitives.WriteUInt32LittleEndian(first.AsSpan(4), UserRoot);
        // Block 0 records levels for blocks 0 to 7 in four bytes, two 4-bit levels per byte.
        WriteFillLevels(first.AsSpan(8, 4), fill, 0, 8);

        // Bitmap header blocks carry the fill levels of the next 128 blocks.
        for (int start = 8; start < raw.Count; start += 0x80)
        {
            WriteFillLevels(raw[start].AsSpan(2, 64), fill, start, 0x80);
        }

        result.AddRange(raw);
        return result;
    }

    private static void WriteFillLevels(Span<byte> dest, byte[] fill, int start, int count)
    {
        for (int i = 0; i < count; i++)
        {
            int idx = start + i;
            // Slots past the last real block are written as level 0.
            byte level = idx < fill.Length ? fill[idx] : (byte)0;
            // Even positions fill the low nibble and odd positions the high nibble, keeping the
            // other half of the byte.
            if ((i & 1) == 0)
            {
                dest[i / 2] = (byte)((dest[i / 2] & 0xF0) | level);
            }
            else
            {
                dest[i / 2] = (byte)((dest[i / 2] & 0x0F) | (level << 4));
            }
        }
    }

    private static byte FillLevel(int free) => free switch
    {
        >= 3584 => 0,
        >= 2560 => 1,
        >= 2048 => 2,
        >= 1792 => 3,
        >= 1536 => 4,
        >= 1280 => 5,
        >= 1024 => 6,
        >= 768 => 7,
        >= 512 => 8,
        >= 256 => 9,
        >= 128 => 10,
        >= 64 => 11,
        >= 32 => 12,
        >= 16 => 13,
        >= 8 => 14,
        _ => 15,
    };
    /// <summary>
    /// Builds a table BTH (leaf + index levels) into the heap and returns the
    /// HID of the header item. Records must be sorted by key.
    /// <para>
    /// When <paramref name="reservedHeaderHid"/> is non-zero, the data items are
    /// allocated first and the 8-byte header is overwritten into the previously
    /// reserved item, so the header keeps a lower HID than the data.
    /// </para>
    /// </summary>
    public uint BuildBth(int keySize, int dataSize, IReadOnlyList<(byte[] Key, byte[] Data)> sortedRecords, uint reservedHeaderHid = 0)
    {
        // With no records, root stays 0 and levels stays 0, so the header describes an empty tree.
        uint root = 0;
        int levels = 0;

        if (sortedRecords.Count > 0)
        {
            int recordSize = keySize + dataSize;
            // Leaf items are cut so that none exceeds MaxItemSize; with 8-byte records each leaf
            // holds 447 records.
            int recordsPerLeafItem = MaxItemSize / recordSize;
            var current = new List<(byte[] Key, uint Hid)>();
            for (int i = 0; i < sortedRecords.Count; i += recordsPerLeafItem)
            {
                int n = Math.Min(recordsPerLeafItem, sortedRecords.Count - i);
                var item = new byte[n * recordSize];
                for (int r = 0; r < n; r++)
                {
                    var (key, data) = sortedRecords[i + r];
                    key.AsSpan(0, keySize).CopyTo(item.AsSpan(r * recordSize));
                    data.AsSpan(0, dataSize).CopyTo(item.AsSpan((r * recordSize) + keySize));
                }

                // Each leaf is keyed in the level above by its first record's key, which relies on
                // the input being sorted.
                current.Add((sortedRecords[i].Key, Allocate(item)));
            }

            int entrySize = keySize + 4;
            int entriesPerItem = MaxItemSize / entrySize;
            // Index levels are added until one item is left, and levels counts them; when a single
            // leaf is enough the depth stays 0.
            while (current.Count > 1)
            {
                levels++;
                var next = new List<(byte[] Key, uint Hid)>();
                for (int i = 0; i < current.Count; i += entriesPerItem)
                {
                    int n = Math.Min(entriesPerItem, current.Count - i);
                    var item = new byte[n * entrySize];
                    for (int e = 0; e < n; e++)
                    {
                        current[i + e].Key.AsSpan(0, keySize).CopyTo(item.AsSpan(e * entrySize));
                        BinaryPrimitives.WriteUInt32LittleEndian(item.AsSpan((e * entrySize) + keySize), current[i + e].Hid);
                    }

                    next.Add((current[i].Key, Allocate(item)));
                }

                current = next;
            }

            root = current[0].Hid;
        }

        var header = new byte[8];
        header[0] = HeapOnNode.ClientBTH;
        header[1] = (byte)keySize;
        header[2] = (byte)dataSize;
        header[3] = (byte)levels;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), root);
        // A reserved header is filled in place and keeps its lower HID; otherwise the header is
        // allocated last, after the data.
        if (reservedHeaderHid != 0)
        {
            Overwrite(reservedHeaderHid, header);
            return reservedHeaderHid;
        }

        return Allocate(header);
    }

    /// <summary>Reserves an item for a BTH header so its HID can be referenced before the data leaves are built.</summary>
    public uint ReserveBthHeader() => Allocate(new byte[8]);
}

/// <summary>Allocates subnode IDs per NID type.</summary>
public sealed class SubnodeIds
{
    private uint _next = 1;

    /// <summary>
    /// IDs come from one counter shared across all types, so two types never receive the same
    /// index.
    /// </summary>
    public uint Next(Ndb.NidType type) => Ndb.Nid.Make(type, _next++);
}
