using System.Buffers.Binary;
using System.Linq;
using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Writer;

/// <summary>
/// Builds an LTP Table Context node (TCINFO + RowIndex BTH + row data).
/// Rows compare by Row ID (the indexed key); cell values are fixed-size
/// columns in the row data, with variable-size values spilled to the heap.
/// </summary>
public sealed class TcBuilder
{
    private readonly List<(PropTag Tag, int Slot, int Size, int ColIndex)> _cols = new();
    private readonly List<(uint RowId, PropertyBag Props)> _rows = new();
    private readonly int _end4, _end2, _end1, _rowSize;

    /// <summary>
    /// Drops duplicate columns and the row id / row version columns, caps
    /// the set at 253 and precomputes the slot layout: row id, row version,
    /// 8-byte columns, 4-byte columns, 2-byte columns, then 1-byte columns
    /// trailed by the bitmap.
    /// </summary>
    public TcBuilder(IEnumerable<PropTag> columns)
    {
        var defs = new List<PropTag>();
        var seen = new HashSet<ushort>();
        foreach (var c in columns)
        {
            if (c.Id is PropIds.LtpRowId or PropIds.LtpRowVer)
                continue; // added automatically
            if (seen.Add(c.Id)) defs.Add(c);
        }
        // With the two automatic columns added this gives at most 255, which still fits the single
        // count byte written into TCINFO.
        if (defs.Count > 253)
            defs = defs.Take(253).ToList();

        // Row id and row version fill offsets 0 to 7, so 8-byte cells start at 8 and each lands on
        // a multiple of 8. Within a width group, cells are ordered by tag value.
        var g8 = defs.Where(t => CellSize(t.Type) == 8).OrderBy(t => t.Value).ToList();
        var g4 = defs.Where(t => CellSize(t.Type) == 4).OrderBy(t => t.Value).ToList();
        var g2 = defs.Where(t => CellSize(t.Type) == 2).OrderBy(t => t.Value).ToList();
        var g1 = defs.Where(t => CellSize(t.Type) == 1).OrderBy(t => t.Value).ToList();

        int slot = 0, colIndex = 0;
        _cols.Add((new PropTag(PropIds.LtpRowId, PropType.Int32), slot, 4, colIndex++)); slot += 4;
        _cols.Add((new PropTag(PropIds.LtpRowVer, PropType.Int32), slot, 4, colIndex++)); slot += 4;
        foreach (var t in g8) { _cols.Add((t, slot, 8, colIndex++)); slot += 8; }
        foreach (var t in g4) { _cols.Add((t, slot, 4, colIndex++)); slot += 4; }
        _end4 = slot;
        foreach (var t in g2) { _cols.Add((t, slot, 2, colIndex++)); slot += 2; }
        _end2 = slot;
        foreach (var t in g1) { _cols.Add((t, slot, 1, colIndex++)); slot += 1; }
        _end1 = slot;
        // One bitmap bit per column, the two automatic ones included, so 10 columns add (10 + 7) /
        // 8 = 2 bytes after the last 1-byte cell.
        _rowSize = _end1 + (_cols.Count + 7) / 8; // bitmap follows
    }

    public IReadOnlyList<PropTag> Columns => _cols.Select(c => c.Tag).ToList();
    public int RowSize => _rowSize;
    public int RowCount => _rows.Count;

    public void AddRow(uint rowId, PropertyBag props) => _rows.Add((rowId, props));

