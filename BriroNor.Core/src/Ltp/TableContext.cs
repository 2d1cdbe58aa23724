/*
 * Parses a table context stored in a heap-on-node. The TCINFO record at the heap's user root gives
 * the column descriptors, four group end offsets, and references to a row-id B-tree and to the row
 * data. The constructor reads all of this eagerly: it gathers the row data, either one heap
 * allocation or the blocks of a subnode, and counts fixed-size rows across those blocks. ReadRow
 * finds a row across the blocks, tests each column's existence bit, and copies inline values or
 * resolves heap references into PropValue objects. ReadRows does this for every row and drops rows
 * that fail.
 */
using System.Buffers.Binary;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Ltp;

/// <summary>A Table Context (MS-PST 2.3.4): TCINFO + TCROWID BTH + row matrix.</summary>
public sealed class TableContext {
    private readonly HeapOnNode _heap;
    private readonly List<byte[]> _rowBlocks;   // [RowIX] — already decoded if stored as subnode

    public LtpNode Node { get; }
    public IReadOnlyList<TcColumn> Columns { get; }
    public int RowSize { get; }
    public ushort[] GroupEnds { get; }
    public IReadOnlyList<(uint RowId, int RowIndex)> RowIndex { get; }
    public int RowCount { get; }

    public TableContext(LtpNode node) {
        Node = node;
        _heap = new HeapOnNode(node);
        if (_heap.ClientSig != HeapOnNode.ClientTC) throw new PstFormatException($"Node 0x{node.Nid:X} is not a table context (client signature 0x{_heap.ClientSig:X2}).");

        var info = _heap.Get(_heap.UserRoot);
        // The header is 22 bytes: type, column count, four 2-byte group ends, two 4-byte
        // references read below, and 4 more bytes. Column descriptors start at offset 22.
        if (info.Length < 22 || info[0] != HeapOnNode.ClientTC) throw new PstFormatException($"Node 0x{node.Nid:X} has an invalid TCINFO.");
        int cCols = info[1];
        GroupEnds = new ushort[4];
        for (int i = 0; i < 4; i++) GroupEnds[i] = BinaryPrimitives.ReadUInt16LittleEndian(info.Slice(2 + i * 2));
        // The last group end is the full row width; GroupEnds[2] marks where the existence bitmap
        // starts.
        RowSize = GroupEnds[3];
        uint hidRowIndex = BinaryPrimitives.ReadUInt32LittleEndian(info.Slice(10));
        uint hnidRows = BinaryPrimitives.ReadUInt32LittleEndian(info.Slice(14));

        var cols = new List<TcColumn>(cCols);
        for (int c = 0; c < cCols; c++) {
            // Each 8-byte descriptor holds a tag, a 2-byte offset in the row, a size byte and an
            // existence bit index.
            var d = info.Slice(22 + c * 8, 8);
            cols.Add(new TcColumn(PropTag.FromValue(BinaryPrimitives.ReadUInt32LittleEndian(d)),
                BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(4)), d[6], d[7]));
        }
        Columns = cols;

        // TCROWID BTH: [RowID(4)] -> dwRowIndex.
        var rowIndex = new List<(uint, int)>();
        if (hidRowIndex != 0) {
            var bth = new BTreeOnHeap(_heap, hidRowIndex);
            foreach (var (k, v) in bth.ReadAll()) {
                uint rowId = BinaryPrimitives.ReadUInt32LittleEndian(k);
                // Index values are read as 4 bytes when available and as 2 bytes otherwise.
                int rowIdx = v.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(v) : BinaryPrimitives.ReadUInt16LittleEndian(v);
                rowIndex.Add((rowId, rowIdx));
            }
        }
        RowIndex = rowIndex;

