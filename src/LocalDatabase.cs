/*
 * Keeps the SQLite file in a folder under the user's local application data and creates the
 * catalog, sales and settings tables that DesktopBridge and LocalApiHost read and write. The
 * constructor creates only the folder and sets the file path. InitializeAsync must run before
 * those callers use the tables, and it can run again safely because each table is created only if
 * missing.
 */
namespace Ixvador.Desktop;

using Microsoft.Data.Sqlite;
using System.IO;

/// <summary>
/// Windows SQLite store for the offline catalog, offline sales and desktop settings.
/// </summary>
public sealed class LocalDatabase
{
    public string DatabasePath { get; }
    /// <summary>
    /// Built again on each access from the path alone. Microsoft.Data.Sqlite's default mode creates
    /// the file the first time it is opened.
    /// </summary>
    public string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DatabasePath,
    }.ToString();

    public LocalDatabase()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdeZo");
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        DatabasePath = Path.Combine(dir, "ixvador_desktop.db");
    }

    public async Task InitializeAsync()
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // The CHECK on id keeps the catalog to a single row. status holds Pending or Synced as
        // text, and timestamps are Unix milliseconds.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS offline_catalog (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                catalog_json TEXT NOT NULL,
                updated_at INTEGER NOT NULL
            );

            CREATE TABLE IF NOT EXISTS offline_sales (
                local_id TEXT PRIMARY KEY,
                payload_json TEXT NOT NULL,
                status TEXT NOT NULL,
                server_sale_id TEXT,
                created_at INTEGER NOT NULL,
                synced_at INTEGER
            );

            CREATE TABLE IF NOT EXISTS desktop_settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            """;
        await cmd.ExecuteNonQueryAsync();
    }
}
