/*
 * Exercises DesktopBridge, the object StartAsync returns beside the database, through its
 * string-returning methods: catalog storage, the pending-sale queue, the printer setting and the
 * availability checks. Each test starts the whole stack in a fresh data folder and reads most
 * results by parsing the returned JSON with Json.
 */
using System.Net.NetworkInformation;
using Xunit;

namespace Ixvador.Desktop.Tests;

public sealed class DesktopBridgeTests : DesktopTest
{
    [Fact]
    public async Task CatalogIsSavedReplacedAndLoaded()
    {
        // Nothing is published, so the manifest request gets a 404 from the build server, and
        // these tests use only the bridge.
        var (bridge, _) = await StartAsync();
        // An empty store reads back as an empty JSON object.
        Assert.Equal("{}", bridge.getCatalog());

        Assert.True(Json(bridge.saveCatalog("""{"v":1}""")).GetProperty("ok").GetBoolean());
        // The second save replaces the first rather than merging with it, as the read below shows.
        bridge.saveCatalog("""{"v":2}""");

        Assert.Equal("""{"v":2}""", bridge.getCatalog());
    }

    [Fact]
    public async Task SalesAreQueuedListedAndMarkedSynced()
    {
        var (bridge, _) = await StartAsync();

        // When the payload carries ClientSaleId, that value becomes the local id.
        Assert.Equal("S-1", Json(bridge.saveSale("""{"ClientSaleId":"S-1","Total":5}""")).GetProperty("localId").GetString());
        var sale = Json(bridge.getPendingSales()).GetProperty("sales").EnumerateArray().Single();
        Assert.Equal("S-1", sale.GetProperty("localId").GetString());
        Assert.Equal(5, sale.GetProperty("payload").GetProperty("Total").GetInt32());

        // Once marked with a server id, the sale drops out of the pending list.
        Assert.True(Json(bridge.markSaleSynced("S-1", "900")).GetProperty("ok").GetBoolean());
        Assert.Empty(Json(bridge.getPendingSales()).GetProperty("sales").EnumerateArray());
    }

    [Fact]
    public async Task SaleIdsAreMadeOrKeptOnceAndInvalidJsonIsAnError()
    {
        var (bridge, _) = await StartAsync();

        // Without ClientSaleId, a local id with a WIN- prefix is generated.
        Assert.StartsWith("WIN-", Json(bridge.saveSale("""{"Total":1}""")).GetProperty("localId").GetString());
        bridge.saveSale("""{"ClientSaleId":"S-1","Total":2}""");
        // Saving an existing id returns that id and keeps the first payload, so the queue holds
        // totals 1 and 2, not 3.
        Assert.Equal("S-1", Json(bridge.saveSale("""{"ClientSaleId":"S-1","Total":3}""")).GetProperty("localId").GetString());
        var totals = Json(bridge.getPendingSales()).GetProperty("sales").EnumerateArray()
            .Select(sale => sale.GetProperty("payload").GetProperty("Total").GetInt32());
        // Order() makes the check independent of listing order.
        Assert.Equal([1, 2], totals.Order());

        // Invalid JSON comes back as ok false with a message instead of an exception.
        var error = Json(bridge.saveSale("{not json"));
        Assert.False(error.GetProperty("ok").GetBoolean());
        Assert.NotEmpty(error.GetProperty("message").GetString()!);
    }

    [Fact]
    public async Task PrinterNameIsSavedAndReadBack()
    {
        var (bridge, _) = await StartAsync();
        // Before any setting, the address is an empty string rather than absent.
        Assert.Equal("", Json(bridge.getPrinterAddress()).GetProperty("address").GetString());

        bridge.setPrinterAddress("Receipt 80mm");

        Assert.Equal("Receipt 80mm", Json(bridge.getPrinterAddress()).GetProperty("address").GetString());
        // For selectPrinter, only a non-empty message is checked.
        Assert.NotEmpty(Json(bridge.selectPrinter()).GetProperty("message").GetString()!);
    }

    [Fact]
    public async Task ReportsItselfAvailableAndTheNetworkStatus()
    {
        var (bridge, _) = await StartAsync();

        Assert.True(bridge.isAvailable());
        // The result is compared with the same .NET network check, taken at test time.
        Assert.Equal(NetworkInterface.GetIsNetworkAvailable(), bridge.isOnline());
    }
}
