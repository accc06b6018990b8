/*
 * Keeps the web app in the user's local application data folder and refreshes it from a remote
 * manifest. The manifest gives a version, a zip URL and an optional SHA-256. UpdateAsync downloads
 * only when the version differs from version.txt or current lacks index.html. It extracts the zip
 * to staging, finds the folder holding index.html and copies it over current. If the manifest is
 * unusable or the download fails, it falls back to the installed build. With no installed build, a
 * manifest problem returns null and a download failure is rethrown.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixvador.Desktop;

public sealed class WebBuildUpdater
{
    private readonly DesktopOptions _options;
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    public WebBuildUpdater(DesktopOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Returns the folder to serve, or null when neither a manifest nor an installed build is
    /// usable.
    /// </summary>
    public async Task<string?> UpdateAsync(Action<string>? reportStatus = null, CancellationToken cancellationToken = default)
    {
        var webBuildRoot = GetWebBuildRoot();
        Directory.CreateDirectory(webBuildRoot);
        var currentWebRoot = Path.Combine(webBuildRoot, "current");
        // This is null on first run. The file text is trimmed, but the manifest version is not.
        var currentVersion = await ReadTextIfExistsAsync(Path.Combine(webBuildRoot, "version.txt"), cancellationToken);

        WebBuildManifest? manifest;
        try
        {
            reportStatus?.Invoke("Checking for web app updates...");
            manifest = await GetManifestAsync(cancellationToken);
        }
        catch
        {
            reportStatus?.Invoke("Update check unavailable. Starting bundled app...");
            return HasIndex(currentWebRoot) ? currentWebRoot : null;
        }

        if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.Url))
        {
            reportStatus?.Invoke("No web app update manifest found. Starting bundled app...");
            return HasIndex(currentWebRoot) ? currentWebRoot : null;
        }

        // A matching version alone is not enough. With version.txt and the manifest both '1.4.0',
        // the download is skipped only while current/index.html exists.
        if (string.Equals(currentVersion, manifest.Version, StringComparison.OrdinalIgnoreCase) &&
            HasIndex(currentWebRoot))
        {
            reportStatus?.Invoke("Web app is up to date...");
            return currentWebRoot;
        }

        reportStatus?.Invoke("Downloading latest web app...");
        var tempRoot = Path.Combine(webBuildRoot, "staging");
        var tempZip = Path.Combine(webBuildRoot, "web-build.zip");
        // Leftovers from an interrupted update are removed, so extraction starts from an empty
        // staging folder and a fresh zip path.
        SafeDeleteDirectory(tempRoot, webBuildRoot);
        Directory.CreateDirectory(tempRoot);

        if (File.Exists(tempZip))
        {
            File.Delete(tempZip);
        }

        string? extractedRoot;
        try
        {
            await DownloadFileAsync(manifest.Url, tempZip, cancellationToken);

            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                await VerifySha256Async(tempZip, manifest.Sha256, cancellationToken);
            }

            reportStatus?.Invoke("Installing latest web app...");
            ZipFile.ExtractToDirectory(tempZip, tempRoot, overwriteFiles: true);
            // This accepts builds zipped either at the archive root or inside a folder.
            extractedRoot = FindWebRoot(tempRoot);
            if (extractedRoot == null)
            {
                // This and any earlier error in the try reach the caller when current has no
                // index.html, because the catch filter below does not match.
                throw new InvalidOperationException("Downloaded web build does not contain index.html.");
            }
        }
        catch (Exception) when (HasIndex(currentWebRoot))
        {
            // A failed download or a bad build leaves the installed build in place, so start it.
            reportStatus?.Invoke("Web app update failed. Starting installed app...");
            return currentWebRoot;
        }

        // version.txt is written only after the copy, so an interrupted copy leaves the old
        // version recorded and the next run downloads again.
        SafeDeleteDirectory(currentWebRoot, webBuildRoot);
        Directory.CreateDirectory(currentWebRoot);
        CopyDirectory(extractedRoot, currentWebRoot);
        await File.WriteAllTextAsync(Path.Combine(webBuildRoot, "version.txt"), manifest.Version, cancellationToken);
        try
        {
            File.Delete(tempZip);
        }
        catch
        {
            // Ignore cleanup failures.
        }

        SafeDeleteDirectory(tempRoot, webBuildRoot);
        reportStatus?.Invoke("Starting updated web app...");

        return currentWebRoot;
    }

    public static string GetWebBuildRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObdeZo",
        "WebBuild");

    /// <summary>
    /// A non-success status returns null, which UpdateAsync treats as no manifest. Malformed JSON
    /// throws and is caught there.
    /// </summary>
    private async Task<WebBuildManifest?> GetManifestAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(_options.BuildManifestUrl, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonSerializer.DeserializeAsync<WebBuildManifest>(stream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }, cancellationToken);
    }

    private async Task DownloadFileAsync(string url, string destinationPath, CancellationToken cancellationToken)
    {
        // Reading after headers streams the zip to disk without buffering it in memory, and
        // File.Create truncates any existing file.
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(destinationPath);
        await source.CopyToAsync(target, cancellationToken);
    }

    private static async Task VerifySha256Async(string path, string expectedHash, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString produces uppercase, so both sides are lowercased and the expected
        // value is trimmed.
        var actualHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
        if (!string.Equals(actualHash, expectedHash.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Downloaded web build checksum does not match.");
        }
    }

    private static async Task<string?> ReadTextIfExistsAsync(string path, CancellationToken cancellationToken)
    {
        return File.Exists(path) ? (await File.ReadAllTextAsync(path, cancellationToken)).Trim() : null;
    }

    /// <summary>
    /// The root is checked first. Otherwise it takes the folder of the first index.html the
    /// recursive enumeration yields, which need not be the shallowest. For example, an archive
    /// holding dist/index.html yields staging/dist.
    /// </summary>
    private static string? FindWebRoot(string root)
    {
        if (HasIndex(root))
        {
            return root;
        }

        return Directory.EnumerateFiles(root, "index.html", SearchOption.AllDirectories)
            .Select(Path.GetDirectoryName)
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
    }

    private static bool HasIndex(string path) => File.Exists(Path.Combine(path, "index.html"));

    /// <summary>
    /// Directories are created first so empty ones are kept.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>
    /// A missing path is a no-op. Both paths are made absolute before the case-insensitive prefix
    /// check, so a relative path is judged by where it resolves.
    /// </summary>
    private static void SafeDeleteDirectory(string path, string allowedRoot)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        var fullPath = Path.GetFullPath(path);
        var fullAllowedRoot = Path.GetFullPath(allowedRoot);
        if (!fullPath.StartsWith(fullAllowedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Refusing to delete outside web build folder: {fullPath}");
        }

        Directory.Delete(fullPath, recursive: true);
    }

    /// <summary>
    /// All fields may be null; UpdateAsync requires only version and url.
    /// </summary>
    private sealed class WebBuildManifest
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }
    }
}
