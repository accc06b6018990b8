namespace Ixvador.Desktop;

/// <summary>
/// Runtime settings for the Windows desktop host.
/// </summary>
public sealed class DesktopOptions
{
    /// <summary>
    /// The web UI origin; it is also one of the CORS origins the local API allows.
    /// </summary>
    public string WebAppUrl { get; set; } = "https://pos-shop.example";
    public string LocalApiUrl { get; set; } = "http://127.0.0.1:51230";
    public string BuildManifestUrl { get; set; } = "https://pos-shop.example/desktop-build/manifest.json";
    public string? LocalWebRoot { get; set; }
}
