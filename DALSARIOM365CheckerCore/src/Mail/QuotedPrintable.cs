/*
 * Decodes quoted-printable text to bytes. Lines ending in '=' are joined first, then each =HH
 * becomes one byte.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DALSARIO.M365Checker.Core.Mail;

public static class QuotedPrintable
{
    public static byte[] Decode(string s)
    {
        s = Regex.Replace(s, @"=\r?\n", ""); // Soft break
        var ms = new MemoryStream(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // An '=' not followed by two hex digits is kept as a literal byte; characters above
            // 255 are written as their UTF-8 bytes.
            if (c == '=' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
            {
                ms.WriteByte(Convert.ToByte(s.Substring(i + 1, 2), 16));
                i += 2;
            }
            else if (c < 256) ms.WriteByte((byte)c);
            else ms.Write(Encoding.UTF8.GetBytes(c.ToString()));
        }
        return ms.ToArray();
    }
}
