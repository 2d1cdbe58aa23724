namespace BriroNor.Core.Ndb;

/// <summary>The CRC and the page and block signature of MS-PST 5.3 and 5.5.</summary>
public static class PstCrc
{
    static readonly uint[] Table = BuildTable();

    static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }

    /// <summary>CRC-32 with no initial or final inversion, starting from <paramref name="seed"/>.</summary>
    public static uint Compute(ReadOnlySpan<byte> data, uint seed = 0)
    {
        uint crc = seed;
        foreach (var b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>wSig of a page or block trailer, from its file offset and BID.</summary>
    public static ushort Signature(ulong ib, ulong bid)
    {
        ib ^= bid;
        return (ushort)((uint)(ib >> 16) ^ (ushort)ib);
    }
}
