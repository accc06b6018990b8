/*
 * Hosts the web app in a WebView2 control. On load it refreshes the local web build, opens the
 * local database and starts the local API host. It then loads the local API URL when the host
 * resolves a web root, or the remote web app URL otherwise. A script added to every document wraps
 * the native host object. Popups open in child windows that share the main browser's environment.
 * Closing the window disposes the API host.
 */
using System;
using System.Windows;

namespace Ixvador.Desktop;

public partial class MainWindow : Window
{
    private readonly DesktopOptions _options = new();
    private readonly LocalDatabase _database = new();
    private LocalApiHost? _apiHost;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            SetLoadingStatus("Checking for updates...");
            var updater = new WebBuildUpdater(_options);
            // The returned folder, or null when no build is available, is stored in the options
            // that are later handed to the API host.
            _options.LocalWebRoot = await updater.UpdateAsync(SetLoadingStatus);

            SetLoadingStatus("Starting local desktop services...");
            await _database.InitializeAsync();
            _apiHost = new LocalApiHost(_options, _database);
            await _apiHost.StartAsync();

            var webRoot = _apiHost.ResolveWebRoot();
            var startupUrl = webRoot == null ? _options.WebAppUrl : _options.LocalApiUrl;

            SetLoadingStatus("Opening ObdeZo...");
            // The core must exist before settings, host objects and scripts can be registered. All
            // of them are set before Source, so the first page already gets the bridge.
            await Browser.EnsureCoreWebView2Async();
            Browser.CoreWebView2.Settings.AreDevToolsEnabled = true;
            Browser.CoreWebView2.AddHostObjectToScript("IxvadorDesktop", new DesktopBridge(_database));
            await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildBridgeShim());
            // This fires after every navigation, failed or not, so the overlay goes away even when
            // the first page fails to load.
            Browser.CoreWebView2.NavigationCompleted += (_, _) => LoadingOverlay.Visibility = Visibility.Collapsed;
            Browser.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            Browser.Source = new Uri(startupUrl);
        }
        catch (Exception ex)
        {
            // Any earlier failure ends here, including an update failure when no installed build
            // exists.
            LoadingOverlay.Visibility = Visibility.Collapsed;
            MessageBox.Show(this, ex.Message, "Ixvador Desktop failed to start", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SetLoadingStatus(string message)
    {
        LoadingStatusText.Text = message;
    }

    private async void OnNewWindowRequested(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
    {
        // The deferral makes WebView2 wait for the awaits below before it reads NewWindow.
        // Completing it in finally keeps an exception or the early return from leaving the request
        // pending.
        var deferral = e.GetDeferral();
        try
        {
            // On the early return below, this means the request opens nothing.
            e.Handled = true;
            if (Browser.CoreWebView2?.Environment == null)
            {
                return;
            }

            var popup = new Window
            {
                Title = "ObdeZo Print",
                Width = 900,
                Height = 800,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var popupBrowser = new Microsoft.Web.WebView2.Wpf.WebView2();
            popup.Content = popupBrowser;
            // The two guarded steps are independent, so a failure while disposing still lets focus
            // return to the main browser.
            popup.Closed += (_, _) =>
            {
                try
                {
                    popupBrowser.Dispose();
                }
                catch
                {
                    // The popup may already be closing.
                }

                try
                {
                    Activate();
                    Browser.Focus();
                }
                catch
                {
                    // The POS window may be closing at the same time.
                }
            };
            popup.Show();

            // The popup browser must use the opener's environment to be assigned as NewWindow.
            await popupBrowser.EnsureCoreWebView2Async(Browser.CoreWebView2.Environment);
            e.NewWindow = popupBrowser.CoreWebView2;
            // A script's window.close() closes the WPF window, which runs the cleanup above.
            popupBrowser.CoreWebView2.WindowCloseRequested += (_, _) =>
            {
                if (popup.IsVisible)
                {
                    popup.Close();
                }
            };
            popup.Activate();
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// The window does not wait for the disposal to finish.
    /// </summary>
    private async void OnClosed(object? sender, EventArgs e)
    {
        if (_apiHost != null)
        {
            await _apiHost.DisposeAsync();
        }
    }

    private string BuildBridgeShim()
    {
        // Doubled braces become single braces in the script. Each bridge method goes through call,
        // which returns a JSON error string instead of throwing when the host or method is missing
        // or the native call throws. Missing JSON arguments become '{}' and missing strings become
        // ''. markSaleSynced('a1', 42) passes 'a1' and '42', while a serverSaleId of 0 becomes ''.
        // isOnline is false without the host, but isAvailable is always true.
        return $@"(() => {{
  const host = () => window.chrome?.webview?.hostObjects?.sync?.IxvadorDesktop;
  const call = (method, ...args) => {{
    const native = host();
    if (!native || typeof native[method] !== 'function') {{
      return JSON.stringify({{ ok: false, message: 'Ixvador Desktop bridge is not available.' }});
    }}
    try {{
      return native[method](...args);
    }} catch (err) {{
      return JSON.stringify({{ ok: false, message: err?.message || 'Ixvador Desktop bridge call failed.' }});
    }}
  }};

  window.IxvadorDesktop = {{
    localApiUrl: '{_options.LocalApiUrl}',
    isAvailable: () => true,
    isOnline: () => !!host()?.isOnline(),
    saveCatalog: (json) => call('saveCatalog', json || '{{}}'),
    getCatalog: () => call('getCatalog'),
    saveSale: (json) => call('saveSale', json || '{{}}'),
    getPendingSales: () => call('getPendingSales'),
    markSaleSynced: (localId, serverSaleId) => call('markSaleSynced', localId || '', String(serverSaleId || '')),
    getBondedPrinters: () => call('getBondedPrinters'),
    setPrinterAddress: (address) => call('setPrinterAddress', address || ''),
    getPrinterAddress: () => call('getPrinterAddress'),
    selectPrinter: () => call('selectPrinter'),
    printText: (text) => call('printText', text || ''),
    printReceipt: (text, logoData) => call('printReceipt', text || '', logoData || '')
  }};
}})();";
    }
}