    /// <summary>Builds the node: heap (TCINFO + row matrix) plus subnodes.</summary>
    public NodeData Build(SubnodeIds ids, NodeData? node = null)
    {
        node ??= new NodeData();
        var heap = new HeapBuilder(HeapOnNode.ClientTC);
        // 22 bytes of fixed header, then one 8-byte descriptor per column.
        int infoSize = 22 + 8 * _cols.Count;

        // TCINFO placeholder, filled in once the row matrix location is known.
        uint infoHid = heap.Allocate(new byte[infoSize]);
        heap.UserRoot = infoHid;
        uint rowIdxHid = heap.ReserveBthHeader();

        // Row bytes.
        var rows = new List<byte[]>(_rows.Count);
        for (int ri = 0; ri < _rows.Count; ri++)
        {
            var (rowId, props) = _rows[ri];
            var row = new byte[_rowSize];
            var bitmap = row.AsSpan(_end1);
            BinaryPrimitives.WriteUInt32LittleEndian(row, rowId);
            BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(4), 1); // row version
            // Bits 0 and 1 are the row id and row version columns, which every row carries.
            SetBit(bitmap, 0);
            SetBit(bitmap, 1);

            for (int ci = 2; ci < _cols.Count; ci++)
            {
                var (tag, cellSlot, cellSize, instance) = _cols[ci];
                // A missing property, or one whose stored type differs from the column type,
                // leaves the cell zero and its bit clear.
                if (!props.TryGet(tag.Id, out var val) || val.Type != tag.Type)
                    continue;
                if (PropTypeInfo.IsTcInline(tag.Type))
                {
                    // At most cellSize bytes are copied; shorter data leaves the rest of the cell
                    // zero.
                    val.Data.AsSpan(0, Math.Min(cellSize, val.Data.Length))
                        .CopyTo(row.AsSpan(cellSlot));
                }
                else
                {
                    // The cell holds only the id returned for the value, which may be a heap id or
                    // a subnode id.
                    uint vid = PcBuilder.StoreValue(heap, node, ids, val.Data);
                    BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(cellSlot), vid);
                }
                // The bitmap position is the column's index, not its byte slot.
                SetBit(bitmap, instance);
            }
            rows.Add(row);
        }

        // RowIndex BTH: keys sorted by RowID (then by row number for stability).
        var rowEntries = rows
            .Select((row, i) => (key: _rows[i].RowId, idx: i))
            .OrderBy(x => x.key)
            .Select(x =>
            {
                var key = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(key, x.key);
                var val = new byte[4];
                // The value is the row's position in the matrix, which keeps insertion order even
                // though keys are sorted.
                BinaryPrimitives.WriteInt32LittleEndian(val, x.idx);
                return (key, val);
            })
            .ToList();
        heap.BuildBth(4, 4, rowEntries, rowIdxHid);

        // Row matrix: inline in the heap up to 3580 bytes, otherwise in a
        // subnode made of 8176-byte blocks.
        uint matrixHnid = 0;
        if (_rows.Count > 0)
        {
            long total = (long)_rows.Count * _rowSize;
            if (total <= HeapBuilder.MaxItemSize)
            {
                var flat = new byte[total];
                for (int i = 0; i < rows.Count; i++) rows[i].CopyTo(flat, i * _rowSize);
                matrixHnid = heap.Allocate(flat);
            }
            else
            {
                // Rows never straddle blocks: with a 40-byte row, 204 rows use 8160 bytes and the
                // remaining 16 stay zero.
                int pack = NodeData.MaxBlockData / _rowSize;
                var matrix = new NodeData();
                for (int i = 0; i < rows.Count; i += pack)
                {
                    int n = Math.Min(pack, rows.Count - i);
                    // Every block except the last is padded to the full 8176 bytes; the last is
                    // cut to its rows.
                    byte[] block = new byte[(i + n >= rows.Count) ? n * _rowSize : NodeData.MaxBlockData];
                    for (int k = 0; k < n; k++) rows[i + k].CopyTo(block, k * _rowSize);
                    matrix.Blocks.Add(block);
                }
                matrixHnid = ids.Next(NidType.Ltp);
                node.AddSubnode(matrixHnid, matrix);
            }
        }

        // Now place the TCINFO bytes.
        var info = new byte[infoSize];
        info[0] = HeapOnNode.ClientTC;
        info[1] = (byte)_cols.Count;
        BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(2), (ushort)_end4);
        BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(4), (ushort)_end2);
        BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(6), (ushort)_end1);
        BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(8), (ushort)_rowSize);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(10), rowIdxHid);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(14), matrixHnid);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(18), 0); // deprecated
        int ci2 = 0;
        // Descriptors are listed by tag value, while slots follow width grouping; ColIndex ties
        // each one to its bitmap bit.
        foreach (var c in _cols.OrderBy(c => c.Tag.Value))
        {
            var tag = info.AsSpan(22 + ci2 * 8, 8);
            BinaryPrimitives.WriteUInt32LittleEndian(tag, c.Tag.Value);
            BinaryPrimitives.WriteUInt16LittleEndian(tag.Slice(4), (ushort)c.Slot);
            tag[6] = (byte)c.Size;
            tag[7] = (byte)c.ColIndex;
            ci2++;
        }
        heap.Overwrite(infoHid, info);
        node.Blocks.AddRange(heap.Build());
        return node;
    }

    private static void SetBit(Span<byte> ceb, int bit)
    {
        ref byte b = ref ceb[bit / 8];
        // Bits run from the high end of each byte: bit 0 is 0x80 of byte 0, and bit 9 is 0x40 of
        // byte 1.
        b = (byte)(b | (1 << (7 - (bit % 8))));
    }

    /// <summary>Row-matrix cell width: inline width, or 4 for variable/heap-stored values.</summary>
    internal static int CellSize(PropType t) => PropTypeInfo.IsTcInline(t) ? PropTypeInfo.FixedSize(t) : 4;
}
