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
    public static byte[] Build(string headers, string body) =>
        Encoding.UTF8.GetBytes(headers.Trim().ReplaceLineEndings("\r\n") + "\r\n\r\n" + body.ReplaceLineEndings("\r\n"));

    public static Task<MailReport> AnalyzeAsync(string headers, string body, AnalysisOptions? options = null) =>
        MailAnalyzer.AnalyzeAsync(MimeReader.Read(Build(headers, body)), "test.eml", options ?? new AnalysisOptions { OwnDomains = ["dalsario.at"] }, default);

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
    public List<string> Requests { get; } = [];

    public LocalServer(Action<HttpListenerRequest, HttpListenerResponse> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }
                lock (Requests) Requests.Add(c.Request.Url!.PathAndQuery);
                answer(c.Request, c.Response);
                c.Response.Close();
            }
        });
    }

    public static void Write(HttpListenerResponse res, int status, string body = "")
    {
        res.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(body);
        res.ContentType = "application/json";
        res.OutputStream.Write(bytes);
    }

    public void Dispose() => _listener.Close();
}
