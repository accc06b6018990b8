/*
 * Runs a local ASP.NET Core server at LocalApiUrl that reads and writes the same SQLite tables as
 * DesktopBridge over HTTP. When an index.html is found, it also serves that folder as the web UI.
 * StartAsync builds the pipeline, maps the endpoints and starts listening, and DisposeAsync stops
 * the server. Cross-origin access is limited to the origins taken from WebAppUrl and LocalApiUrl,
 * and the catalog write endpoint checks the same list itself.
 */
namespace Ixvador.Desktop;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using System.IO;
using System.Text.Json;

/// <summary>
/// Small ASP.NET Core host that serves the offline POS API and, when found,
/// the bundled web UI on the local machine.
/// </summary>
public sealed class LocalApiHost : IAsyncDisposable
{
    private readonly DesktopOptions _options;
    private readonly LocalDatabase _database;
    /// <summary>
    /// Null until StartAsync runs. DisposeAsync does nothing while it is null.
    /// </summary>
    private WebApplication? _app;

    public LocalApiHost(DesktopOptions options, LocalDatabase database)
    {
        _options = options;
        _database = database;
    }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(LocalApiHost).Assembly.FullName
        });

        builder.WebHost.UseUrls(_options.LocalApiUrl);
        // Computed once and used both by the CORS policy and by the Origin check on catalog
        // writes.
        var allowedOrigins = AllowedOrigins();
        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                // Browsers may call this local API only from the web UI origins.
                policy.AllowAnyHeader()
                    .AllowAnyMethod()
                    .WithOrigins(allowedOrigins);
            });
        });

        var app = builder.Build();
        // Added before the endpoints so that preflight and cross-origin replies get CORS headers.
        app.UseCors();

        // Resolved once at startup, so a UI build that appears later is not served until the host
        // restarts.
        var webRoot = ResolveWebRoot();
        if (webRoot is not null)
        {
            var provider = new PhysicalFileProvider(webRoot);
            // UseDefaultFiles only rewrites a directory request to index.html, so it must come
            // before UseStaticFiles, which then serves the file.
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = provider });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = provider });
        }

        // serving is null when no web root was found, meaning only the API is available.
        app.MapGet("/api/local/status", () => Results.Ok(new
        {
            ok = true,
            localApiUrl = _options.LocalApiUrl,
            database = _database.DatabasePath,
            serving = webRoot,
        }));

        app.MapGet("/api/local/catalog", async () =>
        {
            await using var conn = new SqliteConnection(_database.ConnectionString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT catalog_json FROM offline_catalog WHERE id = 1";

            var json = await cmd.ExecuteScalarAsync() as string ?? "{}";
            return Results.Text(json, "application/json");
        });

        app.MapPost("/api/local/catalog", async (HttpRequest request) =>
        {
            var origin = request.Headers.Origin.ToString();
            // CORS controls only what the browser may read, not whether the handler runs, so
            // writes check Origin here too. A request with no Origin header is accepted.
            if (!string.IsNullOrEmpty(origin) && !allowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            using var reader = new StreamReader(request.Body);
            // The body text is stored unchanged as the catalog, using the same single-row upsert
            // as DesktopBridge.saveCatalog.
            var json = await reader.ReadToEndAsync();

            await using var conn = new SqliteConnection(_database.ConnectionString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO offline_catalog (id, catalog_json, updated_at)
                VALUES (1, $catalog, $updatedAt)
                ON CONFLICT(id) DO UPDATE SET
                    catalog_json = excluded.catalog_json,
                    updated_at = excluded.updated_at
                """;
            cmd.Parameters.AddWithValue("$catalog", json);
            cmd.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            await cmd.ExecuteNonQueryAsync();

            return Results.Ok(new { ok = true });
        });

        app.MapGet("/api/local/pending-sales", async () =>
        {
            var sales = new List<object>();

            await using var conn = new SqliteConnection(_database.ConnectionString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT local_id, payload_json, created_at
                FROM offline_sales
                WHERE status = 'Pending'
                ORDER BY created_at
                """;

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                sales.Add(new
                {
                    localId = reader.GetString(0),
                    payload = JsonSerializer.Deserialize<JsonElement>(reader.GetString(1)),
                    createdAt = reader.GetInt64(2),
                });
            }

            // Same query and shape as DesktopBridge.getPendingSales, so both callers get sales
            // oldest first.
            return Results.Ok(new { ok = true, sales });
        });

        if (webRoot is not null)
        {
            // Any path no endpoint matched gets index.html, so client-side routes load the UI.
            // Without a web root this fallback is not mapped and such paths get 404.
            app.MapFallback(async context =>
            {
                context.Response.ContentType = "text/html";
                await context.Response.SendFileAsync(Path.Combine(webRoot, "index.html"));
            });
        }

        // Stored before starting, so DisposeAsync can still clean up if StartAsync throws.
        _app = app;
        await app.StartAsync();
    }

    private string[] AllowedOrigins()
    {
        // Each URL is cut down to scheme, host and port, since an origin has no path. URLs that
        // are empty or cannot be parsed are dropped.
        return new[] { _options.WebAppUrl, _options.LocalApiUrl }
            .Select(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : null)
            .Where(origin => !string.IsNullOrEmpty(origin))
            .Select(origin => origin!)
            .ToArray();
    }

    public string? ResolveWebRoot()
    {
        // Order of preference: the configured LocalWebRoot, then wwwroot beside the executable,
        // then the search below. A folder counts only if it contains index.html.
        if (!string.IsNullOrWhiteSpace(_options.LocalWebRoot) && File.Exists(Path.Combine(_options.LocalWebRoot, "index.html")))
        {
            return _options.LocalWebRoot;
        }

        var bundled = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        if (File.Exists(Path.Combine(bundled, "index.html")))
        {
            return bundled;
        }

        // During development, look for the web UI build output in Ixvador.UI/dist
        // in the executable's directory or one of its parents.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null)
        {
            var distFromBin = Path.Combine(dir.FullName, "Ixvador.UI", "dist");
            if (File.Exists(Path.Combine(distFromBin, "index.html")))
            {
                return distFromBin;
            }

            // Also checks a sibling Ixvador.UI folder of each directory, and GetFullPath resolves
            // the parent reference.
            distFromBin = Path.Combine(dir.FullName, "..", "Ixvador.UI", "dist");
            distFromBin = Path.GetFullPath(distFromBin);
            if (File.Exists(Path.Combine(distFromBin, "index.html")))
            {
                return distFromBin;
            }

            // Stops after the drive root, whose Parent is null.
            dir = dir.Parent;
        }

        return null;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            // Stops the server before disposing it, so that listening ends first.
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
