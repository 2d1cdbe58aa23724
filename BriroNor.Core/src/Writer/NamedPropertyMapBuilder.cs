/*
 * Assigns ids to named properties and serializes the resulting map. Each GetId looks up a
 * dictionary keyed by property set and either lid or name; on a miss, Add records an entry whose
 * flags pack the GUID index and a string bit, and returns 0x8000 plus the entry's position. Names
 * are appended to a string stream as 4-byte-aligned, length-prefixed UTF-16 bytes, and the entry
 * keeps their offset and CRC. Build converts the entries into a property bag holding the bucket
 * count, GUID list, entry stream, string stream and one property per non-empty hash bucket.
 */
using System.Buffers.Binary;
using System.Text;
using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Writer;

/// <summary>
/// Builds the named property map (NID_NAME_TO_ID_MAP): the bucketed
/// GUID / string streams plus the PropertyName→PropertyID index stream.
/// Ids are handed out from 0x8000 upward in registration order.
/// </summary>
public sealed class NamedPropertyMapBuilder
{
    /// <summary>
    /// Bucket properties are numbered 0x1000 through 0x10FA.
    /// </summary>
    public const int BucketCount = 251;
    private const ushort FirstNamedId = 0x8000;

    private readonly List<Guid> _guids = new();
    private readonly List<(uint Value, ushort Flags, uint HashValue)> _entries = new();
    private readonly Dictionary<(Guid, uint), ushort> _numeric = new();
    private readonly Dictionary<(Guid, string), ushort> _strings = new();
    private readonly MemoryStream _stringStream = new();

    public int Count => _entries.Count;

    /// <summary>Resolves (or registers) a numeric-LID named property.</summary>
    public ushort GetId(Guid propertySet, uint lid)
    {
        if (_numeric.TryGetValue((propertySet, lid), out var id))
            return id;
        // A numeric lid serves as its own hash value.
        id = Add(lid, GuidIndex(propertySet), isString: false, hashValue: lid);
        _numeric[(propertySet, lid)] = id;
        return id;
    }

    /// <summary>Resolves (or registers) a string-named property.</summary>
    public ushort GetId(Guid propertySet, string name)
    {
        if (_strings.TryGetValue((propertySet, name), out var id))
            return id;
        var bytes = Encoding.Unicode.GetBytes(name);
        while (_stringStream.Length % 4 != 0) _stringStream.WriteByte(0);
        uint offset = (uint)_stringStream.Length;
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(len, bytes.Length);
        _stringStream.Write(len);
        _stringStream.Write(bytes);
        // The CRC covers only the UTF-16 name bytes, without the length prefix.
        uint hash = PstCrc.Compute(bytes, 0);
        id = Add(offset, GuidIndex(propertySet), isString: true, hashValue: hash);
        _strings[(propertySet, name)] = id;
        return id;
    }

    private ushort Add(uint value, int wGuid, bool isString, uint hashValue)
    {
        // Caps entries at 0x7FFF, so the highest id is 0xFFFE and still fits a ushort.
        if (_entries.Count >= 0x7FFF)
            throw new InvalidOperationException("Too many named properties.");
        // Bit 0 is the string flag and the GUID index sits above it; a string in index 3 gives
        // flags 7.
        ushort flags = (ushort)((wGuid << 1) | (isString ? 1 : 0));
        _entries.Add((value, flags, hashValue));
        return (ushort)(FirstNamedId + _entries.Count - 1);
    }

    private int GuidIndex(Guid set)
    {
        // Indices 1 and 2 never enter _guids; other sets get 3 onward in first-use order.
        if (set == NamedPropertyMap.PS_MAPI) return 1;
        if (set == NamedPropertyMap.PS_PUBLIC_STRINGS) return 2;
        int i = _guids.IndexOf(set);
        if (i < 0)
        {
            _guids.Add(set);
            i = _guids.Count - 1;
        }
        return i + 3;
    }

    /// <summary>Builds the property bag for the named property map node.</summary>
    public PropertyBag Build()
    {
        var bag = new PropertyBag();
        bag.Set(PropValue.FromInt32(0x0001, BucketCount));
        bag.Set(PropValue.FromBinary(
            0x0002, _guids.SelectMany(g => g.ToByteArray()).ToArray()));

        // PropertyName entries (8 bytes), then hash bucket chains.
        var entryStream = new byte[_entries.Count * 8];
        var buckets = new List<byte>[BucketCount];
        for (int i = 0; i < _entries.Count; i++)
        {
            var (value, flags, hashValue) = _entries[i];
            var rec = entryStream.AsSpan(i * 8, 8);
            BinaryPrimitives.WriteUInt32LittleEndian(rec, value);
            BinaryPrimitives.WriteUInt16LittleEndian(rec.Slice(4), flags);
            BinaryPrimitives.WriteUInt16LittleEndian(rec.Slice(6), (ushort)i);
            // Bucket hash: HashValue XOR flags, mod bucket count.
            var e = rec.ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(e, hashValue);
            // With hash 0x100 and flags 7, 0x107 is 263, and 263 mod 251 gives bucket 12, stored
            // as property 0x100C.
            uint bucket = (hashValue ^ flags) % BucketCount;
            (buckets[bucket] ??= new List<byte>()).AddRange(e);
        }

        bag.Set(PropValue.FromBinary(
            0x0003, entryStream));
        bag.Set(PropValue.FromBinary(
            0x0004, _stringStream.ToArray()));
        for (int b = 0; b < BucketCount; b++)
        {
            // Buckets that received no entries produce no property.
            if (buckets[b] == null) continue;
            bag.Set(PropValue.FromBinary(
                (ushort)(0x1000 + b),
                buckets[b].ToArray()));
        }
        return bag;
    }
}
