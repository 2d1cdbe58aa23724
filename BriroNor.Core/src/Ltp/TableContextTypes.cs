namespace BriroNor.Core.Ltp;

// A column descriptor of a table context.
public readonly record struct TcColumn(PropTag Tag, ushort Offset, byte Size, byte CebIndex);

// A row of a table context (TC).
public sealed class TcRow : PropertyBag
{
    /// <summary>
    /// RowId comes from the row data, while RowIndex is the row's position within the table.
    /// </summary>
    public uint RowId { get; init; }
    public int RowIndex { get; init; }
}
