/*
 * Shared test helpers. Eml turns header and body text into mail bytes and runs the analysis, and
 * its module initializer points the config folder to a fresh temporary directory before any test
 * runs. LocalServer answers HTTP requests on a loopback port through a callback and records each
 * requested path. CompoundFileWriter builds a small OLE compound file in memory from a tree of
 * names, for tests that need such files.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using DALSARIO.M365Checker.Core.Analysis;
using DALSARIO.M365Checker.Core.Mail;

namespace DALSARIO.M365Checker.Core.Tests;

/// <summary>Mails aus Kopfzeilen und Text, und ihre Analyse.</summary>
internal static class Eml
{
    /// <summary>
    /// The headers are trimmed, and both parts get CRLF endings. The empty line between them ends
    /// the header block, so "From: a\nSubject: x" with body "" gives "From: a\r\nSubject:
    /// x\r\n\r\n".
    /// </summary>
    public static byte[] Build(string headers, string body) =>
        Encoding.UTF8.GetBytes(headers.Trim().ReplaceLineEndings("\r\n") + "\r\n\r\n" + body.ReplaceLineEndings("\r\n"));

    /// <summary>
    /// Without options, only dalsario.at is set as own domain, which is the default the mail tests
    /// rely on.
    /// </summary>
    public static Task<MailReport> AnalyzeAsync(string headers, string body, AnalysisOptions? options = null) =>
        MailAnalyzer.AnalyzeAsync(MimeReader.Read(Build(headers, body)), "test.eml", options ?? new AnalysisOptions { OwnDomains = ["dalsario.at"] }, default);

    /// <summary>
    /// Each call creates a new, uniquely named directory under the system temp folder.
    /// </summary>
    public static string TempFolder() => Directory.CreateTempSubdirectory("m365checker-").FullName;

    /// <summary>Einstellungen und Adressbuch der Tests liegen in einem eigenen Ordner, nie im echten Profil.</summary>
    [ModuleInitializer]
    internal static void UseTempApplicationData() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempFolder());
}

/// <summary>Ein HTTP-Server auf 127.0.0.1, der jede Anfrage über die übergebene Funktion beantwortet.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    /// <summary>
    /// Filled by the accept loop on its background task, with each add done under a lock on the
    /// list.
    /// </summary>
    public List<string> Requests { get; } = [];

    public LocalServer(Action<HttpListenerRequest, HttpListenerResponse> answer)
    {
        // Port 0 lets the system pick a free loopback port, which is released and then handed to
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Requests are served one after another on a background task. The loop ends when Dispose
        // closes the listener and GetContextAsync throws.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }
                // PathAndQuery is stored, so a query string would appear in the list too.
                lock (Requests) Requests.Add(c.Request.Url!.PathAndQuery);
                answer(c.Request, c.Response);
                // Closing sends the response, including a status the callback set without writing
                // a body.
                c.Response.Close();
            }
        });
    }

    public static void Write(HttpListenerResponse res, int status, string body = "")
    {
        // The status and content type are set before the body, because the headers go out with the
        // first body bytes. Every answer is labelled JSON, even plain text such as "Seite".
        res.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(body);
        res.ContentType = "application/json";
        res.OutputStream.Write(bytes);
    }

    /// <summary>
    /// Closing the listener also ends the accept loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}

/// <summary>
/// Schreibt eine kleine OLE-Verbunddatei (MS-CFB, Version 3, 512-Byte-Sektoren): alle Ströme im
/// Mini-Strom, ein FAT-Sektor. Ein Baum aus Namen: byte[] ist ein Strom, ein Dictionary ein Speicher.
/// </summary>
internal static class CompoundFileWriter
{
    /// <summary>
    /// Type 5 is the root, 1 a storage and 2 a stream. Child and Right hold indexes into the node
    /// list, with -1 for none. Start -2 is the end-of-chain mark kept by empty streams.
    /// </summary>
    private sealed class Node(string name, int type, byte[]? data)
    {
        public string Name = name; public int Type = type; public byte[]? Data = data;
        public int Child = -1, Right = -1, Start = -2, Size;
    }

    public static byte[] Build(Dictionary<string, object> root)
    {
        // The root entry is node 0. The others follow depth-first in dictionary order, which fixes
        // each one's directory index.
        var nodes = new List<Node> { new("Root Entry", 5, null) };
        void AddChildren(int parent, Dictionary<string, object> children)
        {
            var previous = -1;
            foreach (var (name, value) in children)
            {
                nodes.Add(new Node(name, value is byte[] ? 2 : 1, value as byte[]));
                var id = nodes.Count - 1;
                // Siblings hang on each other's right link; the reader walks left and right alike.
                if (previous < 0) nodes[parent].Child = id; else nodes[previous].Right = id;
                previous = id;
                // A storage's children are added right after it, before its next sibling.
                if (value is Dictionary<string, object> storage) AddChildren(id, storage);
            }
        }
        AddChildren(0, root);

        var mini = new MemoryStream();
        var miniFat = new List<int>();
        // Every stream goes into the mini stream in 64-byte mini sectors, one after another. For
        // example, a 100-byte stream takes 2 mini sectors, its chain is [next, -2], and 28 zero
        // bytes fill the second sector.
        foreach (var n in nodes.Where(n => n.Data != null))
        {
            var count = (n.Data!.Length + 63) / 64;
            n.Size = n.Data.Length;
            // An empty stream keeps Start -2 and size 0 and uses no mini sector.
            if (count > 0) n.Start = miniFat.Count;
            // miniFat.Count + 1 is the index of the entry being added next, so each chain runs
            // over consecutive mini sectors.
            for (var i = 0; i < count; i++) miniFat.Add(i == count - 1 ? -2 : miniFat.Count + 1);
            mini.Write(n.Data);
            mini.Write(new byte[count * 64 - n.Data.Length]);
        }

        // Pads to a whole number of 512-byte sectors. A length that is already a multiple, 0
        // included, gets no padding.
        static byte[] Pad(byte[] b, byte fill) => [.. b, .. Enumerable.Repeat(fill, (512 - b.Length % 512) % 512)];
        // Unused mini FAT entries are filled with 0xFF bytes, which read as -1 (free).
        var miniFatBytes = Pad([.. miniFat.SelectMany(BitConverter.GetBytes)], 0xFF);
        var miniBytes = Pad(mini.ToArray(), 0);
        // Sector 0 holds the FAT and the directory starts at sector 1, with four 128-byte entries
        // per sector; the mini FAT and then the mini stream follow. For example, 3 nodes and one
        // 100-byte stream give 1 directory sector, the mini FAT at sector 2 and the mini stream at
        // sector 3.
        int dirSectors = (nodes.Count + 3) / 4, miniFatStart = 1 + dirSectors, miniStart = miniFatStart + miniFatBytes.Length / 512;
        // The root entry's start and size locate the mini stream among the regular sectors.
        nodes[0].Start = miniStart;
        nodes[0].Size = (int)mini.Length;

        var dir = new byte[dirSectors * 512];
        for (var i = 0; i < nodes.Count; i++)
        {
            // Each entry holds its UTF-16 name at 0, the name's byte length including the
            // terminator at 64, and the type at 66. The color is at 67, the left, right and child
            // ids at 68, 72 and 76, the start at 116 and the size at 120.
            var o = i * 128;
            var name = Encoding.Unicode.GetBytes(nodes[i].Name);
            name.CopyTo(dir, o);
            BitConverter.GetBytes((ushort)(name.Length + 2)).CopyTo(dir, o + 64);
            dir[o + 66] = (byte)nodes[i].Type;
            // Every entry is black and has no left sibling, so a storage's children form one chain
            // of right links.
            dir[o + 67] = 1;
            BitConverter.GetBytes(-1).CopyTo(dir, o + 68);
            BitConverter.GetBytes(nodes[i].Right).CopyTo(dir, o + 72);
            BitConverter.GetBytes(nodes[i].Child).CopyTo(dir, o + 76);
            BitConverter.GetBytes(nodes[i].Start).CopyTo(dir, o + 116);
            BitConverter.GetBytes(nodes[i].Size).CopyTo(dir, o + 120);
        }

        // One FAT sector holds 128 entries, all free (-1) at first. fat[0] = -3 marks sector 0 as
        // the FAT itself.
        var fat = Enumerable.Repeat(-1, 128).ToArray();
        fat[0] = -3;
        // Links count sectors starting at start and ends the chain with -2.
        void Chain(int start, int count) { for (var i = 0; i < count; i++) fat[start + i] = i == count - 1 ? -2 : start + i + 1; }
        Chain(1, dirSectors);
        Chain(miniFatStart, miniFatBytes.Length / 512);
        Chain(miniStart, miniBytes.Length / 512);

        var header = new byte[512];
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(header, 0);
        // Minor version 0x3E, major version 3, byte order mark 0xFFFE, sector shift 9 (512 bytes)
        // and mini sector shift 6 (64 bytes).
        foreach (var (offset, value) in new[] { (24, 0x3E), (26, 3), (28, 0xFFFE), (30, 9), (32, 6) })
            BitConverter.GetBytes((ushort)value).CopyTo(header, offset);
        // These fields give one FAT sector, the directory at sector 1 and a 4096-byte mini stream
        // cutoff. Then come the mini FAT start (-2 when empty) and its sector count, no DIFAT
        // sectors, and a first DIFAT entry pointing at FAT sector 0.
        foreach (var (offset, value) in new[] { (44, 1), (48, 1), (56, 4096), (60, miniFatBytes.Length > 0 ? miniFatStart : -2), (64, miniFatBytes.Length / 512), (68, -2), (76, 0) })
            BitConverter.GetBytes(value).CopyTo(header, offset);
        // The remaining 108 DIFAT slots in the header are marked unused.
        for (var i = 1; i < 109; i++) BitConverter.GetBytes(-1).CopyTo(header, 76 + 4 * i);

        // Header, FAT, directory, mini FAT and mini stream, in the sector order computed above.
        return [.. header, .. fat.SelectMany(BitConverter.GetBytes), .. dir, .. miniFatBytes, .. miniBytes];
    }

    /// <summary>Ein MAPI-Zeichenkettenwert als UTF-16-Strom.</summary>
    public static byte[] Text(string s) => Encoding.Unicode.GetBytes(s);
}
