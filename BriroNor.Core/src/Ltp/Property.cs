using System.Buffers.Binary;
using System.Text;

namespace BriroNor.Core.Ltp;

/// <summary>Property type helpers (MS-OXCDATA 2.11.1).</summary>
public static class PropTypeInfo {
    public const ushort MultiFlag = 0x1000;

    public static bool IsMulti(PropType t) => ((ushort)t & MultiFlag) != 0;
    /// <summary>
    /// Clears only the multi-value bit, so the base type of 0x101F is 0x001F.
    /// </summary>
    public static PropType BaseType(PropType t) => (PropType)((ushort)t & ~MultiFlag);

    /// <summary>Fixed size (bytes) of the base/single type, 0x0000 for variable types.</summary>
    public static int FixedSize(PropType t) => t switch {
        PropType.Int16 => 2,
        PropType.Int32 or PropType.Float or PropType.Error => 4,
        PropType.Boolean => 1,
        PropType.Double or PropType.Currency or PropType.AppTime or PropType.Int64 or PropType.SysTime => 8,
        PropType.Guid => 16,
        _ => 0,   // variable
    };

    /// <summary>Types whose value is stored inline in a PC slot (fixed size of at most 4 bytes).</summary>
    public static bool IsPcInline(PropType t) => t is PropType.Int16 or PropType.Int32 or PropType.Float
        or PropType.Error or PropType.Boolean;
    /// <summary>
    /// Inline in a table row means single-valued and at most 8 bytes, so Guid (16) and all variable
    /// types go through an HNID.
    /// </summary>
    public static bool IsTcInline(PropType t) => !IsMulti(t) && FixedSize(t) is > 0 and <= 8;
}

/// <summary>32-bit tag = (Id &lt;&lt; 16) | Type (MS-PST 2.5.3.2).</summary>
public readonly record struct PropTag(ushort Id, PropType Type) {
    public uint Value => ((uint)Id << 16) | (ushort)Type;
    public static PropTag FromValue(uint v) => new((ushort)(v >> 16), (PropType)(ushort)(v & 0xFFFF));
    public override string ToString() => $"0x{Value:X8}";
}

/// <summary>
/// Decoded property. Data = the ALREADY RESOLVED value (the bytes of the HN allocation, or the inline bytes),
/// NOT the raw slot: the PC/TC layers do the indirection.
/// </summary>
public sealed class PropValue {
    public ushort Id { get; }
    public PropType Type { get; }
    /// <summary>Raw value bytes (fixed in little-endian: Int32=4 bytes LE, Int64=8, PT_TIME=FILETIME ns 100, PT_DOUBLE=8, PT_BOOLEAN=1).</summary>
    public byte[] Data { get; }

    public PropTag Tag => new(Id, Type);
    public PropValue(ushort id, PropType type, byte[] data) { Id = id; Type = type; Data = data; }

