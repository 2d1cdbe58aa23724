/*
 * Converts bytes to and from URL-safe Base64, without padding and with '-' and '_' in place of '+'
 * and '/'.
 */
namespace BriroNor.Core.Licensing;

public static class Base64Url {
    public static string Encode(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] Decode(string s) {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of 4; for example, length 10 gains two '='.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}
