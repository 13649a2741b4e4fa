using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace SydaZa;

/// The main window: the web app, served from embedded resources under a private https origin.
/// Closing the window keeps the app running in the tray.
public partial class MainWindow : Window
{
    private static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SydaZa");
    private static readonly string BoundsFile = Path.Combine(DataDir, "window.json");
    private static readonly string[] LoginHosts = ["accounts.spotify.com", "accounts.google.com", "appleid.apple.com", "www.facebook.com", "m.facebook.com"];

    private const string Origin = "https://study.tordalor.internal";

    private readonly Dictionary<string, string> _files;
    private readonly TrayIcon _tray;
    private bool _quitting;
    private bool _initStarted;

    public MainWindow()
    {
        InitializeComponent();
        // The language callback starts a refresh without waiting and returns the value already
        // known. The tray gets the previous language, and the fresh one arrives by the next call.
        _tray = new TrayIcon(ShowFromTray, OpenSettings, Quit, () => { _ = RefreshLanguageAsync(); return _lang; });
        var assembly = Assembly.GetExecutingAssembly();
        // Keys are request paths: the "web/" prefix is removed, a leading slash added and
        // backslashes turned into slashes, for example "web/assets\app.js" becomes
        // "/assets/app.js". The lookup ignores case. Two resources that differ only in case would
        // make ToDictionary throw.
        _files = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("web/", StringComparison.Ordinal))
            .ToDictionary(n => "/" + n[4..].Replace('\\', '/'), n => n, StringComparer.OrdinalIgnoreCase);
        LoadBounds();
        SourceInitialized += (_, _) => SetDarkTitleBar(true);   // The web UI starts dark.
        Closing += OnClosing;
        Closed += (_, _) => { _tray.Dispose(); Application.Current.Shutdown(); };
        // When StartInTray is used, Loaded would otherwise start a second initialisation on top of
        // its own.
        Loaded += (_, _) => { if (!_initStarted) _ = InitWebAsync(); };
    }

    private WindowState? _stateOnShow;   // Restored when the window is shown again.
    private bool _startPending;                 // Hidden until the first paint, so nothing flashes.
    private bool _shownByUser;

    /// Starts hidden in the tray. No window, no taskbar entry, background sync running.
    public void StartInTray()
    {
        var (l, t, w, h, state) = (Left, Top, Width, Height, WindowState);
        var area = SystemParameters.WorkArea;
        // A NaN Left or Top means no saved or explicit position, so the window is centred in the
        // work area. Max(0, ...) pins a window wider than the work area to its left or top edge
        // rather than a negative offset.
        if (double.IsNaN(l)) l = area.Left + Math.Max(0, (area.Width - w) / 2);
        if (double.IsNaN(t)) t = area.Top + Math.Max(0, (area.Height - h) / 2);

        ShowInTaskbar = false;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowState = WindowState.Normal;
        // Parks the window far off every screen so it can be shown once and render its first frame
        // without anything visible. The real position was captured above and is put back in the
        // ContentRendered handler.
        Left = -10000;
        Top = -10000;
        EventHandler done = null!;
        done = (_, _) =>
        {
            ContentRendered -= done;
            _startPending = false;
            // Hide runs before ShowInTaskbar goes back on, so a start in the tray never shows a
            // taskbar entry.
            if (!_shownByUser) Hide();
            ShowActivated = true;
            ShowInTaskbar = true;
            Left = l; Top = t; Width = w; Height = h;
            if (_shownByUser)
            {
                WindowState = state;
                Topmost = true; Topmost = false; Activate();
            }
            else _stateOnShow = state;
        };
        ContentRendered += done;
        _startPending = true;
        // Setting the flag before Show keeps the Loaded handler from starting a second
        // InitWebAsync, since Show raises Loaded.
        _initStarted = true;
        Show();
        _ = InitWebAsync();
    }

    public void ShowFromTray()
    {
        // While the first paint is still pending, the request is only recorded. The
        // ContentRendered handler then skips Hide, restores the saved state and brings the window
        // forward.
        if (_startPending) { _shownByUser = true; return; }
        // Restores the state held back by StartInTray exactly once, before Show, so the window
        // comes up maximized when it was saved that way.
        if (_stateOnShow is { } s) { WindowState = s; _stateOnShow = null; }
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // Toggling Topmost brings the window to the front.
        Topmost = true;
        Topmost = false;
        Activate();
    }

    private void OpenSettings()
    {
        ShowFromTray();
        PostToPage(new { type = "navigate", path = "/settings" });
    }

    public void Quit()
    {
        _quitting = true;
        Close();
    }

    /// The app lives in the tray. Closing the window hides it so the clock keeps running.
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // On a real quit the close goes ahead. Closed then disposes the tray and shuts the
        // application down.
        if (_quitting)
        {
            SaveBounds();
            return;
        }
        // Any other close is cancelled and the window is hidden, so the page and its timers keep
        // running.
        e.Cancel = true;
        SaveBounds();
        Hide();

        // The hint that the app is still running is shown only once, recorded in HostSettings.
        if (!HostSettings.TrayHintShown)
        {
            HostSettings.TrayHintShown = true;
            var message = _lang switch
            {
                "en" => "SydaZa is still running in the background. Right-click the icon to quit.",
                "nn" => "SydaZa køyrer framleis i bakgrunnen. Høgreklikk ikonet for å avslutte.",
                _ => "SydaZa kjører fortsatt i bakgrunnen. Høyreklikk ikonet for å avslutte.",
            };
            NoticeToast.Show("SydaZa", message, ShowFromTray);
        }
    }

    private string _lang = "nb";

    /// Reads the language out of the page's own preferences, so the tray follows the app.
    private async Task RefreshLanguageAsync()
    {
        try
        {
            if (Web.CoreWebView2 is null) return;
            // Reads localStorage only from the app's own origin. On a login page the key would
            // belong to another site.
            if (!IsAppUri(Web.CoreWebView2.Source)) return;
            // ExecuteScriptAsync returns the result as JSON. A string therefore arrives quoted,
            // and a missing key arrives as null, which is why it is deserialized once more before
            // the prefs are parsed.
            var raw = await Web.CoreWebView2.ExecuteScriptAsync("localStorage.getItem('tordalor-prefs')");
            var json = JsonSerializer.Deserialize<string>(raw);
            if (json is null) { _lang = "nb"; return; }
            using var prefs = JsonDocument.Parse(json);
            _lang = TrayIcon.ParseLang(prefs.RootElement.TryGetProperty("lang", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() : null);
        }
        catch { /* Not loaded yet, keep the last language. */ }
    }

    // ── WebView2 ────────────────────────────────────────────────────────

    private async Task InitWebAsync()
    {
        _initStarted = true;
        try
        {
            await InitWebCoreAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"SydaZa kunne ikke starte: {ex.Message}", "SydaZa", MessageBoxButton.OK, MessageBoxImage.Error);
            Quit();
        }
    }

    private async Task InitWebCoreAsync()
    {
        // Chromium's own data, in the app's data folder.
        Directory.CreateDirectory(DataDir);
        try
        {
            // Lets audio play without a user gesture.
            var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            // Keeping the WebView2 profile under DataDir keeps the page's localStorage in the same
            // place between runs.
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(DataDir, "WebView2"), options: options);
            await Web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(
                "SydaZa needs Microsoft Edge WebView2, which is missing on this PC.\n\n" +
                "Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703 and start SydaZa again.",
                "SydaZa", MessageBoxButton.OK, MessageBoxImage.Error);
            Quit();
            return;
        }

        var core = Web.CoreWebView2;
        // --devtools on the command line turns the inspector on.
        var devTools = Environment.GetCommandLineArgs().Contains("--devtools");
        core.Settings.AreDevToolsEnabled = devTools;
        core.Settings.AreDefaultContextMenusEnabled = devTools;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;

        // Every request to Origin is answered from embedded resources by Serve. The host name is
        // never looked up on the network.
        core.AddWebResourceRequestedFilter($"{Origin}/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) => e.Response = Serve(core.Environment, e.Request.Uri);

        core.NavigationStarting += (_, e) =>
        {
            // Only the app and the allowed login hosts load in the window. Every other navigation
            // is cancelled and handed to OpenExternal, which drops anything that isn't http(s),
            // mailto or a matching Spotify link.
            if (IsAppUri(e.Uri) || IsLoginUri(e.Uri)) return;
            e.Cancel = true;
            OpenExternal(e.Uri);
        };
        core.LaunchingExternalUriScheme += (_, e) =>
        {
            e.Cancel = true;
            // External schemes are opened only when the request comes from the app itself.
            // Requests from login pages or frames are dropped.
            if (IsAppUri(e.InitiatingOrigin)) OpenExternal(e.Uri);
        };
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            // A login page opened from a login page stays in place. Anything else goes to the browser.
            if (IsLoginUri(e.Uri) && IsLoginUri(core.Source)) core.Navigate(e.Uri);
            else OpenExternal(e.Uri);
        };

        core.WebMessageReceived += (_, e) =>
        {
            // The check on e.Source also keeps a login page in the window from posting messages to
            // the host.
            if (!IsAppUri(e.Source)) return;   // window.chrome is reachable from third-party frames too.
            try
            {
                using var msg = JsonDocument.Parse(e.WebMessageAsJson);
                var root = msg.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;

                if (root.TryGetProperty("theme", out var t) && t.ValueKind == JsonValueKind.String)
                {
                    var dark = t.GetString() == "dark";
                    // Values other than "dark" or "light" leave the theme unchanged.
                    if (t.GetString() is "dark" or "light")
                    {
                        SetDarkTitleBar(dark);
                        NoticeToast.Dark = dark;
                        TrayMenu.Dark = dark;
                    }
                }
                if (root.TryGetProperty("notice", out var n) && n.ValueKind == JsonValueKind.Object
                    && n.TryGetProperty("id", out var noticeId) && noticeId.ValueKind == JsonValueKind.String)
                {
                    var id = noticeId.GetString()!;
                    // The page composes the text; the host just carries it.
                    static string Field(string name, JsonElement n) =>
                        n.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                    NoticeToast.Show(Field("title", n), Field("body", n),
                        () => { ShowFromTray(); PostOpenNotice(id); },
                        NoticeToast.ParseCorner(Field("corner", n)));
                }
                if (root.TryGetProperty("backup", out var b) && b.ValueKind == JsonValueKind.Object
                    && b.TryGetProperty("json", out var bj) && bj.ValueKind == JsonValueKind.String)
                    _ = SaveBackupAsync(bj.GetString()!);
                if (root.TryGetProperty("pickBackupDir", out var pb) && pb.ValueKind == JsonValueKind.True)
                    PickBackupDir();
                if (root.TryGetProperty("getBackupDir", out var gb) && gb.ValueKind == JsonValueKind.True)
                    PostToPage(new { type = "backupDir", path = HostSettings.BackupDir });
            }
            catch
            {
                // Not ours to report, whatever got posted.
            }
        };

        core.NavigationCompleted += async (_, _) => await RefreshLanguageAsync();
        core.HistoryChanged += async (_, _) => await RefreshLanguageAsync();

        core.Navigate($"{Origin}/");
    }

    private void PostOpenNotice(string id) => PostToPage(new { type = "openNotice", id });

    /// Sends a message to the page, and only while the app's own page is loaded.
    private void PostToPage(object message)
    {
        try
        {
            var core = Web.CoreWebView2;
            if (core is null || !IsAppUri(core.Source)) return;
            core.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }
        catch
        {
            // The page is gone or not ready; nothing to tell it.
        }
    }

    /// Writes a backup off the UI thread, one at a time, and reports the result to the page.
    private async Task SaveBackupAsync(string json)
    {
        // ConfigureAwait(true) brings the code back to the UI thread, which PostToPage needs for
        // CoreWebView2.
        await _backupLock.WaitAsync().ConfigureAwait(true);
        try
        {
            var dir = HostSettings.BackupDir;
            var notABackup = _lang switch
            {
                "en" => "The data from the app was not a SydaZa backup.",
                "nn" => "Dataa frå appen var ikkje ein tryggleikskopi frå SydaZa.",
                _ => "Dataene fra appen var ikke en sikkerhetskopi fra SydaZa.",
            };
            // Backups.Write runs on the thread pool with the folder read before it starts. A
            // folder picked during a write applies only to the next backup.
            var path = await Task.Run(() => Backups.Write(dir, json, DateTime.Now, notABackup));
            PostToPage(new { type = "backup", result = new { ok = true, path } });
        }
        catch (Exception ex)
        {
            PostToPage(new { type = "backup", result = new { ok = false, error = ex.Message } });
        }
        finally { _backupLock.Release(); }
    }

    /// Re-entered if the request arrives again before this returns. `ShowDialog` nests a message loop, so a
    /// second dialog would otherwise open on top of the first.
    private bool _picking;

    private void PickBackupDir()
    {
        if (_picking) return;
        _picking = true;
        try { PickBackupDirCore(); }
        finally { _picking = false; }
    }

    private void PickBackupDirCore()
    {
        var current = HostSettings.BackupDir;
        var dlg = new OpenFolderDialog
        {
            Title = _lang switch
            {
                "en" => "Choose a folder for backups",
                "nn" => "Vel ei mappe for tryggleikskopiar",
                _ => "Velg en mappe for sikkerhetskopier",
            },
            Multiselect = false,
        };
        if (Directory.Exists(current)) dlg.InitialDirectory = current;
        if (dlg.ShowDialog(this) != true)
        {
            // Answers with the current folder even when the dialog is cancelled, so the page
            // always gets a reply to its pick request.
            PostToPage(new { type = "backupDir", path = current });
            return;
        }

        var chosen = dlg.FolderName;
        // The folder is tested before it is stored, so a folder that can't be written to is never
        // remembered.
        try { Backups.CheckWritable(chosen); }
        catch (Exception ex)
        {
            var why = _lang switch
            {
                "en" => $"Can't save backups in {chosen}: {ex.Message}",
                "nn" => $"Kan ikkje lagre tryggleikskopiar i {chosen}: {ex.Message}",
                _ => $"Kan ikke lagre sikkerhetskopier i {chosen}: {ex.Message}",
            };
            PostToPage(new { type = "error", message = why, origin = "pick" });
            return;
        }
        if (!HostSettings.SetBackupDir(chosen))
        {
            var keepsElsewhere = _lang switch
            {
                "en" => $"Couldn't remember {chosen} as the backup folder. Backups still go to {current}.",
                "nn" => $"Kunne ikkje hugse {chosen} som mappe for tryggleikskopiar. Dei blir framleis lagra i {current}.",
                _ => $"Kunne ikke huske {chosen} som mappe for sikkerhetskopier. De lagres fortsatt i {current}.",
            };
            PostToPage(new { type = "error", message = keepsElsewhere, origin = "pick" });
            PostToPage(new { type = "backupDir", path = current });
            return;
        }
        PostToPage(new { type = "backupDir", path = chosen });
    }

    /// Serves the embedded web build. Paths without an extension fall back to index.html,
    /// missing files are a 404.
    private CoreWebView2WebResourceResponse Serve(CoreWebView2Environment env, string uri)
    {
        // The path is unescaped, so "/my%20file.js" looks up "/my file.js". A URI that can't be
        // parsed serves index.html.
        var path = Uri.TryCreate(uri, UriKind.Absolute, out var u) ? Uri.UnescapeDataString(u.AbsolutePath) : "/";
        if (path == "/") path = "/index.html";
        if (!_files.TryGetValue(path, out var name))
        {
            // Routes without an extension fall back to index.html for client-side routing. A
            // missing asset, which has an extension, gets a 404 instead of HTML.
            if (Path.HasExtension(path))
                return env.CreateWebResourceResponse(null, 404, "Not Found", "");
            // Throws KeyNotFoundException if the build holds no web/index.html.
            name = _files["/index.html"];
            path = "/index.html";
        }
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        var headers = $"Content-Type: {ContentType(path)}\r\n" +
            (path == "/index.html" ? "Cache-Control: no-cache" : "Cache-Control: max-age=31536000, immutable");
        return env.CreateWebResourceResponse(stream, 200, "OK", headers);
    }

    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" or ".webmanifest" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".ico" => "image/x-icon",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".txt" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };

    /// Whether the URI belongs to the app's own origin.
    private static bool IsAppUri(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort
        && string.Equals(u.Host, new Uri(Origin).Host, StringComparison.OrdinalIgnoreCase);

    /// Login pages that may load inside the window.
    private static bool IsLoginUri(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort)
            return false;
        // userinfo makes u.Host disagree with what the browser connects to, so anything reaching past it is refused.
        if (!string.IsNullOrEmpty(u.UserInfo)) return false;
        // IdnHost gives the punycode form, so a Unicode look-alike host can't match an ASCII
        // entry. The ".spotify.com" suffix check needs the leading dot, so "evilspotify.com" is
        // rejected.
        var host = u.IdnHost.ToLowerInvariant();
        // Known login hosts, plus any Spotify subdomain.
        return LoginHosts.Contains(host) || host.EndsWith(".spotify.com", StringComparison.Ordinal);
    }

    /// Spotify track and episode links with plain alphanumeric ids, so nothing else reaches the shell.
    private static bool IsSpotifyAppUri(string uri) =>
        System.Text.RegularExpressions.Regex.IsMatch(uri, @"^spotify:(track|episode):[A-Za-z0-9]{1,64}\z");

    /// External links, from anywhere in the app, should still open in the browser people expect.
    private static void OpenExternal(string uri)
    {
        if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
            IsSpotifyAppUri(uri))
        {
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch
            {
                // No browser / app registered: nothing useful to report.
            }
        }
    }

    // ── Dark title bar ──────────────────────────────────────────────────

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    private const uint SWP_FRAMECHANGED = 0x0020;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    private void SetDarkTitleBar(bool dark)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // There is no handle before SourceInitialized, and calls made then do nothing. That is why
        // the first call hangs off SourceInitialized.
        if (hwnd == IntPtr.Zero) return;
        int value = dark ? 1 : 0;

        // Attribute 20 is DWMWA_USE_IMMERSIVE_DARK_MODE.
        DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int));
        // Marks the frame dirty so the change shows up now,
        // rather than whenever the window next gets an event.

        SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_FRAMECHANGED | SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    private readonly SemaphoreSlim _backupLock = new(1, 1);

    // ── Window bounds ───────────────────────────────────────────────────

    private void LoadBounds()
    {
        try
        {
            if (!File.Exists(BoundsFile)) return;
            var b = JsonSerializer.Deserialize<Bounds>(File.ReadAllText(BoundsFile));
            // Saved sizes below the minimums are ignored, and so is any file that fails to parse.
            if (b is null || b.Width < MinWidth || b.Height < MinHeight) return;
            // Never restore onto a screen that no longer exists, 'twould be off-screen.
            var area = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            // A saved rectangle that only partly overlaps the virtual screen is still restored.
            if (!area.IntersectsWith(new Rect(b.Left, b.Top, b.Width, b.Height))) return;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = b.Left;
            Top = b.Top;
            Width = b.Width;
            Height = b.Height;
            if (b.Maximized) WindowState = WindowState.Maximized;
        }
        catch
        {
            // Corrupt bounds file; fall back to the default size/position.
        }
    }

    private void SaveBounds()
    {
        try
        {
            // When the window is maximized or minimized, RestoreBounds gives the normal-state
            // rectangle. This keeps a minimized window's off-screen placeholder coordinates from
            // being saved.
            var r = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(BoundsFile, JsonSerializer.Serialize(
                new Bounds(r.Left, r.Top, r.Width, r.Height, WindowState == WindowState.Maximized)));
        }
        catch
        {
            // Best effort; losing the window position is not worth a crash.
        }
    }

    private sealed record Bounds(double Left, double Top, double Width, double Height, bool Maximized);
}
