/*
 * Turns an RTF body that carries HTML, marked by \fromhtml, back into HTML text. Deencapsulate
 * walks the RTF once, char by char, and keeps a State for each brace group on a stack. Text inside
 * \htmltag groups is emitted, while text flagged by \htmlrtf or inside skipped destinations is
 * dropped. \'hh bytes gather in a pending buffer and are decoded with the current \ansicpg code
 * page on each Flush. Flush runs before any other output, so bytes and chars keep their order from
 * the source.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace BriroNor.Core.Messaging;

// Extracts the original HTML body from PR_RTF_COMPRESSED once it has been
// inflated by BodyExtractor.DecompressRtf. True outlook "Compressed RTF" bodies may only
// exist in that RTF wrapper, with PR_BODY_HTML absent.
public static class RtfHtml
{
    public static bool IsEncapsulatedHtml(string rtf)
    {
        // Only the first 512 chars are searched, so a \fromhtml marker further in is not found.
        var probe = rtf.AsSpan(0, Math.Min(rtf.Length, 512));
        return probe.IndexOf(@"\fromhtml") >= 0;
    }

    public static string? Deencapsulate(string rtf)
    {
        if (!IsEncapsulatedHtml(rtf))
            return null;

        var output = new StringBuilder(rtf.Length);
        // Raw bytes from \'hh escapes. A run of escapes can form one multi-byte character, so the
        // run is decoded together rather than one byte at a time.
        var pending = new List<byte>();
        var encoding = CodePage(1252);
        var stack = new Stack<State>();
        var state = new State();

        for (int i = 0; i < rtf.Length;)
        {
            char ch = rtf[i];
            // State is a struct, so Push stores a copy, and the child inherits every flag except
            // Destination. An unmatched '}' resets to the default state.
            if (ch == '{') { Flush(); stack.Push(state); state = state.Child(); i++; continue; }
            if (ch == '}') { Flush(); state = stack.Count > 0 ? stack.Pop() : default; i++; continue; }
            if (ch is '\r' or '\n') { i++; continue; }
            if (ch != '\\') { Append(ch.ToString()); i++; continue; }
            if (i + 1 >= rtf.Length) break;

            char next = rtf[i + 1];
            if (next is '\\' or '{' or '}') { Append(next.ToString()); i += 2; continue; }
            if (next == '\'' && i + 3 < rtf.Length)
            {
                if (CanEmitText() && byte.TryParse(rtf.AsSpan(i + 2, 2), NumberStyles.HexNumber, null, out var value))
                    pending.Add(value);
                i += 4;
                continue;
            }
            if (next == '*') { state.Destination = true; i += 2; continue; }
            if (next == '~') { Append("\u00A0"); i += 2; continue; }
            // Any other two-char control symbol is dropped.
            if (!char.IsAsciiLetter(next)) { i += 2; continue; }

            int start = i + 1;
            int end = start;
            while (end < rtf.Length && char.IsAsciiLetter(rtf[end])) end++;
            var word = rtf[start..end];
            // An absent or unparsable parameter reads as 1, so \htmlrtf means on and \htmlrtf0
            // means off. One trailing space is the delimiter and is consumed.
            int num = end;
            if (num < rtf.Length && (rtf[num] == '-' || char.IsAsciiDigit(rtf[num])))
            {
                num++;
                while (num < rtf.Length && char.IsAsciiDigit(rtf[num])) num++;
            }
            var digits = rtf[end..num];
            bool hasParameter = digits.Length > 0;
            int parameter = hasParameter && int.TryParse(digits, out var p) ? p : 1;
            if (num < rtf.Length && rtf[num] == ' ') num++;
            i = num;

            switch (word)
            {
                case "ansicpg": encoding = CodePage(parameter); break;
                // Skips as many raw chars as the parameter gives, clamped to the end of the input.
                case "bin" when hasParameter: i = Math.Min(rtf.Length, i + Math.Max(0, parameter)); break;
                // The preceding \* set Destination. Clearing Skip here keeps the tag's HTML text,
                // which the default case would otherwise drop.
                case "htmltag": case "mhtmltag": state.InHtmlTag = true; state.Skip = false; break;
                // Flushing first writes the bytes gathered under the previous setting before the
                // flag changes.
                case "htmlrtf": Flush(); state.HtmlRtf = !hasParameter || parameter != 0; break;
                case "par": case "line": Append("\r\n"); break;
                case "tab": Append("\t"); break;
                case "lquote": Append("‘"); break;
                case "rquote": Append("’"); break;
                case "ldblquote": Append("“"); break;
                case "rdblquote": Append("”"); break;
                case "bullet": Append("•"); break;
                case "endash": Append("–"); break;
                case "emdash": Append("—"); break;
                case "u":
                    int codeUnit = parameter >= 0 ? parameter : parameter + 65536;
                    Append(((char)codeUnit).ToString());
                    // The fallback that follows, one character or one \'hh escape, is skipped.
                    if (i + 1 < rtf.Length && rtf[i] == '\\' && rtf[i + 1] == '\'') i += 4;
                    else if (i < rtf.Length && rtf[i] is not ('\\' or '{' or '}')) i++;
                    break;
                case "fonttbl" or "colortbl" or "stylesheet" or "info" or "pict" or "object" or "listtable" or "listoverridetable" or "generator":
                    state.Skip = true;
                    break;
                default:
                    // An unknown word after \* opens a destination this reader does not handle, so
                    // the rest of its group is skipped.
                    if (state.Destination && !state.InHtmlTag)
                        state.Skip = true;
                    break;
            }
        }

        Flush();
        return output.ToString();

        void Flush()
        {
            if (pending.Count == 0) return;
            output.Append(encoding.GetString(pending.ToArray()));
            pending.Clear();
        }

        // Text passes when the group is not skipped and it either sits in an HTML tag or is
        // outside \htmlrtf suppression.
        bool CanEmitText() => !state.Skip && (state.InHtmlTag || !state.HtmlRtf);
        void Append(string text) { if (CanEmitText()) { Flush(); output.Append(text); } }
    }

    private static Encoding CodePage(int cp)
    {
        try
        {
            // Registering the provider makes Windows code pages such as 1252 available. A code
            // page that cannot be resolved falls back to Latin-1.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(cp);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            // Explicit legacy fallback instead of hiding an error.
            return Encoding.Latin1;
        }
    }

    /// <summary>
    /// Per-group flags. Destination marks a group opened with \* and is not passed on to child
    /// groups.
    /// </summary>
    private struct State
    {
        public bool Skip;
        public bool InHtmlTag;
        public bool HtmlRtf;
        public bool Destination;
        public State Child() => new() { Skip = Skip, InHtmlTag = InHtmlTag, HtmlRtf = HtmlRtf };
    }
}
