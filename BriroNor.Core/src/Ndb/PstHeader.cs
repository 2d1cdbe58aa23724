/*
 * Parses the opening bytes of a PST or OST into a PstHeader. It checks the magic, reads the file
 * kind and the version, picks a FormatInfo from the version, and reads the two B-tree root
 * references and the encoding byte from the ANSI or Unicode offsets. Bad identifying fields throw
 * PstFormatException, while a CRC mismatch only clears FullCrcOk.
 */
using System.Buffers.Binary;

namespace BriroNor.Core.Ndb;

/// <summary>The file header (MS-PST 2.2.2.6), in its ANSI and Unicode layouts.</summary>
public sealed class PstHeader
{
    const uint Magic = 0x4E444221; // "!BDN"

    public PstFormat Format { get; private init; }
    /// <summary>
    /// Defaults to the Unicode sizes; Parse always sets it.
    /// </summary>
    public FormatInfo Info { get; private init; } = FormatInfo.Unicode;
    public PstFileKind Kind { get; private init; }
    public CryptMethod Crypt { get; private init; }
    public BRef NbtRoot { get; private init; }
    public BRef BbtRoot { get; private init; }
    /// <summary>True when every CRC the header carries matches: the partial one, and for
    /// Unicode files the full one.</summary>
    public bool FullCrcOk { get; private init; }

    public static PstHeader Parse(byte[] headerBytes)
    {
        var h = headerBytes.AsSpan();
        // Both layouts need at least 512 bytes; the Unicode layout needs 528, which is checked
        // below.
        if (h.Length < 512 || BinaryPrimitives.ReadUInt32LittleEndian(h) != Magic)
            throw new PstFormatException("This is not an Outlook data file (PST or OST).");
        var kind = BinaryPrimitives.ReadUInt16LittleEndian(h[8..]) switch
        {
            0x4D53 => PstFileKind.Pst,
            0x4F53 => PstFileKind.Ost,
            0x4241 => PstFileKind.Pab,
            var m => throw new PstFormatException($"Unknown file type 0x{m:X4} in the header."),
        };
        // Version 36 is tested before the ">= 23" arm, so it maps to the 4K format. Other versions
        // of 23 or more are Unicode, 14 and 15 are ANSI, and the rest throw.
        var format = BinaryPrimitives.ReadUInt16LittleEndian(h[10..]) switch
        {
            14 or 15 => PstFormat.Ansi,
            36 => PstFormat.Unicode4K,
            >= 23 => PstFormat.Unicode,
            var v => throw new PstFormatException($"Unsupported file version {v}."),
        };
        // The partial CRC covers the 471 bytes from offset 8 and is stored at offset 4.
        bool partialOk = PstCrc.Compute(h.Slice(8, 471)) == BinaryPrimitives.ReadUInt32LittleEndian(h[4..]);
        // The ANSI header has no second CRC, so FullCrcOk is only the partial check; its B-tree
        // references are pairs of 32-bit values.
        if (format == PstFormat.Ansi)
            return new PstHeader
            {
                Format = format, Info = FormatInfo.Ansi, Kind = kind, FullCrcOk = partialOk,
                NbtRoot = new BRef(BinaryPrimitives.ReadUInt32LittleEndian(h[184..]), BinaryPrimitives.ReadUInt32LittleEndian(h[188..])),
                BbtRoot = new BRef(BinaryPrimitives.ReadUInt32LittleEndian(h[192..]), BinaryPrimitives.ReadUInt32LittleEndian(h[196..])),
                Crypt = (CryptMethod)h[461],
            };
        if (h.Length < 528)
            throw new PstFormatException("The file header is truncated.");
        // A Unicode header adds a CRC over the 516 bytes from offset 8, stored at offset 524, and
        // both CRCs must match. Its references are pairs of 64-bit values.
        return new PstHeader
        {
            Format = format, Info = FormatInfo.For(format), Kind = kind,
            FullCrcOk = partialOk && PstCrc.Compute(h.Slice(8, 516)) == BinaryPrimitives.ReadUInt32LittleEndian(h[524..]),
            NbtRoot = new BRef(BinaryPrimitives.ReadUInt64LittleEndian(h[216..]), BinaryPrimitives.ReadUInt64LittleEndian(h[224..])),
            BbtRoot = new BRef(BinaryPrimitives.ReadUInt64LittleEndian(h[232..]), BinaryPrimitives.ReadUInt64LittleEndian(h[240..])),
            Crypt = (CryptMethod)h[513],
        };
    }
}
