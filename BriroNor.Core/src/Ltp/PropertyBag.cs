using System.Buffers.Binary;

namespace BriroNor.Core.Ltp;

// A property set where every property occurs exactly once, so the ID
// alone is the key (a context, a table row, ...). Typed Get* accessors read a
// missing or type-mismatched property as null.
public class PropertyBag
{
    protected readonly Dictionary<ushort, PropValue> Map = [];
    public IEnumerable<PropValue> Values => Map.Values;
    public int Count => Map.Count;

    /// <summary>
    /// When the ID is missing, value is default, and the null-forgiving operator hides that.
    /// </summary>
    public bool TryGet(ushort id, out PropValue value) => Map.TryGetValue(id, out value!);

    public PropValue? Get(ushort id) => Map.TryGetValue(id, out var v) ? v : null;

    public void Set(PropValue v) => Map[v.Id] = v;

    public bool Remove(ushort id) => Map.Remove(id);

    public bool Contains(ushort id) => Map.ContainsKey(id);

    public string? GetString(ushort id)
        => Map.TryGetValue(id, out var v) && v.Type is PropType.String or PropType.String8
            ? v.AsString() : null;

    public int? GetInt32(ushort id)
        => Map.TryGetValue(id, out var v) && v.Type is PropType.Int16 or PropType.Int32 or PropType.Boolean
            ? v.AsInt32() : null;

    public long? GetInt64(ushort id)
        => Map.TryGetValue(id, out var v) && v.Type is PropType.Int64 or PropType.Currency
            ? v.AsInt64() : null;

    public bool? GetBool(ushort id)
        => Map.TryGetValue(id, out var v) && v.Type == PropType.Boolean
            ? v.AsBool() : null;

    public DateTime? GetTime(ushort id)
        => Map.TryGetValue(id, out var v) && v.Type == PropType.SysTime
            ? v.AsTime() : null;

    public byte[]? GetBinary(ushort id)
        => Map.TryGetValue(id, out var v) && v.Type == PropType.Binary
            ? v.Data : null;
}
