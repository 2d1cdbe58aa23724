/*
 * Produces a readable body for a PstMessage by trying three stored forms in turn: the plain-text
 * body, then the HTML body decoded with the message's code page and reduced to text, then the
 * compressed RTF body decompressed and reduced to text. GetHtml follows a similar order but
 * returns markup, and hands decompressed RTF to RtfHtml for de-encapsulation. DecompressRtf reads
 * a 16-byte header and either copies the payload as is or runs an LZ-style decoder over a
 * 4096-byte ring dictionary primed with RtfPrebuf. The HTML and RTF text paths share the ManyLines
 * regex for collapsing blank lines.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BriroNor.Core.Ltp;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Messaging;

/// <summary>
/// Body extraction: plain text, HTML, and RTF (with the LZFu path used by older Outlook
/// clients that store bodies compressed rather than as HTML).
/// </summary>
public static partial class BodyExtractor
{
    // LZFu prebuffer (MS-OXRTFCP): the dictionary is primed with this text.
    private const string RtfPrebuf = "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}" +
        "{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans Serif" +
        "Symbol" + "Arial" + "Times New Roman" + "Courier" +
        "{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx";

    /// <summary>Best-effort plain text for a message, up to <paramref name="maxChars"/>.</summary>
    public static string GetText(PstMessage message, int maxChars = 200_000)
    {
        // A source is tried only when the previous one left the text null or whitespace. Every
        // failure is swallowed, so a damaged property just moves on to the next source.
        string? text = null;
        try { text = message.Body; } catch (Exception) { }
        if (string.IsNullOrWhiteSpace(text))
        {
            try
            {
                if (message.Html is { Length: > 0 } h) text = HtmlToText(DecodeHtml(h, message));
            }
            catch (Exception) { }
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            try
            {
                // A stream of 16 bytes or fewer has nothing past its header, so it is skipped.
                // Latin-1 maps each byte to one char, so RtfToText sees the raw bytes, including
                // the bytes behind \' escapes, unchanged.
                if (message.RtfCompressed is { Length: > 16 } r)
                    text = RtfToText(Encoding.Latin1.GetString(DecompressRtf(r)));
            }
            catch (Exception) { }
        }

        text ??= string.Empty;
        // Truncation appends an ellipsis, so a cut result is maxChars + 1 characters long;
        // maxChars 5 on "abcdefg" gives "abcde…".
        return text.Length <= maxChars ? text : text.Substring(0, maxChars) + "…";
    }

    /// <summary>The best available decoded HTML for a message (HTML body or the
    /// RTF-wrapped HTML of Outlook 2002+), or null if the body isn't HTML.</summary>
    public static string? GetHtml(PstMessage message)
    {
        try
        {
            // Trailing NUL characters are removed after decoding.
            if (message.Html is { Length: > 0 } h)
                return DecodeHtml(h, message).TrimEnd('\0');
        }
        catch (Exception ex) when (ex is PstFormatException or InvalidDataException) { }
        // Only format and data errors are caught here and on the HTML path above; any other
        // exception propagates, unlike in GetText.
        try
        {
            // The Latin-1 text is passed to RtfHtml.Deencapsulate, and its result is returned
            // directly, so that call decides what RTF without HTML yields.
            if (message.RtfCompressed is { Length: > 16 } r)
                return RtfHtml.Deencapsulate(Encoding.Latin1.GetString(DecompressRtf(r)));
        }
        catch (Exception ex) when (ex is PstFormatException or InvalidDataException) { }
        return null;
    }

    private static string DecodeHtml(byte[] html, PstMessage message)
    {
        // PR_INTERNET_CPID holds the internet code page; when it is absent, UTF-8 (65001) is assumed.
        int cp = message.Properties.GetInt32(PropIds.InternetCodepage) ?? 65001;
        try
        {
            // Registering the code-pages provider makes legacy Windows code pages available to
            // Encoding.GetEncoding. An unknown code page throws into the catch, which falls back
            // to UTF-8.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(cp).GetString(html);
        }
        catch { return Encoding.UTF8.GetString(html); }
    }

    /// <summary>
    /// The lazy match stops at the first matching close tag, so the contents of script, style and
    /// head blocks are removed whole rather than kept as text.
    /// </summary>
    [GeneratedRegex(@"<(script|style|head)[^>]*>.*?</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HiddenBlocks();
    [GeneratedRegex(@"<\s*(br|/p|/div|/tr|/li|/h[1-6])[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreaks();
    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tags();
    [GeneratedRegex(@"[ \t\u00A0]+")]
    private static partial Regex Spaces();
    [GeneratedRegex(@"\n\s*\n\s*\n+")]
    private static partial Regex ManyLines();

    /// <summary>Crude HTML→text; enough for a preview pane.</summary>
    public static string HtmlToText(string html)
    {
        // Order matters: hidden blocks go first so their contents never become text, and
        // break-like tags become newlines before the generic tag pass turns every remaining tag
        // into a space.
        string t = HiddenBlocks().Replace(html, " ");
        t = LineBreaks().Replace(t, "\n");
        t = Tags().Replace(t, " ");
        // Entities are decoded after tags are removed, so an encoded "&lt;b&gt;" survives as
        // literal text and is not stripped.
        t = System.Net.WebUtility.HtmlDecode(t);
        // Runs of spaces, tabs and non-breaking spaces collapse to one space. Each line is then
        // trimmed, and three or more line breaks become a single blank line.
        t = Spaces().Replace(t, " ");
        t = string.Join("\n", t.Split('\n').Select(l => l.Trim()));
        return ManyLines().Replace(t, "\n\n").Trim();
    }

    /// <summary>Decompresses an LZFu stream, or returns it verbatim for type MELA.</summary>
    public static byte[] DecompressRtf(ReadOnlySpan<byte> data)
    {
        if (data.Length < 16)
            throw new InvalidDataException("Compressed RTF is too short.");
        // Header: compressed size, raw size, then a type tag; the payload starts at offset 16.
        int compSize = BinaryPrimitives.ReadInt32LittleEndian(data);
        int rawSize = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4));
        uint type = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8));

        // The copy is bounded by both rawSize and the bytes actually present.
        if (type == 0x414C454D) // MELA — uncompressed
            return data.Slice(16, Math.Min(rawSize, data.Length - 16)).ToArray();
        if (type != 0x75465A4C) // LZFu
            throw new InvalidDataException("Unknown compressed RTF type.");

        // 4096-byte circular dictionary
        byte[] dict = new byte[4096];
        byte[] prebuf = Encoding.ASCII.GetBytes(RtfPrebuf);
        prebuf.CopyTo(dict, 0);
        // Writing starts right after the primed text, so early back-references can copy prebuffer
        // bytes.
        int writeOffset = prebuf.Length;

        // Capacity is clamped to 0..50,000,000, so a huge or negative rawSize cannot force a huge
        // or invalid allocation.
        var output = new List<byte>(Math.Max(0, Math.Min(rawSize, 50_000_000)));
        int idx = 16;
        // compSize counts the bytes after the size field itself, so the data ends at compSize + 4.
        // The end is also clipped to the buffer length.
        int end = Math.Min(data.Length, compSize + 4);
        while (idx < end)
        {
            // Each flag byte governs up to eight following items, lowest bit first: a 0 bit is one
            // literal byte, and a 1 bit is a two-byte back-reference.
            byte flags = data[idx++];
            for (int bit = 0; bit < 8 && idx < end; bit++)
            {
                if ((flags & (1 << bit)) == 0)
                {
                    // literal
                    byte b = data[idx++];
                    output.Add(b);
                    dict[writeOffset] = b;
                    writeOffset = (writeOffset + 1) & 4095;
                }
                else
                {
                    // A reference cut off by the end of the data ends decoding with the output
                    // produced so far.
                    if (idx + 1 >= end) return output.ToArray();
                    // The token is big-endian: the upper 12 bits are the dictionary offset and the
                    // lower 4 bits are the length minus 2. For example, bytes 0x12 0x34 give
                    // offset 0x123 (291) and length 4 + 2 = 6.
                    int token = (data[idx] << 8) | data[idx + 1];
                    idx += 2;
                    int offset = token >> 4;
                    int length = (token & 0xF) + 2;
                    if (offset == writeOffset) return output.ToArray(); // terminator
                    // Bytes are copied one at a time and written back as they go. A reference that
                    // overlaps the write position therefore repeats bytes it has just produced,
                    // and the & 4095 wraps every index around the ring.
                    for (int i = 0; i < length; i++)
                    {
                        byte b = dict[(offset + i) & 4095];
                        output.Add(b);
                        dict[writeOffset] = b;
                        writeOffset = (writeOffset + 1) & 4095;
                    }
                }
            }
        }
        return output.ToArray();
    }

    /// <summary>Pulls the readable text out of an uncompressed RTF stream.</summary>
    public static string RtfToText(string rtf)
    {
        var sb = new StringBuilder(rtf.Length / 2);
        // The skip state is saved at each '{' and restored at the matching '}', so a skipped
        // destination ends with its group. An unmatched '}' resets skip to false.
        var skipStack = new Stack<bool>();
        bool skip = false;
        int i = 0;
        // group handling: {\\*\\destination ...} and known binary destinations are skipped
        while (i < rtf.Length)
        {
            char c = rtf[i];
            if (c == '{') { skipStack.Push(skip); i++; continue; }
            if (c == '}') { skip = skipStack.Count > 0 && skipStack.Pop(); i++; continue; }
            if (c == '\\')
            {
                if (i + 1 >= rtf.Length) break;
                char n = rtf[i + 1];
                if (n == '\\' || n == '{' || n == '}')
                {
                    if (!skip) sb.Append(n);
                    i += 2; continue;
                }
                // An \'hh escape is read as one Latin-1 byte. Invalid hex digits emit nothing, but
                // the four characters are still consumed.
                if (n == '\'' && i + 3 < rtf.Length)
                {
                    if (!skip && byte.TryParse(rtf.AsSpan(i + 2, 2), NumberStyles.HexNumber, null, out byte b))
                        sb.Append(Encoding.Latin1.GetString(new[] { b }));
                    i += 4; continue;
                }
                // An \* destination marks the rest of its enclosing group as skipped.
                if (n == '*') { skip = true; i += 2; continue; }
                // control word
                int j = i + 1;
                while (j < rtf.Length && char.IsAsciiLetter(rtf[j])) j++;
                string word = rtf[(i + 1)..j];
                int k = j;
                if (k < rtf.Length && (rtf[k] == '-' || char.IsAsciiDigit(rtf[k])))
                {
                    k++;
                    while (k < rtf.Length && char.IsAsciiDigit(rtf[k])) k++;
                }
                // The parameter is an optional '-' or digit followed by more digits. A single
                // space after the control word belongs to it and is consumed.
                string param = rtf[j..k];
                if (k < rtf.Length && rtf[k] == ' ') k++;
                i = k;
                switch (word)
                {
                    case "par" or "line": if (!skip) sb.Append('\n'); break;
                    case "tab": if (!skip) sb.Append('\t'); break;
                    case "u":
                        if (!int.TryParse(param, out int cu)) break;
                        if (!skip)
                            sb.Append((char)(cu < 0 ? cu + 65536 : cu));
                        if (i < rtf.Length && rtf[i] == '?') i++; // skip replacement char
                        break;
                    case "bin":
                        // \bin jumps over that many characters even while not skipping, clamped to
                        // the end of the text.
                        if (int.TryParse(param, out int n2)) i = Math.Min(rtf.Length, i + Math.Max(0, n2));
                        break;
                    case "info" or "pict" or "fonttbl" or "htmltag" or "colortbl"
                      or "mhtmltag" or "stylesheet" or "object":
                        skip = true; break;
                }
                continue;
            }
            // Line breaks come only from \par and \line, not from raw CR or LF characters in the
            // RTF.
            if (c == '\n' || c == '\r') { i++; continue; } // ignore raw newlines
            if (!skip) sb.Append(c);
            i++;
        }
        return ManyLines().Replace(sb.ToString(), "\n\n").Trim();
    }
}
