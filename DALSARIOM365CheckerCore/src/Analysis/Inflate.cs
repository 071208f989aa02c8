using System.IO.Compression;

namespace DALSARIO.M365Checker.Core.Analysis;

/// <summary>
/// Entpackung von DEFLATE-Daten.
/// </summary>
/// <remarks>
/// Je nach Quelle liegt rohes DEFLATE oder zlib-DEFLATE vor.
/// </remarks>
public static class Inflate
{
    /// <summary>
    /// Roh-DEFLATE dekomprimieren.
    /// </summary>
    /// <remarks>
    /// ZIP-Einträge nutzen diese Kodierung ohne zlib-Kopf.
    /// </remarks>
    public static byte[] Raw(byte[] data, int max) => Run(data, 0, max);

    /// <summary>
    /// zlib-DEFLATE dekomprimieren.
    /// </summary>
    public static byte[] Zlib(byte[] data, int max)
    {
        // Skips a zlib header only when the method nibble is 8 and CMF·256+FLG is divisible by 31.
        // For example, 0x78 0x9C gives 30876 = 31·996, so 2 bytes are skipped. Anything else is
        // inflated as raw data.
        int off = data.Length >= 2 && (data[0] & 0x0F) == 8 && (((data[0] << 8) | data[1]) % 31) == 0 ? 2 : 0;
        return Run(data, off, max);
    }
    private static byte[] Run(byte[] data, int off, int max)
    {
        if (data.Length - off < 1) return [];
        using var ds = new DeflateStream(new MemoryStream(data, off, data.Length - off), CompressionMode.Decompress);
        using var o = new MemoryStream();
        var buf = new byte[65536];
        // The check runs after each write, so output can exceed max by up to one 65536-byte
        // buffer.
        try { int n; while ((n = ds.Read(buf, 0, buf.Length)) > 0) { o.Write(buf, 0, n); if (o.Length > max) break; } }
        catch (InvalidDataException) { /* abgeschnittene Daten: was da ist, ist da */ }
        // Truncated or broken data returns whatever was decoded before the error.
        return o.ToArray();
    }
}
