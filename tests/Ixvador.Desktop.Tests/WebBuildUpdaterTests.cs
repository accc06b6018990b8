/*
 * Checks WebBuildUpdater.UpdateAsync against the test build server. It installs a published zip
 * into the "current" folder, records the version in version.txt, and returns that folder, or null
 * when nothing is installed. A bad checksum, a zip without index.html, or an empty or unreachable
 * manifest leaves any earlier install in place.
 */
using System.IO;
using Xunit;

namespace Ixvador.Desktop.Tests;

public sealed class WebBuildUpdaterTests : DesktopTest
{
    /// <summary>
    /// version.txt sits in the web build root, beside the current folder.
    /// </summary>
    private static string InstalledVersion => File.ReadAllText(Path.Combine(WebBuildUpdater.GetWebBuildRoot(), "version.txt"));

    [Fact]
    public async Task InstallsTheBuildAndDownloadsNothingWhenUpToDate()
    {
        Publish("1.0.0", new() { ["dist/index.html"] = "v1", ["dist/assets/app.js"] = "app();" });
        var updater = new WebBuildUpdater(Options);

        Assert.Equal(InstalledRoot, await updater.UpdateAsync());
        Assert.Equal("v1", File.ReadAllText(Path.Combine(InstalledRoot, "index.html")));
        Assert.Equal("app();", File.ReadAllText(Path.Combine(InstalledRoot, "assets", "app.js")));
        Assert.Equal("1.0.0", InstalledVersion);

        // When the same version is still published, the call returns the install without fetching
        // the zip, so the download count stays at 1.
        Assert.Equal(InstalledRoot, await updater.UpdateAsync());
        Assert.Equal(1, ZipDownloads);
    }

    [Fact]
    public async Task AWrongChecksumOrAZipWithoutIndexKeepsTheInstalledBuildOrThrowsWithNone()
    {
        var updater = new WebBuildUpdater(Options);
        // The manifest carries a supplied checksum in place of the zip's computed one, and with
        // nothing installed yet the update throws.
        Publish("2.0.0", new() { ["index.html"] = "v2" }, sha256: new string('0', 64));
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.UpdateAsync());
        Publish("1.0.0", new() { ["index.html"] = "v1" });
        await updater.UpdateAsync();

        Publish("2.0.0", new() { ["index.html"] = "v2" }, sha256: new string('0', 64));
        Assert.Equal(InstalledRoot, await updater.UpdateAsync());
        // This zip has no index.html in any folder, so it is rejected.
        Publish("3.0.0", new() { ["dist/readme.txt"] = "no page" });
        Assert.Equal(InstalledRoot, await updater.UpdateAsync());

        Assert.Equal("v1", File.ReadAllText(Path.Combine(InstalledRoot, "index.html")));
        Assert.Equal("1.0.0", InstalledVersion);
    }

    [Fact]
    public async Task AnUnreachableOrEmptyManifestKeepsTheInstalledBuildOrNone()
    {
        var updater = new WebBuildUpdater(Options);
        // With an empty manifest, the server answers 404, and with no install the result is null.
        Assert.Null(await updater.UpdateAsync());
        // A manifest with no fields also yields null.
        Manifest = "{}";
        Assert.Null(await updater.UpdateAsync());

        Publish("1.0.0", new() { ["index.html"] = "v1" });
        await updater.UpdateAsync();
        Manifest = "{}";
        Assert.Equal(InstalledRoot, await updater.UpdateAsync());
        // No listener is on this freshly freed port, so the manifest is unreachable.
        Options.BuildManifestUrl = $"http://127.0.0.1:{FreePort()}/manifest.json";
        Assert.Equal(InstalledRoot, await updater.UpdateAsync());
    }
}
