/*
 * Drives LocalApiHost over HTTP with the Api client at Options.LocalApiUrl, after StartAsync has
 * installed any published build, opened the database and started the host. Writes go through the
 * bridge or POST requests and reads come back from the host's endpoints, so the bridge and the
 * host must share one database. Origin rules are tested with Options.WebAppUrl as the allowed
 * origin and an unrelated origin as the refused one.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace Ixvador.Desktop.Tests;

public sealed class LocalApiHostTests : DesktopTest
{
    [Fact]
    public async Task StatusNamesTheDatabaseAndTheWebRoot()
    {
        Publish("1.0.0", new() { ["index.html"] = "pos" });
        var (_, database) = await StartAsync();

        var status = Json(await Api.GetStringAsync("/api/local/status"));

        Assert.True(status.GetProperty("ok").GetBoolean());
        Assert.Equal(database.DatabasePath, status.GetProperty("database").GetString());
        // The host serves the "current" folder that the updater returned.
        Assert.Equal(InstalledRoot, status.GetProperty("serving").GetString());
    }

    [Fact]
    public async Task CatalogIsReplacedAndReadBackAndAForeignOriginIsRefused()
    {
        await StartAsync();
        Assert.Equal("{}", await Api.GetStringAsync("/api/local/catalog"));

        // A POST from the web app's origin is accepted. The same request from another origin gets
        // 403 and leaves the stored catalog unchanged, as the final read shows.
        Assert.Equal(HttpStatusCode.OK, (await PostCatalogAsync("""{"items":[1]}""", Options.WebAppUrl)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostCatalogAsync("{}", "https://other.example")).StatusCode);

        Assert.Equal("""{"items":[1]}""", await Api.GetStringAsync("/api/local/catalog"));
    }

    [Fact]
    public async Task PendingSalesAreListedOldestFirstWithoutSyncedOnes()
    {
        var (bridge, _) = await StartAsync();
        foreach (var id in new[] { "B", "A", "C" })
        {
            bridge.saveSale($$"""{"ClientSaleId":"{{id}}"}""");
            // The pause spaces the saves apart in time, so oldest-first order is B, A, C rather
            // than alphabetical.
            await Task.Delay(5);
        }

        bridge.markSaleSynced("C", "900");
        var sales = Json(await Api.GetStringAsync("/api/local/pending-sales")).GetProperty("sales");

        // B before A confirms save order, and the synced C is left out.
        Assert.Equal(["B", "A"], sales.EnumerateArray().Select(sale => sale.GetProperty("localId").GetString()));
        Assert.Equal("B", sales[0].GetProperty("payload").GetProperty("ClientSaleId").GetString());
    }

    [Fact]
    public async Task ServesTheInstalledWebUiWithFallbackAndCorsForItsOrigins()
    {
        // Files under dist/ in the zip are served from the site root.
        Publish("1.0.0", new() { ["dist/index.html"] = "<p>pos</p>", ["dist/app.js"] = "app();" });
        await StartAsync();

        Assert.Equal("<p>pos</p>", await Api.GetStringAsync("/"));
        Assert.Equal("app();", await Api.GetStringAsync("/app.js"));
        // A path with no matching file falls back to index.html.
        Assert.Equal("<p>pos</p>", await Api.GetStringAsync("/sales/today"));

        // The preflight echoes the allowed origin as the single header value.
        Assert.Equal([Options.WebAppUrl], (await PreflightAsync(Options.WebAppUrl)).Headers.GetValues("Access-Control-Allow-Origin"));
        // For a foreign origin, the header is missing entirely.
        Assert.False((await PreflightAsync("https://other.example")).Headers.Contains("Access-Control-Allow-Origin"));
    }

    private Task<HttpResponseMessage> PostCatalogAsync(string json, string origin)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/local/catalog") { Content = new StringContent(json) };
        request.Headers.Add("Origin", origin);
        return Api.SendAsync(request);
    }

    private Task<HttpResponseMessage> PreflightAsync(string origin)
    {
        var request = new HttpRequestMessage(HttpMethod.Options, "/api/local/catalog");
        request.Headers.Add("Origin", origin);
        request.Headers.Add("Access-Control-Request-Method", "POST");
        return Api.SendAsync(request);
    }
}
