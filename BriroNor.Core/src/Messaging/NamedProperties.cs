using System.Buffers.Binary;
using System.Text;
using BriroNor.Core.Ltp;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Messaging;

/// <summary>
/// Named properties (custom category/contact fields, Outlook reminders, distribution
/// list names, …). Three streams under nid 0x61: the GUID table, the (guid,lid)→index
/// entries, and the string names. Real named id = 0x8000 + index.
/// </summary>
public readonly record struct NamedProperty(Guid PropertySet, uint? Lid, string? Name)
{
    public override string ToString()
        => Name is null ? $"{PropertySet}:0x{Lid:X}" : $"{PropertySet}:{Name}";
}

public sealed class NamedPropertyMap
{
    private readonly Dictionary<ushort, NamedProperty> _byId = new();

    public static readonly Guid PS_MAPI = new("00020328-0000-0000-C000-000000000046");
    public static readonly Guid PS_PUBLIC_STRINGS = new("00020329-0000-0000-C000-000000000046");

    public PropertyContext? Raw { get; private set; }

    public IReadOnlyDictionary<ushort, NamedProperty> ById => _byId;

    public static NamedPropertyMap Load(NdbReader ndb)
    {
        var map = new NamedPropertyMap();
        try
        {
            var pc = PropertyContext.Open(ndb, 0x61);
            map.Raw = pc;
            var guids = pc.GetBinary(0x0002) ?? Array.Empty<byte>();
            var entries = pc.GetBinary(0x0003) ?? Array.Empty<byte>();
            var names = pc.GetBinary(0x0004) ?? Array.Empty<byte>();

            // entry: dwPropertyID, then a word whose low bit marks a string name and whose
            // remaining 15 bits pick the guid (1, 2 well-known, 3+ guids[i-3]), then the property index
            for (int off = 0; off + 8 <= entries.Length; off += 8)
            {
                uint propId = BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(off));
                ushort nameInfo = BinaryPrimitives.ReadUInt16LittleEndian(entries.AsSpan(off + 4));
                ushort guidIdx = BinaryPrimitives.ReadUInt16LittleEndian(entries.AsSpan(off + 6));
                bool isString = (nameInfo & 1) != 0;
                // Bit 0 of the word flags a string name and the remaining bits select the GUID.
                // For example, 0x0007 means a string name with GUID index 3, the first entry of
                // the guid stream.
                int set = nameInfo >> 1;
                Guid guid = set switch
                {
                    1 => PS_MAPI,
                    2 => PS_PUBLIC_STRINGS,
                    _ when set >= 3 && (set - 3) * 16 + 16 <= guids.Length => new Guid(guids.AsSpan((set - 3) * 16, 16)),
                    _ => Guid.Empty
                };

                // guidIdx here is the property index, so an index of 5 gives ID 0x8005. A later
                // entry with the same index overwrites the earlier one.
                ushort realId = (ushort)(0x8000 + guidIdx);
                if (isString)
                {
                    string? name = null;
                    // For string names, propId is a byte offset into the names stream: a 4-byte
                    // length followed by UTF-16 text. The arithmetic is done as ulong so a huge
                    // offset cannot overflow the bounds check.
                    if ((ulong)propId + 4 <= (uint)names.Length)
                    {
                        int len = BinaryPrimitives.ReadInt32LittleEndian(names.AsSpan((int)propId));
                        if (len >= 0 && (ulong)propId + 4 + (uint)len <= (uint)names.Length)
                            name = Encoding.Unicode.GetString(names.AsSpan((int)propId + 4, len));
                    }
                    // An unreadable name falls back to the decimal offset, so Name is never null
                    // for string entries.
                    map._byId[realId] = new NamedProperty(guid, null, name ?? propId.ToString("D"));
                }
                else
                {
                    map._byId[realId] = new NamedProperty(guid, propId, null);
                }
            }
        }
        catch (PstFormatException) { /* no named properties in this store */ }
        return map;
    }
}