        _rowBlocks = [];
        if (hnidRows != 0) {
            // A reference with its low five bits zero is read as one heap allocation; any other
            // value is opened as a subnode.
            if ((hnidRows & 0x1F) == 0) {
                _rowBlocks.Add(_heap.Get(hnidRows).ToArray());
            } else {
                var sub = node.OpenSubnode(hnidRows);   // RowIX stored in a subnode
                _rowBlocks.AddRange(sub.Blocks);
            }
        }
        int rc = 0;
        // Rows are counted per block, so a partial trailing row is ignored. For example, RowSize
        // 40 with blocks of 100 and 80 bytes gives 2 + 2 = 4 rows. A RowSize of 0 gives no rows.
        if (RowSize > 0) foreach (var b in _rowBlocks) rc += b.Length / RowSize;
        RowCount = rc;
    }

    public static TableContext Open(NdbReader reader, uint nid) => new(LtpNode.Open(reader, nid));

    private ReadOnlySpan<byte> RowBytes(int rowIndex) {
        int r = rowIndex;
        foreach (var b in _rowBlocks) {
            // Row indexes run on across blocks. With two blocks of 2 rows each, row 3 becomes row
            // 1 of the second block.
            int count = b.Length / RowSize;
            if (r < count) return b.AsSpan(r * RowSize, RowSize);
            r -= count;
        }
        throw new PstFormatException($"Row {rowIndex} is out of range in table 0x{Node.Nid:X}.");
    }

    /// <summary>Materializes one row by resolving its columns.</summary>
    public TcRow ReadRow(int rowIndex) {
        var row = RowBytes(rowIndex);
        // The first 4 bytes of every row hold its row id.
        var result = new TcRow { RowId = BinaryPrimitives.ReadUInt32LittleEndian(row), RowIndex = rowIndex };
        var ceb = row.Slice(GroupEnds[2]);
        foreach (var col in Columns) {
            // Bits are numbered from the most significant bit of each byte: index 10 tests byte 1
            // with mask 0x20.
            if ((ceb[col.CebIndex / 8] & (0x80 >> col.CebIndex % 8)) == 0) continue;   // CEB bit = 0 => not present
            if (col.Offset + col.Size > row.Length) continue;
            var slot = row.Slice(col.Offset, col.Size);
            PropType t = col.Tag.Type;
            byte[] data;
            try {
                // Non-multivalued types of fixed size 1 to 8 are copied straight from the slot.
                // Any other slot holds a 4-byte reference that is resolved through the heap.
                if (PropTypeInfo.IsTcInline(t)) {
                    // Fixed-size values of up to 8 bytes are stored inline in the row.
                    int n = PropTypeInfo.FixedSize(t);
                    // The slot is cut to the type's size, so a Boolean keeps 1 byte.
                    data = slot[..Math.Min(n, slot.Length)].ToArray();
                } else {
                    uint hnid = BinaryPrimitives.ReadUInt32LittleEndian(slot);
                    data = _heap.ReadHnid(hnid);
                }
                // A PstFormatException while resolving drops only this column and keeps the rest
                // of the row.
                result.Set(new PropValue(col.Tag.Id, t, data));
            } catch (PstFormatException) {
                // unresolvable property: skip it (safe degradation)
            }
        }
        return result;
    }

    /// <summary>All table rows, ordered per the TCROWID index if it exists.</summary>
    public List<TcRow> ReadRows() {
        var list = new List<TcRow>(RowCount);
        if (RowIndex.Count > 0) {
            // Entries are sorted by matrix position, not by row id, and positions outside
            // 0..RowCount-1 are skipped.
            foreach (var ent in RowIndex.OrderBy(r => r.RowIndex)) {
                if (ent.RowIndex >= 0 && ent.RowIndex < RowCount) {
                    // Failing rows are dropped, so the list can be shorter than RowCount.
                    try { list.Add(ReadRow(ent.RowIndex)); } catch (PstFormatException) { }
                }
            }
        } else {
            // With no index, every matrix row is read in storage order.
            for (int i = 0; i < RowCount; i++) { try { list.Add(ReadRow(i)); } catch (PstFormatException) { } }
        }
        return list;
    }
}
