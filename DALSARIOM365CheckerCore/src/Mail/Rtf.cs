/*
 * Turns RTF from Outlook messages into plain text in two steps. Decompress unpacks the compressed
 * form into RTF bytes. Extract then walks those bytes with a group stack and emits only visible
 * text. It also reports whether the RTF wraps HTML, in which case htmlrtf-suppressed text is
 * dropped unless it sits in an htmltag group. Codepage escapes use the current \ansicpg codepage,
 * starting from Windows-1252.
 */
using System.Buffers.Binary;
using System.Text;

namespace DALSARIO.M365Checker.Core.Mail;

/// <summary>
/// Outlooks komprimierte RTF (LZFu) entpacken und den Text aus RTF-Bytes ziehen.
/// </summary>
public static class Rtf
{
    /// <summary>
    /// Preloaded into the decompression dictionary, and back-references can point into it, so its
    /// bytes and length must not change.
    /// </summary>
    internal const string Prebuf =
        @"{\rtf1\ansi\mac\deff0\deftab720{\fonttbl;}" +
        @"{\f0\fnil \froman \fswiss \fmodern \fscript \fdecor MS Sans SerifSymbolArialTimes New Roman" +
        @"Courier{\colortbl\red0\green0\blue0" + "\r\n" + @"\par \pard\plain\f0\fs20\b\i\u\tab\tx";

