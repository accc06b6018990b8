/*
 * Stores the offline catalog, offline sales and settings for a hosted web UI and prints receipts
 * for it, and every public method returns its result as a JSON string. The database methods each
 * open their own SQLite connection from LocalDatabase, so the tables made by
 * LocalDatabase.InitializeAsync must exist first. A sale moves through three calls: saveSale
 * stores it as Pending, getPendingSales lists the Pending ones oldest first, and markSaleSynced
 * sets it to Synced. The printer name is kept in desktop_settings under printer_name, and
 * printReceipt reads it to choose the print queue. The methods in try blocks send success replies
 * through Ok, which adds ok=true, and failures through Error.
 */
using System.Drawing.Printing;
using System.Net.NetworkInformation;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace Ixvador.Desktop;

/// <summary>
/// COM-visible host object whose methods the web UI calls for offline
/// storage and receipt printing. Results are returned as JSON strings.
/// </summary>
[ComVisible(true)]
public sealed class DesktopBridge
{
    /// <summary>
    /// Only its connection string is used, and each call opens and disposes its own connection, so
    /// no connection stays open between calls.
    /// </summary>
    private readonly LocalDatabase _database;

    public DesktopBridge(LocalDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Always returns true, so the reply tells the caller only that the call reached this object.
    /// </summary>
    public bool isAvailable() => true;

    public bool isOnline()
    {
        // Reports whether any network interface is up, which is not the same as the server being
        // reachable.
        return NetworkInterface.GetIsNetworkAvailable();
    }

    public string saveCatalog(string catalogJson)
    {
        try
        {
            using var conn = new SqliteConnection(_database.ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            // The CHECK constraint allows only id 1, so each save replaces the one stored catalog
            // and sets updated_at to the current Unix time in milliseconds.
            cmd.CommandText = """
                INSERT INTO offline_catalog (id, catalog_json, updated_at)
                VALUES (1, $catalog, $updatedAt)
                ON CONFLICT(id) DO UPDATE SET
                    catalog_json = excluded.catalog_json,
                    updated_at = excluded.updated_at
                """;
            cmd.Parameters.AddWithValue("$catalog", catalogJson);
            cmd.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            cmd.ExecuteNonQuery();

            return Ok();
        }
        catch (Exception ex)
        {
            return Error(ex);
        }
    }

    public string getCatalog()
    {
        try
        {
            using var conn = new SqliteConnection(_database.ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT catalog_json FROM offline_catalog WHERE id = 1";

            // A missing row or a null value yields "{}"; a failure is returned as an error.
            return cmd.ExecuteScalar() as string ?? "{}";
        }
        catch (Exception ex)
        {
            return Error(ex);
        }
    }

    public string saveSale(string saleJson)
    {
        try
        {
            // Malformed JSON throws here, and the catch turns it into an ok=false reply before
            // anything is written.
            using var doc = JsonDocument.Parse(saleJson);
            // A ClientSaleId that is JSON null gives null here, but a number or object makes
            // GetString throw, which becomes an error reply.
            var localId = doc.RootElement.TryGetProperty("ClientSaleId", out var clientSaleId)
                ? clientSaleId.GetString()
                : null;

            // With no usable client id, a new WIN-prefixed GUID id is made, so saving the same
            // payload twice this way gives two separate rows.
            localId = string.IsNullOrWhiteSpace(localId) ? $"WIN-{Guid.NewGuid()}" : localId;

            using var conn = new SqliteConnection(_database.ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // INSERT OR IGNORE makes a repeated local_id do nothing, so the first payload and
            // status stay, and the reply still carries the id with ok=true. For example, saving
            // ClientSaleId A twice leaves one Pending row.
            cmd.CommandText = """
                INSERT OR IGNORE INTO offline_sales (local_id, payload_json, status, created_at)
                VALUES ($localId, $payload, 'Pending', $createdAt)
                """;
            cmd.Parameters.AddWithValue("$localId", localId);
            cmd.Parameters.AddWithValue("$payload", saleJson);
            cmd.Parameters.AddWithValue("$createdAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            cmd.ExecuteNonQuery();

            return Ok(new { localId });
        }
        catch (Exception ex)
        {
            return Error(ex);
        }
    }

    public string getPendingSales()
    {
        try
        {
            var sales = new List<object>();

            using var conn = new SqliteConnection(_database.ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT local_id, payload_json, created_at
                FROM offline_sales
                WHERE status = 'Pending'
                ORDER BY created_at
                """;

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The payload is parsed back into a JsonElement so it serializes as nested JSON
                // rather than as an escaped string. A stored payload that is not valid JSON makes
                // the whole call fail.
                sales.Add(new
                {
                    localId = reader.GetString(0),
                    payload = JsonSerializer.Deserialize<JsonElement>(reader.GetString(1)),
                    createdAt = reader.GetInt64(2),
                });
            }

            return Ok(new { sales });
        }
        catch (Exception ex)
        {
            return Error(ex);
        }
    }

    public string markSaleSynced(string localId, string serverSaleId)
    {
        try
        {
            using var conn = new SqliteConnection(_database.ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            // An unknown localId changes no rows and still returns ok. For a sale that is already
            // Synced, the server id and synced_at are overwritten.
            cmd.CommandText = """
                UPDATE offline_sales
                SET status = 'Synced', server_sale_id = $serverSaleId, synced_at = $syncedAt
                WHERE local_id = $localId
                """;
            cmd.Parameters.AddWithValue("$localId", localId);
            cmd.Parameters.AddWithValue("$serverSaleId", serverSaleId);
            cmd.Parameters.AddWithValue("$syncedAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            cmd.ExecuteNonQuery();

            return Ok();
        }
        catch (Exception ex)
        {
            return Error(ex);
        }
    }

    public string getPrinterAddress()
    {
        // A missing setting is returned as an empty address.
        return Ok(new { address = GetSetting("printer_name") ?? "" });
    }

    public string setPrinterAddress(string address)
    {
        // Null becomes an empty string because the value column is NOT NULL. With an empty name,
        // printReceipt uses the dialog's default queue.
        SetSetting("printer_name", address ?? "");
        return Ok();
    }

    public string getBondedPrinters()
    {
        // Each installed printer's name is used as both its name and its address, which matches
        // what setPrinterAddress stores and printReceipt opens.
        return Ok(new
        {
            printers = PrinterSettings.InstalledPrinters
                .Cast<string>()
                .Select(name => new { name, address = name })
                .ToArray()
        });
    }

    public string selectPrinter()
    {
        return Ok(new
        {
            message = "Use Windows printer selection from the print dialog or settings bridge."
        });
    }

    public string printText(string text)
    {
        return printReceipt(text, "");
    }

    public string printReceipt(string text, string logoData)
    {
        try
        {
            var printerName = GetSetting("printer_name");
            var dialog = new PrintDialog();
            // The print server and queue are created only when a printer name is saved. The using
            // declarations release them when the method returns, and any failure to open the named
            // queue goes to the catch as an error reply.
            using var printServer = string.IsNullOrWhiteSpace(printerName) ? null : new LocalPrintServer();
            using var printQueue = printServer == null ? null : new PrintQueue(printServer, printerName);

            if (printQueue != null)
            {
                dialog.PrintQueue = printQueue;
            }

            var block = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Margin = new Thickness(12)
            };

            // When the user cancels, ShowDialog returns false or null, and this is reported as a
            // success with cancelled=true rather than as an error.
            if (dialog.ShowDialog() != true)
            {
                return Ok(new { cancelled = true });
            }

            // The block is in no window, so it gets its size here; unsized, it prints blank.
            block.Measure(new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
            // The block is placed at the origin at the size Measure gave it, bounded by the
            // printable area.
            block.Arrange(new Rect(block.DesiredSize));
            // The string is the job description shown in the Windows print queue.
            dialog.PrintVisual(block, "ObdeZo Receipt");

            return Ok();
        }
        catch (Exception ex)
        {
            return Error(ex);
        }
    }

    /// <summary>
    /// Returns null when the key has no row.
    /// </summary>
    private string? GetSetting(string key)
    {
        using var conn = new SqliteConnection(_database.ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM desktop_settings WHERE key = $key";
        cmd.Parameters.AddWithValue("$key", key);
        return cmd.ExecuteScalar() as string;
    }

    private void SetSetting(string key, string value)
    {
        using var conn = new SqliteConnection(_database.ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Upsert keyed on key, so setting a key again replaces its value.
        cmd.CommandText = """
            INSERT INTO desktop_settings (key, value)
            VALUES ($key, $value)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value
            """;
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    private static string Ok(object? extra = null)
    {
        // The extra object is serialized and read back as a dictionary so that ok can be added
        // beside its properties. For example, { localId = "A" } becomes {"localId":"A","ok":true}.
        // A property named ok in extra is overwritten.
        var payload = extra is null
            ? new Dictionary<string, object?>()
            : JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(extra))!;

        payload["ok"] = true;
        return JsonSerializer.Serialize(payload);
    }

    private static string Error(Exception ex)
    {
        // Only the exception message reaches the web UI, not its type or stack trace.
        return JsonSerializer.Serialize(new { ok = false, message = ex.Message });
    }
}