    // Factories building a value of each PT_ type for writing.
    public static PropValue FromString(ushort id, string s) => new(id, PropType.String, Encoding.Unicode.GetBytes(s));
    public static PropValue FromInt32(ushort id, int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); return new(id, PropType.Int32, b); }
    public static PropValue FromInt64(ushort id, long v) { var b = new byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); return new(id, PropType.Int64, b); }
    public static PropValue FromBool(ushort id, bool v) => new(id, PropType.Boolean, new[] { (byte)(v ? 1 : 0) });
    public static PropValue FromBinary(ushort id, byte[] v) => new(id, PropType.Binary, v);
    public static PropValue FromTime(ushort id, DateTime v) {
        var b = new byte[8];
        // Unspecified times are taken as already UTC rather than local, so no offset is applied;
        // local times are converted.
        long ft = v.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(v, DateTimeKind.Utc).ToFileTimeUtc() : v.ToFileTimeUtc();
        BinaryPrimitives.WriteInt64LittleEndian(b, ft); return new(id, PropType.SysTime, b);
    }
    public static PropValue FromDouble(ushort id, double v) { var b = new byte[8]; BinaryPrimitives.WriteDoubleLittleEndian(b, v); return new(id, PropType.Double, b); }

    // Multivalued (MS-OXCDATA 2.11.1.5): type MULTIPLE_FLAG|base. Fixed-size bases => concatenated array;
    // variable-size => count u32, then the u32 offsets, then the concatenated data.
    public static PropValue FromMultiInt32(ushort id, IReadOnlyList<int> values) {
        var b = new byte[values.Count * 4];
        for (int i = 0; i < values.Count; i++) BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(i * 4), values[i]);
        return new(id, PropType.MultiInt32, b);
    }
    public static PropValue FromMultiString(ushort id, IReadOnlyList<string> values)
        => new(id, PropType.MultiString, PackVariable(values.Select(Encoding.Unicode.GetBytes).ToList()));
    public static PropValue FromMultiBinary(ushort id, IReadOnlyList<byte[]> values)
        => new(id, PropType.MultiBinary, PackVariable(values));

    private static byte[] PackVariable(IReadOnlyList<byte[]> items) {
        // Header is a 4-byte count plus one 4-byte offset per item, and offsets are absolute from
        // the start of the buffer; e.g. items of 2 and 3 bytes give header 12, offsets 12 and 14,
        // total 17.
        int headerSize = 4 + 4 * items.Count, total = headerSize + items.Sum(i => i.Length);
        var b = new byte[total];
        BinaryPrimitives.WriteInt32LittleEndian(b, items.Count);
        int off = headerSize;
        for (int i = 0; i < items.Count; i++) {
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4 + i * 4), off);
            items[i].CopyTo(b, off);
            off += items[i].Length;
        }
        return b;
    }

    // Accessors
    public int AsInt32() => Type switch {
        PropType.Int16 => BinaryPrimitives.ReadInt16LittleEndian(Data),
        PropType.Boolean => Data.Length > 0 ? Data[0] : 0,
        _ => Data.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(Data) : 0,
    };
    /// <summary>
    /// With fewer than 8 bytes the value is read as a 32-bit or smaller integer and widened.
    /// </summary>
    public long AsInt64() => Data.Length >= 8 ? BinaryPrimitives.ReadInt64LittleEndian(Data) : AsInt32();
    public bool AsBool() => Data.Length > 0 && Data[0] != 0;
    public DateTime? AsTime() {
        if (Data.Length < 8) return null;
        long ft = BinaryPrimitives.ReadInt64LittleEndian(Data);
        // Degrade to null if ft <= 0 (epoch 1601) or not representable: an invalid FILETIME
        // would otherwise make DateTime.FromFileTimeUtc throw.
        if (ft <= 0 || ft > DateTime.MaxValue.ToFileTimeUtc()) return null;
        return DateTime.FromFileTimeUtc(ft);
    }
    private static readonly Encoding Latin1Fallback = Encoding.Latin1;   // 1:1 reversible cp1252-ish
    public string AsString(Encoding? ansi = null) => Type switch {
        PropType.String8 => (ansi ?? Latin1Fallback).GetString(TrimAnsiNull(Data)),
        PropType.String => Encoding.Unicode.GetString(TrimUnicodeNull(Data)),
        _ => string.Empty,
    };

    /// <summary>
    /// Fewer than 16 bytes yields Guid.Empty instead of throwing.
    /// </summary>
    public Guid AsGuid() => Data.Length < 16 ? Guid.Empty : new Guid(Data.AsSpan(0, 16));

    /// <summary>Splits a multivalued value (packed, VALUE_ARRAY_STRUCT or variable) into individual items.</summary>
    public List<byte[]> AsMultiValueItems() {
        var items = new List<byte[]>();
        var baseType = PropTypeInfo.BaseType(Type);
        int fixedSize = PropTypeInfo.FixedSize(baseType);
        if (fixedSize > 0) {
            for (int off = 0; off + fixedSize <= Data.Length; off += fixedSize) items.Add(Data.AsSpan(off, fixedSize).ToArray());
        } else if (Data.Length >= 4) {
            int count = BinaryPrimitives.ReadInt32LittleEndian(Data);
            // A negative count or an offset table longer than the data yields no items at all.
            if (count < 0 || count > (Data.Length - 4) / 4) return items;
            for (int i = 0; i < count; i++) {
                int off = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(4 + i * 4));
                // Each item ends where the next begins; the last one runs to the end of the data.
                int end = i + 1 < count ? BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(8 + i * 4)) : Data.Length;
                // Stops at the first bad offset, keeping the items already read.
                if (off < 0 || end < off || end > Data.Length) break;
                items.Add(Data.AsSpan(off, end - off).ToArray());
            }
        }
        return items;
    }

    private static ReadOnlySpan<byte> TrimUnicodeNull(byte[] d) {
        // An odd trailing byte is dropped so UTF-16 decoding sees whole code units; all trailing
        // NUL pairs are then removed.
        int len = d.Length & ~1;   // must be even; the last 2-byte pair may be the NUL terminator
        while (len >= 2 && d[len - 1] == 0 && d[len - 2] == 0) len -= 2;
        return d.AsSpan(0, len);
    }
    private static ReadOnlySpan<byte> TrimAnsiNull(byte[] d) {
        int len = d.Length;
        while (len >= 1 && d[len - 1] == 0) len--;
        return d.AsSpan(0, len);
    }

    public override string ToString() => $"{Tag} ({Type}) {Data.Length} bytes";
}