    /// <summary>
    /// Entpackt eine LZFu-komprimierte RTF; eine unkomprimierte wird nur ausgeschnitten.
    /// Unbekannte Formate werfen <see cref="InvalidDataException"/>.
    /// </summary>
    public static byte[] Decompress(byte[] data)
    {
        if (data.Length < 16) throw new InvalidDataException("RTF zu kurz.");
        // The content starts after a 16-byte header; the first three little-endian 32-bit fields
        // are the compressed size, the raw size and the format signature.
        int clen = BinaryPrimitives.ReadInt32LittleEndian(data);
        int raw  = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        uint sig = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));

        // This signature marks uncompressed content: up to raw bytes after the header are copied,
        // clipped to the array, and a negative raw size gives an empty result.
        if (sig == 0x414C454D)
            return data[16..(int)Math.Min(data.Length, 16L + Math.Max(0, raw))].ToArray();
        if (sig != 0x75465A4C) throw new InvalidDataException("Unbekanntes RTF-Format.");

        // 4 KiB Ringpuffer, mit dem Prebuf vorbelegt.
        var dict = new byte[4096];
        Encoding.ASCII.GetBytes(Prebuf).CopyTo(dict, 0);
        int wpos = Prebuf.Length;

        // The declared raw size, capped at 16 MiB, is only a capacity hint; the output can still
        // grow past it.
        var ms = new MemoryStream(Math.Clamp(raw, 0, 16 * 1024 * 1024));
        // The compressed size counts from offset 4, so the stream ends at 4 + clen, clipped to the
        // array length.
        int c = 16, end = (int)Math.Min(data.Length, 4L + Math.Max(0, clen));
        while (c < end)
        {
            // Each flag byte governs up to eight following tokens, lowest bit first: 0 is a
            // literal byte, 1 is a two-byte big-endian dictionary reference.
            byte flags = data[c++];
            for (int i = 0; i < 8 && c < end; i++)
            {
                if ((flags & (1 << i)) == 0)
                {
                    byte b = data[c++];
                    ms.WriteByte(b); dict[wpos] = b; wpos = (wpos + 1) & 4095;
                    continue;
                }
                // A reference cut off by the end of the data ends decoding with the output so far.
                if (c + 1 >= end) return ms.ToArray();
                int pair  = (data[c] << 8) | data[c + 1]; c += 2;
                // The reference packs a 12-bit offset and a 4-bit length, so pair 0x0123 means
                // offset 18 and length 3 + 2 = 5.
                int off   = pair >> 4;
                int count = (pair & 15) + 2;
                if (off == wpos) return ms.ToArray(); // End-Marker
                // Copying byte by byte while writing into dict lets a reference overlap its own
                // output, so a reference one behind wpos with length 5 repeats the last byte five
                // times.
                for (int k = 0; k < count; k++)
                {
                    byte b = dict[(off + k) & 4095];
                    ms.WriteByte(b); dict[wpos] = b; wpos = (wpos + 1) & 4095;
                }
                if (ms.Length > 64 * 1024 * 1024) return ms.ToArray(); // harte Grenze gegen Aufblähung
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Zieht den Text aus RTF-Bytes, mit der Codepage aus <c>\ansicpg</c>.
    /// </summary>
    /// <returns>Der Text und ob der Body aus <c>\fromhtml</c> stammt.</returns>
    public static (string Text, bool FromHtml) Extract(byte[] rtf)
    {
        // RTF ist 7-Bit-ASCII mit \'xx als Codepage-Bytes. Latin1 ist verlustfrei 1:1 und lässt sich später
        // bytegenau in die richtige Codepage zurückschreiben.
        string s = Encoding.Latin1.GetString(rtf);
        // Checked once over the whole text; this decides for every group whether htmlrtf
        // suppression applies.
        bool fromHtml = s.Contains(@"\fromhtml", StringComparison.Ordinal);

        var sb = new StringBuilder(s.Length / 2);
        var stack = new Stack<State>();
        var st = new State();

        // Skipped destinations never emit; in HTML-derived RTF, text in an htmltag group is kept
        // and other suppressed text is dropped.
        void Emit(string t) { if (!st.Skip && (!fromHtml || st.HtmlTag || !st.Suppress)) sb.Append(t); }

        // The codepage and the uc count live outside State, so a change inside a group stays in
        // effect after the group closes.
        Encoding cp = Charsets.Windows1252;
        int ucskip = 1;

        int i = 0;
        while (i < s.Length)
        {
            char ch = s[i];
            switch (ch)
            {
                case '\r': case '\n': break; // Formatierung, keine Steuerung
                // A '{' saves the current state and continues with a copy, so settings made inside
                // a group end at its '}'; an unmatched '}' keeps the current state.
                case '{':  stack.Push(st); st = st.Clone(); break;
                case '}':  if (stack.Count > 0) st = stack.Pop(); break;
                case '\\':
                {
                    if (++i >= s.Length) break;
                    char n = s[i];
                    if (n is '\\' or '{' or '}') { Emit(n.ToString()); break; }
                    if (n == '\'')
                    {
                        if (i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                        {
                            // Directly following \'hh escapes are decoded together, so a lead and a
                            // trail byte of a double-byte codepage form one character.
                            var bytes = new List<byte> { Convert.ToByte(s.Substring(i + 1, 2), 16) };
                            i += 2;
                            // For example, \'82\'a0 collects 0x82 and 0xA0 before decoding; the
                            // loop stops at the first following text that isn't another escape,
                            // leaving i on the last hex digit.
                            for (; i + 4 < s.Length && s[i + 1] == '\\' && s[i + 2] == '\'' && Uri.IsHexDigit(s[i + 3]) && Uri.IsHexDigit(s[i + 4]); i += 4)
                                bytes.Add(Convert.ToByte(s.Substring(i + 3, 2), 16));
                            Emit(cp.GetString(bytes.ToArray()));
                        }
                        break;
                    }
                    if (n == '*') { st.Star = true; break; }
                    if (n == '~') { Emit("\u00A0"); break; }
                    if (!char.IsAsciiLetter(n)) break; // übrige Steuersymbole tragen keinen Text

                    int ws = i;
                    while (i < s.Length && char.IsAsciiLetter(s[i])) i++;
                    string word = s[ws..i];
                    int? param = null;
                    if (i < s.Length && (s[i] == '-' || char.IsAsciiDigit(s[i])))
                    {
                        int ps = i++;
                        while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
                        if (int.TryParse(s[ps..i], out int p)) param = p;
                    }
                    // A space after the word is its delimiter and is consumed by the final i++;
                    // any other character is stepped back to so the main loop reads it next.
                    if (i < s.Length && s[i] != ' ') i--;

                    // After '\*' the next control word either marks HTML content or names an
                    // unknown destination, and that group's text is skipped.
                    if (st.Star)
                    {
                        st.Star = false;
                        if (word == "htmltag") st.HtmlTag = true;
                        else st.Skip = true; // jedes \*\unknownword ist unter RTF erlaubt und wird ignoriert
                        break;
                    }

                    switch (word)
                    {
                        case "htmltag": st.HtmlTag = true; break;
                        // Without a parameter, param is null and null != 0 holds, so a bare
                        // \htmlrtf turns suppression on and \htmlrtf0 turns it off.
                        case "htmlrtf": st.Suppress = param != 0; break; // 1 = verborgen, 0 = sichtbar
                        // An unknown codepage keeps the previous one, because cp is passed as the
                        // fallback.
                        case "ansicpg" when param is > 0 and var p: cp = Charsets.Get(p, cp); break;
                        case "uc": ucskip = Math.Max(0, param ?? 1); break;
                        // A negative value is a signed 16-bit unit, so -3913 maps to 65536 - 3913
                        // = 61623. The skip loop then passes ucskip fallback units: a \'hh escape
                        // counts as one, as does a plain character. It stops early at another
                        // control word or a brace.
                        case "u" when param is { } up:
                            Emit(((char)(up < 0 ? up + 65536 : up)).ToString());
                            // Danach folgt als Ersatz eine bereits im Strom enthaltene Codepage-Zeichenfolge.
                            for (int k = 0; k < ucskip && i + 1 < s.Length; k++)
                                if (s[i + 1] == '\\' && i + 4 < s.Length && s[i + 2] == '\'') i += 4;
                                else if (s[i + 1] is '\\' or '{' or '}') break;
                                else i++;
                            break;
                        case "par": case "line": Emit("\r\n"); break;
                        case "tab": Emit("\t"); break;
                        default:
                            // Skip is set on the current group's state only, so skipping ends at
                            // that group's '}'.
                            if (SkipWords.Contains(word)) st.Skip = true;
                            break;
                    }
                    break;
                }
                default: Emit(ch.ToString()); break;
            }
            // Every branch leaves i on the last character it consumed; this moves past it.
            i++;
        }
        return (sb.ToString(), fromHtml);
    }

    // Destinationen, deren Inhalt nicht zur Nachricht wird.
    private static readonly HashSet<string> SkipWords = new()
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "themedata",
        "datastore", "listtable", "listoverridetable", "generator", "mhtmltag",
        "latentstyles", "rsidtbl", "xmlnstbl", "header", "footer",
    };

    private sealed class State
    {
        /// <summary>
        /// Star is not copied by Clone, so a pending '\*' never carries into a nested group.
        /// </summary>
        public bool Skip, HtmlTag, Suppress, Star;
        public State Clone() => new() { Skip = Skip, HtmlTag = HtmlTag, Suppress = Suppress };
    }
}
