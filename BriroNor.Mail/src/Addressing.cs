using System.Buffers.Binary;
using System.Text;

namespace BriroNor.Mail;

/// <summary>Binary address structures for recipients that live in no address book:
/// one-off entry ids, search keys and flat entry lists.</summary>
internal static class Addressing
{
    /// <summary>
    /// One-off entry id: four zero flag bytes, the fixed provider id, version, entry flags, then
    /// display name, address type and address, each as UTF-16 with a two-byte terminator.
    /// </summary>
    public static byte[] OneOffEntryId(string displayName, string addressType, string email)
    {
        var ms = new MemoryStream();
        ms.Write(stackalloc byte[4]);               // flags
        ms.Write(OneOffProvider);
        ms.Write(stackalloc byte[] { 0x00, 0x00 }); // version
        ms.Write(stackalloc byte[] { 0x01, 0x90 }); // entry flags
        WriteUnicodeZ(ms, displayName);
        WriteUnicodeZ(ms, addressType);
        WriteUnicodeZ(ms, email);
        return ms.ToArray();
    }

    /// <summary>
    /// Address type, colon, upper-cased address and a trailing NUL, as ASCII. Non-ASCII characters
    /// in the address come out as '?', so two such addresses can share a key.
    /// </summary>
    public static byte[] SearchKey(string addressType, string email) =>
        Encoding.ASCII.GetBytes(addressType + ":" + email.ToUpperInvariant() + "\0");

    /// <summary>Entry count, total size, then each entry id with its length, padded to
    /// a multiple of four bytes.</summary>
    public static byte[] FlatEntryList(IReadOnlyList<MailPerson> people)
    {
        var entries = people.Select(p => OneOffEntryId(p.DisplayName, p.AddressType, p.Address)).ToList();
        var ms = new MemoryStream();
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(word, entries.Count);
        ms.Write(word);
        // The total size is unknown until every entry is written, so four zero bytes hold its
        // place and are patched afterwards.
        long sizeAt = ms.Position;
        ms.Write(stackalloc byte[4]);
        foreach (var entry in entries)
        {
            BinaryPrimitives.WriteInt32LittleEndian(word, entry.Length);
            ms.Write(word);
            ms.Write(entry);
            // Pads each entry to a four-byte boundary, e.g. a 46-byte entry gets 2 bytes and a
            // 48-byte one gets none. The outer % 4 turns a would-be 4 into 0.
            int padding = (4 - entry.Length % 4) % 4;
            if (padding > 0)
                ms.Write(new byte[padding]);
        }
        var result = ms.ToArray();
        // The size counts everything after the count and size words, padding included. An empty
        // list gives 8 bytes with a size of 0.
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan((int)sizeAt), result.Length - 8);
        return result;
    }

    private static void WriteUnicodeZ(Stream s, string text)
    {
        s.Write(Encoding.Unicode.GetBytes(text));
        s.Write(stackalloc byte[] { 0x00, 0x00 });
    }

    private static readonly byte[] OneOffProvider =
    {
        0x81, 0x2B, 0x1F, 0xA4, 0xBE, 0xA3, 0x10, 0x19, 0x9D, 0x6E, 0x00, 0xDD, 0x01, 0x0F, 0x54, 0x02,
    };
}
