using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Xunit;

// Every test points LocalApplicationData at its own folder through the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvador.Desktop.Tests;

/// <summary>
/// Gives each test a fresh data folder (LocalApplicationData follows XDG_DATA_HOME on Linux) and
/// a build server on a free loopback port that serves a manifest and a zipped web build.
/// </summary>
public abstract class DesktopTest : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("ixvador-tests-").FullName;
    private readonly HttpListener _buildServer = new();
    private readonly string _buildServerUrl = $"http://127.0.0.1:{FreePort()}/";
    private LocalApiHost? _host;
    private HttpClient? _api;
    private byte[] _zip = [];

    protected DesktopOptions Options { get; } = new();
    /// <summary>
    /// Served at /manifest.json; an empty manifest is answered with 404.
    /// </summary>
    protected string Manifest { get; set; } = "";
    protected int ZipDownloads { get; private set; }
    protected HttpClient Api => _api ??= new HttpClient { BaseAddress = new Uri(Options.LocalApiUrl) };
    protected static string InstalledRoot => Path.Combine(WebBuildUpdater.GetWebBuildRoot(), "current");

    protected DesktopTest()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        _buildServer.Prefixes.Add(_buildServerUrl);
        _buildServer.Start();
        _ = ServeBuildsAsync();
        Options.BuildManifestUrl = _buildServerUrl + "manifest.json";
        Options.LocalApiUrl = $"http://127.0.0.1:{FreePort()}";
    }

    /// <summary>
    /// Joins the parts as MainWindow.OnLoaded does: update, database, local API, bridge.
    /// </summary>
    protected async Task<(DesktopBridge Bridge, LocalDatabase Database)> StartAsync()
    {
        Options.LocalWebRoot = await new WebBuildUpdater(Options).UpdateAsync();
        var database = new LocalDatabase();
        await database.InitializeAsync();
        _host = new LocalApiHost(Options, database);
        await _host.StartAsync();
        return (new DesktopBridge(database), database);
    }

    /// <summary>
    /// Publishes a zip of the given files; without a sha256 the manifest carries the zip's own.
    /// </summary>
    protected void Publish(string version, Dictionary<string, string> files, string? sha256 = null)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (path, text) in files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(path).Open());
                writer.Write(text);
            }
        }

        _zip = stream.ToArray();
        sha256 ??= Convert.ToHexString(SHA256.HashData(_zip));
        Manifest = JsonSerializer.Serialize(new { version, url = _buildServerUrl + "web.zip", sha256 });
    }

    protected static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private async Task ServeBuildsAsync()
    {
        while (_buildServer.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _buildServer.GetContextAsync();
            }
            catch
            {
                return;
            }

            var isZip = context.Request.Url!.AbsolutePath == "/web.zip";
            ZipDownloads += isZip ? 1 : 0;
            var body = isZip ? _zip : Encoding.UTF8.GetBytes(Manifest);
            context.Response.StatusCode = body.Length == 0 ? 404 : 200;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _host?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _api?.Dispose();
        _buildServer.Close();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataHome, recursive: true);
    }
}
