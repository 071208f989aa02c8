/*
 * Lists the entries of a ZIP held in memory by reading its central directory, and extracts single
 * entries. Entries finds the end record, walks the 46-byte central headers and records each
 * entry's name, sizes, encryption flag, method and local-header offset. Read takes one of those
 * entries, skips its local header and returns stored data as is or inflates DEFLATE data with an
 * output cap.
 */
using System.Buffers.Binary;

namespace DALSARIO.M365Checker.Core.Analysis;

/// <summary>ZIP-Verzeichnis lesen und Einträge herausholen.</summary>
public static class Zip
{
    public sealed record Entry(string Name, long Size, long Compressed, bool Encrypted, int Method, long Offset);

    public static List<Entry> Entries(byte[] d)
    {
        var r = new List<Entry>();
        // End-of-Central-Directory suchen (0x06054b50), Kommentar kann bis zu 64 KB lang sein.
        int eocd = -1;
        // The end record is 22 bytes plus a comment of up to 65535 bytes, hence at most 0x10015
        // (65557) bytes back; input under 22 bytes never enters the loop and yields an empty list.
        for (int i = d.Length - 22; i >= Math.Max(0, d.Length - 0x10015); i--)
        {
            if (d[i] == 0x50 && d[i + 1] == 0x4B && d[i + 2] == 5 && d[i + 3] == 6) { eocd = i; break; }
        }
        if (eocd < 0) return r;
        int count = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(eocd + 10));
        long off = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(eocd + 16));
        // The loop stops at the declared count, when a fixed header would overrun the data, or
        // after 100000 entries.
        for (int n = 0; n < count && off + 46 <= d.Length && n < 100000; n++)
        {
            int o = (int)off;
            if (BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o)) != 0x02014b50) break;
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 8));
            ushort method = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 10));
            long csize = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + 20));
            long usize = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + 24));
            ushort nLen = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 28));
            ushort xLen = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 30));
            ushort cLen = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 32));
            long rel = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + 42));
            if (o + 46 + nLen > d.Length) break;
            // Flag bit 0x0800 marks UTF-8 names; otherwise code page 437 is used, with Latin1 as
            // fallback.
            var enc = (flags & 0x0800) != 0 ? System.Text.Encoding.UTF8 : Mail.Charsets.Get(437, System.Text.Encoding.Latin1);
            r.Add(new(enc.GetString(d, o + 46, nLen), usize, csize, (flags & 1) != 0, method, rel));
            // The next header follows the 46 fixed bytes plus this entry's name, extra and comment
            // fields.
            off += 46 + nLen + xLen + cLen;
        }
        return r;
    }

    /// <summary>Einen Eintrag entpacken. Unbekannte Methoden und verschlüsselte Einträge liefern <see langword="null"/>.</summary>
    public static byte[]? Read(byte[] d, Entry e)
    {
        long o = e.Offset;
        if (e.Encrypted || o + 30 > d.Length || BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)o)) != 0x04034b50) return null;
        ushort nLen = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan((int)o + 26));
        ushort xLen = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan((int)o + 28));
        // The local header's own name and extra lengths are used, since they can differ from the
        // central ones.
        long data = o + 30 + nLen + xLen;
        // Clamping to the bytes left lets a truncated file still return what it has; a data start
        // beyond the end gives a negative length and null.
        int len = (int)Math.Min(e.Compressed, d.Length - data);
        if (len < 0) return null;
        byte[] raw = d.AsSpan((int)data, len).ToArray();
        // Method 0 is stored data; DEFLATE stops once the output passes 20 MiB (20971520 bytes),
        // so a result can exceed that by at most one 64 KB read.
        return e.Method switch
        {
            0 => raw,
            8 => Inflate.Raw(raw, 20 * 1024 * 1024),
            _ => null,
        };
    }
}
