/*
 * Hosts the launcher's web interface in a Win32 window. Run registers a window class and creates a
 * hidden window at the saved or default place, starts WebView2 without waiting for it, and then
 * pumps messages until WM_QUIT. OnRequest answers every request under the virtual origin from
 * content, and OnMessage turns page messages into the Message event, while Post sends the other
 * way, holding messages in early until the page reports ready. Other threads reach the window
 * through Invoke, which fills queue and posts WM_RUN, and the Ctx synchronization context routes
 * await continuations the same way. The window is shown once, either on the page's ready message
 * or by a five-second fallback, and its place is handed to SavePlace after moves and on destroy.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace Uncharted.Launcher.Host;

/// <summary>The window and the WebView2 control.</summary>
public sealed partial class WinHost : IHost
{
    /// <summary>
    /// A virtual host name: AddWebResourceRequestedFilter sends every request under Origin to
    /// OnRequest, which answers it from content, and navigations or messages from any other address
    /// are cancelled or ignored.
    /// </summary>
    public const string Host = "app.uncharted";

    private readonly Content content;
    private readonly string dataDir;
    private readonly bool devTools;
    private readonly int width, height;
    /// <summary>
    /// Zero until Run creates the window; Invoke, RegisterDevices, the controller and the pickers
    /// all take it.
    /// </summary>
    private nint hwnd;
    /// <summary>
    /// Kept in a field so the delegate stored in the window class stays reachable for as long as
    /// Windows may call it.
    /// </summary>
    private WndProc proc = null!;                 // pinned for the life of the window
    /// <summary>
    /// StartWebView sets these in order: env, then ctl, then web. Each stays null until startup
    /// reaches it, which is why Post, ShowOnce and Resize check them.
    /// </summary>
    private CoreWebView2Environment? env;
    private CoreWebView2Controller? ctl;
    private CoreWebView2? web;
    /// <summary>
    /// Set when the page's ready message arrives; until then Post holds messages in early.
    /// </summary>
    private bool pageReady;
    /// <summary>
    /// Only the first successful answer is logged, so this flips after the first request.
    /// </summary>
    private bool servedAny;
    public string Origin => "https://" + Host + "/";
    public bool CustomChrome => true;
    public event Action<string, string[]>? Message;       // (json, files)
    /// <summary>
    /// Gives Choose the saved place at startup; leaving it unset is the same as having nothing
    /// saved.
    /// </summary>
    public Func<Uncharted.Logic.WindowPlace.Saved?>? LoadPlace;
    public Action<Uncharted.Logic.WindowPlace.Saved, bool>? SavePlace;   // (place, now)
    public Action? DevicesChanged;                                       // a device was plugged or unplugged
    /// <summary>
    /// Actions waiting for the message loop: any thread can add one through Invoke, and the WM_RUN
    /// case drains them on the window's thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> queue = new();
    /// <summary>
    /// Messages posted before the page was ready, flushed in the same order once it is.
    /// </summary>
    private readonly List<string> early = new();
    /// <summary>
    /// Guards ShowOnce and gates saving the window place, so no position is saved before the window
    /// has appeared.
    /// </summary>
    private bool shown;

    /// <summary>
    /// Only stores settings; no Win32 or WebView2 call happens until Run. width and height are the
    /// default size handed to WindowPlace.Choose.
    /// </summary>
    public WinHost(Content content, string dataDir, bool devTools, int width = 1280, int height = 800)
    {
        this.content = content; this.dataDir = dataDir; this.devTools = devTools;
        this.width = width; this.height = height;
    }

    /// <summary>Start WebView2 in this folder instead when it will not start in <see cref="dataDir"/>.</summary>
    public string? FallbackDataDir { get; init; }

    /// <summary>The launcher in this folder started another's window and closed rather than showing two.</summary>
    public bool HandedOver { get; init; }

    /// <summary>Run once the webview's controller is made, before the page is loaded.</summary>
    public Action? WindowUp { get; set; }

    /// <summary>Bring this installation's already-running window to the front (double-clicking the launcher again).</summary>
    public static bool ActivateExisting(string installation)
    {
        // found is a launcher window of this installation; any is the first window of the class at
        // all, used when no process path matches.
        nint found = 0, any = 0;
        // The trailing backslash keeps a sibling folder from matching: with root C:\Games\U\, a
        // launcher at C:\Games\U2\launcher.exe does not start with it.
        var root = Path.GetFullPath(installation).TrimEnd('\\') + "\\";
        EnumWindows((h, _) =>
        {
            var cls = new System.Text.StringBuilder(64);
            // Only windows of the class Run registers are considered; returning true moves on to
            // the next window.
            if (GetClassName(h, cls, cls.Capacity) == 0 || cls.ToString() != "UnchartedLauncher") return true;
            if (any == 0) any = h;
            GetWindowThreadProcessId(h, out uint pid);
            // Reading another process's main module can throw, for example when access is denied
            // or the process has exited. Such a window is not matched, but it still counts as any.
            try
            {
                using var p = System.Diagnostics.Process.GetProcessById((int)pid);
                string? file = p.MainModule?.FileName;
                // Returning false stops EnumWindows at the first matching window.
                if (file is not null && Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase)) { found = h; return false; }
            }
            catch { }
            return true;
        }, 0);
        nint target = found != 0 ? found : any;
        // With no launcher window at all, nothing is activated and the caller gets false.
        if (target == 0) return false;
        if (IsIconic(target)) ShowWindow(target, 9 /* SW_RESTORE */);
        SetForegroundWindow(target);
        return true;
    }

    /// <summary>The WebView2 runtime's version, or null: the "Edge WebView2 Runtime" row in Settings.</summary>
    public static string? RuntimeVersion()
    {
        // The call throws when no runtime is installed; that failure and any other one are
        // reported as null.
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch { return null; }
    }

    /// <summary>
    /// Builds the window, starts the webview and blocks in the message loop until the window is
    /// destroyed. The order matters: the class comes before the window, and the window comes before
    /// the DWM, device and webview calls that take hwnd.
    /// </summary>
    public void Run()
    {
        SetProcessDpiAwarenessContext(-4);                    // per-monitor v2
        nint module = GetModuleHandle(null);
        // Assigned before the class is built so that wc and the field hold the same delegate
        // instance.
        proc = WindowProc;
        // A COLORREF keeps red in the low byte, so 0x0A0D0F is the same colour as the controller's
        // FromArgb(0xFF, 0x0F, 0x0D, 0x0A) in StartWebView.
        var wc = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            style = 3,                                        // CS_VREDRAW | CS_HREDRAW
            lpfnWndProc = proc,
            hInstance = module,
            hCursor = LoadCursor(0, 32512 /* IDC_ARROW */),
            hbrBackground = CreateSolidBrush(0x0A0D0F),       // the webview's background colour
            lpszClassName = "UnchartedLauncher",
            hIcon = LoadIcon(module, 32512),                  // the taskbar and alt-tab icon
            hIconSm = LoadIcon(module, 32512),
        };
        RegisterClassEx(ref wc);

        var monitors = Monitors();
        // Choose receives the saved place (null when LoadPlace is unset or has nothing), the
        // monitors and the default size, and reports whether the saved place was used.
        var (place, remembered) = Uncharted.Logic.WindowPlace.Choose(LoadPlace?.Invoke(), monitors, width, height);
        int x = place.L, y = place.T, w = place.W, h = place.H;
        // Every start logs the place chosen and all the monitors Windows reports.
        Log.Write($"window: {(remembered ? "remembered place" : "centred on the primary monitor")} {x},{y} {w}x{h}; monitors: " +
            string.Join("; ", monitors.Select(mo => $"{mo.Bounds.L},{mo.Bounds.T} {mo.Bounds.W}x{mo.Bounds.H} {mo.Dpi} dpi{(mo.Primary ? " primary" : "")}")));
        // The style lacks WS_VISIBLE, so the window stays hidden until ShowOnce.
        hwnd = CreateWindowEx(0, "UnchartedLauncher", "Uncharted", 0x00CA0000 /* WS_CAPTION | WS_SYSMENU | WS_MINIMIZEBOX */,
                              x, y, w, h, 0, 0, module, 0);
        var margins = new MARGINS { cyBottomHeight = 1 };      // one pixel below the flat top: the window keeps its shadow
        DwmExtendFrameIntoClientArea(hwnd, ref margins);
        int dark = 1;
        DwmSetWindowAttribute(hwnd, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref dark, 4);
        RegisterDevices();
        // SWP_FRAMECHANGED makes Windows send WM_NCCALCSIZE now, and the handler there gives the
        // whole window to the client area, so the custom frame applies before the window is shown.
        SetWindowPos(hwnd, 0, 0, 0, 0, 0, 0x27);               // SWP_FRAMECHANGED | SWP_NOZORDER | SWP_NOMOVE | SWP_NOSIZE

        // Installed before StartWebView so that every await inside it resumes through Ctx on this
        // thread, where the window was created.
        SynchronizationContext.SetSynchronizationContext(new Ctx(this));
        // Not awaited: the message loop below must run for its awaits to resume, and on failure
        // StartWebView ends the process itself.
        _ = StartWebView();
        // Safety: show even if the page never sends "ready".
        _ = Task.Delay(5000).ContinueWith(_ => Invoke(() => ShowOnce()));

        // GetMessage returns 0 on WM_QUIT, which WM_DESTROY posts, and -1 on error; either one
        // ends the loop.
        while (GetMessage(out MSG msg, 0, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
        // Closing can throw if the browser process is already gone; the process is ending anyway.
        try { ctl?.Close(); } catch { }
    }

    /// <summary>
    /// Creates the environment and the controller, configures the webview and navigates to the
    /// start page. Any failure that escapes is fatal: it is logged, a message box appears unless
    /// this instance handed over to another window, and the process exits with code 3.
    /// </summary>
    private async Task StartWebView()
    {
        try
        {
            // args ends inside the --disable-features list, which is why the capture-mode text
            // starts with a comma: it adds CalculateNativeWinOcclusion as a second disabled
            // feature and then two more switches.
            var args = "--autoplay-policy=no-user-gesture-required --disable-features=msSmartScreenProtection";
            if (Environment.GetEnvironmentVariable("UNCHARTED_SHOT") is { Length: > 0 })
                args += ",CalculateNativeWinOcclusion --disable-renderer-backgrounding --disable-backgrounding-occluded-windows";
            var opt = new CoreWebView2EnvironmentOptions(args);
            var dirs = new List<string> { dataDir };
            // The fallback is added only when it names a different full path, compared without
            // case, so the same folder is never tried twice.
            if (FallbackDataDir is { Length: > 0 } fb && !string.Equals(Path.GetFullPath(fb), Path.GetFullPath(dataDir), StringComparison.OrdinalIgnoreCase)) dirs.Add(fb);
            // Success leaves the loop by break. The catch filter only lets failures that are not
            // the last one retry. With two folders, a failure in folder 0 is logged and folder 1
            // is tried; a failure in folder 1 escapes to the outer catch.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Log.Write("webview: creating the environment in " + dirs[attempt]);
                    Directory.CreateDirectory(dirs[attempt]);
                    env = await CoreWebView2Environment.CreateAsync(null, dirs[attempt], opt);
                    Log.Write("webview: environment " + env.BrowserVersionString);
                    ctl = await env.CreateCoreWebView2ControllerAsync(hwnd);
                    break;
                }
                catch (Exception e) when (attempt + 1 < dirs.Count)
                {   // A folder WebView2 cannot start in: fall back, and log it.
                    Log.Write($"webview: could not start in {dirs[attempt]} ({e.Message}): trying {dirs[attempt + 1]}");
                    // The environment may have been made even though the controller failed; the
                    // next attempt makes a new one.
                    env = null;
                }
            }
            Log.Write("webview: controller made");
            // A failure in WindowUp is logged and does not stop the webview from starting.
            try { WindowUp?.Invoke(); } catch (Exception e) { Log.Write("window up: " + e.Message); }
            ctl.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFF, 0x0F, 0x0D, 0x0A);
            // Sizes the controller to the client area now; WM_SIZE keeps it sized from then on.
            Resize();
            web = ctl.CoreWebView2;
            if (Environment.GetEnvironmentVariable("UNCHARTED_SHOT") is { Length: > 0 }) web.IsMuted = true;   // the capture runs muted
            var s = web.Settings;
            // Dev tools, context menus and browser shortcuts all follow the single devTools flag.
            s.AreDevToolsEnabled = devTools;
            s.AreDefaultContextMenusEnabled = devTools;
            s.AreBrowserAcceleratorKeysEnabled = devTools;
            s.IsZoomControlEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsPinchZoomEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsNonClientRegionSupportEnabled = true;          // app-region drag regions (title bar)
            // Every request under the origin, of any resource type, is routed to OnRequest instead
            // of the network.
            web.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            web.WebResourceRequested += OnRequest;
            web.WebMessageReceived += OnMessage;
            // The page may not open windows; the target goes to OpenUrl, which opens only https
            // links.
            web.NewWindowRequested += (_, e) => { e.Handled = true; OpenUrl(e.Uri); };
            web.NavigationStarting += (_, e) =>
            {
                // Any top-level navigation away from the origin is cancelled and handed to the
                // browser, so the webview only ever shows the launcher's own pages.
                if (!e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; OpenUrl(e.Uri); }
            };
            web.FrameNavigationStarting += (_, e) =>
            {   // No other document may load in a frame.
                if (!e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
            web.ProcessFailed += (_, e) => Log.Write("webview process failed: " + e.ProcessFailedKind);
            web.NavigationCompleted += (_, e) => Log.Write($"webview: page loaded (ok {e.IsSuccess}, {e.WebErrorStatus})");
            Log.Write("webview: navigating");
            web.Navigate(Origin + "ui/index.html" + Environment.GetEnvironmentVariable("UNCHARTED_START"));
            ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);     // first Tab into the app
        }
        catch (Exception e)
        {
            Log.Write("webview: " + e);
            if (!HandedOver)
                MessageBox(hwnd, "The Uncharted launcher could not open its window (Microsoft Edge WebView2 failed to start).\n\n" + e.Message,
                           "Uncharted", 16 /* MB_ICONERROR */);
            // Reached only after logging; the window never has anything to show.
            Environment.Exit(3);
        }
    }

    /// <summary>
    /// Answers each intercepted request synchronously. A hit becomes a 200 carrying its MIME type
    /// and the policy header below; a miss becomes a 404 with no body. AbsolutePath drops any query
    /// and fragment, so /ui/index.html?x looks up /ui/index.html.
    /// </summary>
    private void OnRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Everything under the origin is served from the installation's content, or 404.
        string path = new Uri(e.Request.Uri).AbsolutePath;
        var served = content.Get(path);
        // The first answer, always, and every miss.
        if (!servedAny || served is null) Log.Write($"webview: served {path} ({(served is null ? "404" : served.Value.Bytes.Length + " bytes")})");
        servedAny = true;
        // env is set before the controller exists, so it is never null when this handler runs. The
        // policy's default-src 'self' also governs scripts, so only files served here can run,
        // while inline styles are allowed.
        e.Response = served is { } s
            ? env!.CreateWebResourceResponse(new MemoryStream(s.Bytes), 200, "OK",
                  "Content-Type: " + s.Mime + "\r\nCache-Control: no-store\r\n" +
                  // This header holds the boundary of the window: nothing the page loads may come from elsewhere.
                  "Content-Security-Policy: default-src 'self'; img-src 'self' data:; style-src 'self' 'unsafe-inline'; object-src 'none'; frame-src 'none'; base-uri 'none'")
            : env!.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store");
    }

    /// <summary>
    /// Checks the sender, reads the text and any attached files, handles the ready handshake, and
    /// then raises Message for every accepted message, including ready.
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // A message from any other origin is ignored outright.
        if (!e.Source.StartsWith(Origin, StringComparison.OrdinalIgnoreCase))
        {
            Log.Write("webview: a message from " + e.Source + " ignored");
            return;
        }
        string json;
        // TryGetWebMessageAsString throws when the page posted something other than a string; in
        // that case the raw JSON text is passed on instead.
        try { json = e.TryGetWebMessageAsString(); }
        catch { json = e.WebMessageAsJson; }
        // Failures while reading the attached objects are swallowed, and the message goes on with
        // whatever files were collected.
        var files = new List<string>();
        try
        {
            // Files arrive as CoreWebView2File objects alongside the message (a file is an object the page cannot forge).
            if (e.AdditionalObjects is not null)
                foreach (var o in e.AdditionalObjects)
                    if (o is CoreWebView2File f) files.Add(f.Path);
        }
        catch { }
        // Ready is detected by a plain text match, not by parsing, so the page must use this exact
        // spacing, as in {"t":"ready"}.
        if (json.Contains("\"t\":\"ready\""))
        {
            // pageReady is set before the flush so that Post calls from now on go straight to the
            // webview.
            pageReady = true;
            foreach (var msg in early) web!.PostWebMessageAsString(msg);
            early.Clear();
            ShowOnce();
            // In capture mode the shots start only once the page has reported ready.
            if (Environment.GetEnvironmentVariable("UNCHARTED_SHOT") is { Length: > 0 } shot) _ = Shot(shot);
        }
        Message?.Invoke(json, files.ToArray());
    }

    private async Task Shot(string spec)
    {   // A semicolon-separated list of FILE@MS: each file is captured that many milliseconds after the start (UNCHARTED_SHOT_DELAY,
        // else 2500, when no time is given). UNCHARTED_SHOT_JS runs, and is awaited, before the first capture.
        try
        {
            if (Environment.GetEnvironmentVariable("UNCHARTED_SHOT_JS") is { Length: > 0 } pre)
                await web!.ExecuteScriptAsync(pre);
            // Times count from here, after the script has run, and are absolute rather than gaps.
            // In "a.png@1000;b.png@500", b.png has nothing left to wait for and is captured right
            // after a.png.
            var t0 = DateTime.UtcNow;
            int def = int.TryParse(Environment.GetEnvironmentVariable("UNCHARTED_SHOT_DELAY"), out int d) ? d : 2500;
            foreach (var raw in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Only an @ past index 2, followed by a number, splits off a time; otherwise the
                // whole entry is the file name and def applies. For example, "C:\s\a.png@3000" is
                // C:\s\a.png at 3000 ms, and "a.png" is a.png at the default.
                int at = raw.LastIndexOf('@');
                var file = at > 2 && int.TryParse(raw[(at + 1)..], out _) ? raw[..at] : raw;
                int ms = at > 2 && int.TryParse(raw[(at + 1)..], out int parsed) ? parsed : def;
                var wait = TimeSpan.FromMilliseconds(ms) - (DateTime.UtcNow - t0);
                if (wait > TimeSpan.Zero) await Task.Delay(wait);
                // File.Create replaces any existing file of that name.
                using (var f = File.Create(file))
                    await web!.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, f);
                Log.Write("shot " + file);
            }
        }
        catch (Exception e) { Log.Write("shot: " + e.Message); }
        // Runs after the last shot, or after the first failure, which skips the rest.
        Close();
    }

    // --- IHost --------------------------------------------------------------------

    public void Post(string json) => Invoke(() =>
    {
        // Before the webview exists or the page is ready, the message waits in early for OnMessage
        // to flush it. Both this body and OnMessage run on the message-loop thread.
        if (web is null || !pageReady) { early.Add(json); return; }
        web.PostWebMessageAsString(json);
    });

    /// <summary>
    /// Callable from any thread. The action is queued and WM_RUN wakes the loop; one WM_RUN drains
    /// every action queued so far, in order.
    /// </summary>
    public void Invoke(Action a) { queue.Enqueue(a); PostMessage(hwnd, WM_RUN, 0, 0); }

    /// <summary>
    /// Id of the timer that delays saving the place until the window has stopped moving.
    /// </summary>
    private static readonly nint PlaceTimer = 0x55C1;
    /// <summary>
    /// A private message number in the WM_APP range, handled only in WindowProc.
    /// </summary>
    private const uint WM_RUN = 0x8001;

    /// <summary>Where the window is, for the next start.</summary>
    private void KeepPlace(bool now)
    {
        // A minimised window's rectangle is not its real place, so nothing is saved while
        // minimised.
        if (IsIconic(hwnd) || !GetWindowRect(hwnd, out var r)) return;
        nint mon = MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */);
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(mon, ref mi)) return;
        // Saved holds the window's top-left corner, the rectangle of the monitor nearest to it and
        // the window's DPI.
        var place = new Uncharted.Logic.WindowPlace.Saved(r.left, r.top,
            new Uncharted.Logic.WindowPlace.Rect(mi.rcMonitor.left, mi.rcMonitor.top, mi.rcMonitor.right, mi.rcMonitor.bottom),
            (int)GetDpiForWindow(hwnd));
        // A throwing saver is logged here, so nothing escapes into the window procedure.
        try { SavePlace?.Invoke(place, now); } catch (Exception e) { Log.Write("window place: " + e.Message); }
    }

    /// <summary>
    /// Lists every display with its full and work rectangles, its effective DPI and whether it is
    /// the primary one, for Choose and the start log.
    /// </summary>
    private static List<Uncharted.Logic.WindowPlace.Monitor> Monitors()
    {
        var list = new List<Uncharted.Logic.WindowPlace.Monitor>();
        EnumDisplayMonitors(0, 0, (hm, _, _, _) =>
        {
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(hm, ref mi))
            {
                uint dx = 96, dy = 96;
                // If the DPI call throws, the monitor keeps 96, the unscaled value.
                try { GetDpiForMonitor(hm, 0 /* MDT_EFFECTIVE_DPI */, out dx, out dy); } catch { }
                list.Add(new Uncharted.Logic.WindowPlace.Monitor(
                    new Uncharted.Logic.WindowPlace.Rect(mi.rcMonitor.left, mi.rcMonitor.top, mi.rcMonitor.right, mi.rcMonitor.bottom),
                    new Uncharted.Logic.WindowPlace.Rect(mi.rcWork.left, mi.rcWork.top, mi.rcWork.right, mi.rcWork.bottom),
                    (int)dx, (mi.dwFlags & 1 /* MONITORINFOF_PRIMARY */) != 0));
            }
            // Returning true continues with the next monitor.
            return true;
        }, 0);
        return list;
    }

    /// <summary>Ask for device arrivals and removals of the watched interface classes.</summary>
    private void RegisterDevices()
    {
        // Each class is registered against hwnd on its own, so WM_DEVICECHANGE reaches WindowProc
        // for either. A failed registration is only logged, and the other class is still watched.
        foreach (var g in new[] { new Guid("4D1E55B2-F16F-11CF-88CB-001111000030"), new Guid("EC87F1E3-C13B-4100-B5F7-8B84D54260CB") })
        {
            var f = new DEV_BROADCAST_DEVICEINTERFACE
            {
                dbcc_size = Marshal.SizeOf<DEV_BROADCAST_DEVICEINTERFACE>(),
                dbcc_devicetype = 5,                           // DBT_DEVTYP_DEVICEINTERFACE
                dbcc_classguid = g,
            };
            if (RegisterDeviceNotification(hwnd, ref f, 0) == 0) Log.Write("devices: could not watch " + g);
        }
    }

    /// <summary>
    /// Shows the window once, on whichever comes first: the page's ready message or the five-second
    /// timer. Later calls return at once.
    /// </summary>
    private void ShowOnce()
    {
        if (shown) return;
        shown = true;
        Log.Write("window: shown" + (pageReady ? " (page ready)" : " (page NOT ready: the 5 s fallback)"));
        if (Environment.GetEnvironmentVariable("UNCHARTED_SHOT") is { Length: > 0 })
        {
            // Capture (UNCHARTED_SHOT): a layered window, all but transparent, click-through, kept off the taskbar and shown
            // without being activated.
            SetWindowLongPtr(hwnd, -20 /* GWL_EXSTYLE */, GetWindowLongPtr(hwnd, -20)
                | 0x80000 /* WS_EX_LAYERED */ | 0x20 /* WS_EX_TRANSPARENT */ | 0x80 /* WS_EX_TOOLWINDOW */);
            SetLayeredWindowAttributes(hwnd, 0, 1, 2 /* LWA_ALPHA */);
            ShowWindow(hwnd, 4 /* SW_SHOWNOACTIVATE */);
            if (ctl is not null) { ctl.IsVisible = true; Resize(); }
            return;
        }
        ShowWindow(hwnd, 5 /* SW_SHOW */);
        UpdateWindow(hwnd);
        // The window was created hidden, so it is brought to the front here.
        SetForegroundWindow(hwnd);
        // With the five-second fallback the controller may still be null here; StartWebView sizes
        // it itself once it is made.
        if (ctl is not null)
        {
            ctl.IsVisible = true;
            Resize();
            // Tells the controller where the window now is on screen.
            ctl.NotifyParentWindowPositionChanged();
            ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);     // keyboard operability from the first frame
        }
        Log.Write($"window: webview visible {ctl?.IsVisible}, bounds {ctl?.Bounds}");
    }

    public void Minimize() => Invoke(() => ShowWindow(hwnd, 6 /* SW_MINIMIZE */));
    public void ToggleMaximize() => Invoke(() => ShowWindow(hwnd, IsZoomed(hwnd) ? 9 /* SW_RESTORE */ : 3 /* SW_MAXIMIZE */));
    /// <summary>
    /// Each of these goes through Invoke, so any thread may call it. WM_CLOSE leads to WM_DESTROY,
    /// which ends Run's loop.
    /// </summary>
    public void Close() => Invoke(() => PostMessage(hwnd, 0x0010 /* WM_CLOSE */, 0, 0));

    public void Attention(string title, string text) => Invoke(() =>
    {
        // No tray icon and no toast: a flash of the taskbar button until the window comes to the front.
        if (GetForegroundWindow() == hwnd) return;
        // A uCount of 0 with FLASHW_TIMERNOFG sets no fixed count: the flashing lasts until the
        // window comes to the foreground.
        var info = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = hwnd,
            dwFlags = 15 /* FLASHW_ALL | FLASHW_TIMERNOFG */, uCount = 0, dwTimeout = 0 };
        FlashWindowEx(ref info);
    });

    public void Activate() => Invoke(() =>
    {
        // A minimised window is restored before it is brought forward, as ActivateExisting does
        // for another process's window.
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9 /* SW_RESTORE */);
        SetForegroundWindow(hwnd);
    });

    private void Resize()
    {
        // Makes the webview fill the client area; does nothing until the controller exists.
        if (ctl is null) return;
        GetClientRect(hwnd, out var r);
        ctl.Bounds = new System.Drawing.Rectangle(0, 0, r.right - r.left, r.bottom - r.top);
    }

    /// <summary>
    /// Handles messages on the loop thread. Returning 0 marks a message handled; break passes it on
    /// to DefWindowProc.
    /// </summary>
    private nint WindowProc(nint h, uint msg, nint wp, nint lp)
    {
        switch (msg)
        {
            case WM_RUN:
                // Drains everything queued, so one WM_RUN can run several actions; an action that
                // throws is logged and the rest still run.
                while (queue.TryDequeue(out var a))
                    try { a(); } catch (Exception e) { Log.Write("ui: " + e); }
                return 0;
            case 0x0083:                                // WM_NCCALCSIZE
                // When wp is nonzero, returning 0 without shrinking rgrc0 makes the whole window
                // rectangle the client area. That removes the standard caption and borders, and
                // the page draws its own title bar.
                if (wp != 0)
                {   // Maximised: keep the client inside the work area (taskbar, second monitor) instead of covering it.
                    if (IsZoomed(h))
                    {
                        var p = Marshal.PtrToStructure<NCCALCSIZE_PARAMS>(lp);
                        nint monitor = MonitorFromWindow(h, 2 /* MONITOR_DEFAULTTONEAREST */);
                        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                        GetMonitorInfo(monitor, ref mi);
                        // For example, maximised on a 1920x1080 monitor with a 40-pixel taskbar at
                        // the bottom, the client becomes 0,0 to 1920,1040 rather than the larger
                        // maximised rectangle.
                        p.rgrc0 = mi.rcWork;
                        Marshal.StructureToPtr(p, lp, false);
                    }
                    return 0;
                }
                break;
            case 0x0005:                                // WM_SIZE
                Resize();
                // Tells the page after every size change whether the window is maximised, as
                // {"t":"max","on":true}; through Post, this waits in early until the page is
                // ready.
                Post("{\"t\":\"max\",\"on\":" + (IsZoomed(h) ? "true" : "false") + "}");
                return 0;
            case 0x0003:                                // WM_MOVE
                // SetTimer with the same id restarts the timer, so each move pushes the save back:
                // moves at 0, 300 and 500 ms lead to a single save at 1100 ms.
                ctl?.NotifyParentWindowPositionChanged();
                // The place is kept once the window has stayed put for 600 ms.
                if (shown) SetTimer(h, PlaceTimer, 600, 0);
                break;
            case 0x0232:                                // WM_EXITSIZEMOVE
                // The end of a drag or resize saves at once, without waiting for the timer.
                if (shown) KeepPlace(now: true);
                break;
            case 0x0113:                                // WM_TIMER
                // The timer is killed first because otherwise it would keep firing every 600 ms.
                if (wp == PlaceTimer) { KillTimer(h, PlaceTimer); KeepPlace(now: true); return 0; }
                break;
            case 0x0219:                                // WM_DEVICECHANGE: a device was plugged or unplugged
            {
                // wp carries the event code; any other device event is ignored.
                long ev = wp;
                if (ev == 0x8000 /* DBT_DEVICEARRIVAL */ || ev == 0x8004 /* DBT_DEVICEREMOVECOMPLETE */)
                {
                    Log.Write("devices: " + (ev == 0x8000 ? "arrived" : "removed"));
                    DevicesChanged?.Invoke();
                }
                break;
            }
            case 0x0006:                                // WM_ACTIVATE
                // The low word of wp is zero only when the window is being deactivated.
                if ((wp & 0xFFFF) != 0) ctl?.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);  // clicking back in restores web focus
                break;
            case 0x02E0:                                // WM_DPICHANGED
            {
                // lParam points to the rectangle Windows suggests for the new DPI, which is
                // applied unchanged.
                var r = Marshal.PtrToStructure<RECT>(lp);
                SetWindowPos(h, 0, r.left, r.top, r.right - r.left, r.bottom - r.top,
                             0x14 /* SWP_NOZORDER | SWP_NOACTIVATE */);
                return 0;
            }
            case 0x0002:                                // WM_DESTROY
                // This is the only save with now set to false, and it happens only if the window
                // was ever shown.
                if (shown) KeepPlace(now: false);
                // Posts WM_QUIT, which ends Run's message loop.
                PostQuitMessage(0);
                return 0;
        }
        return DefWindowProc(h, msg, wp, lp);
    }

    /// <summary>Open a web URL in the default browser (from link navigations and NewWindowRequested).</summary>
    private static void OpenUrl(string url)
    {
        // Only absolute https URLs are opened. Anything else, http and file links included, is
        // dropped without notice, as is a failure to start the browser.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>File or folder picker.</summary>
    public string? PickFile(string title, string filterName, string pattern) => Pick(title, false, filterName, pattern);
    public string? PickFolder(string title) => Pick(title, true, null, null);

    /// <summary>The shell's IFileOpenDialog.</summary>
    private string? Pick(string title, bool folder, string? filterName, string? pattern)
    {
        // Creating the coclass makes the shell dialog; finally releases it whatever the outcome.
        var d = (IFileOpenDialog)new FileOpenDialogRCW();
        try
        {
            d.GetOptions(out uint o);
            // The dialog's existing options are kept and these are added to them; FOS_PICKFOLDERS
            // is added only for a folder pick.
            d.SetOptions(o | 0x40 /* FOS_FORCEFILESYSTEM */ | (folder ? 0x20u /* FOS_PICKFOLDERS */ : 0u) | 0x1000 /* FOS_FILEMUSTEXIST */);
            d.SetTitle(title);
            // The given filter comes first, with All files as the second choice.
            if (!folder && filterName is not null)
                d.SetFileTypes(2, new[] { new COMDLG_FILTERSPEC { pszName = filterName, pszSpec = pattern },
                                         new COMDLG_FILTERSPEC { pszName = "All files", pszSpec = "*.*" } });
            // Any nonzero HRESULT, whether a cancel or a failure, returns null.
            if (d.Show(hwnd) != 0 /* HRESULT_FROM_WIN32(ERROR_CANCELLED) 0x800704C7 */) return null;
            d.GetResult(out var item);
            // The file-system display name is the item's full path.
            item.GetDisplayName(0x80058000 /* SIGDN_FILESYSPATH */, out string? path);
            return path;
        }
        catch (Exception e) { Log.Write("picker: " + e.Message); return null; }
        finally { Marshal.ReleaseComObject(d); }
    }

    /// <summary>Posted continuations run on the UI thread.</summary>
    private sealed class Ctx : SynchronizationContext
    {
        private WinHost host;
        public Ctx(WinHost host) => this.host = host;
        /// <summary>
        /// Continuations are queued through Invoke and run later by the WM_RUN handler.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => host.Invoke(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => host.Invoke(() => d(state));
        /// <summary>
        /// Every copy is this same instance, since all it holds is the host.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }

    // --- Win32 --------------------------------------------------------------------

    [DllImport("user32")]
    private static extern bool EnumWindows(EnumProc f, nint l);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint h, System.Text.StringBuilder s, int n);
    [DllImport("user32")]
    private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("shcore")]
    private static extern int GetDpiForMonitor(nint hm, int type, out uint dx, out uint dy);
    [DllImport("user32")]
    private static extern uint GetDpiForWindow(nint h);
    [DllImport("user32")]
    private static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32")]
    private static extern nint SetTimer(nint h, nint id, uint ms, nint fn);
    [DllImport("user32")]
    private static extern bool KillTimer(nint h, nint id);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint RegisterDeviceNotification(nint h, ref DEV_BROADCAST_DEVICEINTERFACE f, uint flags);
    [DllImport("user32")]
    private static extern bool FlashWindowEx(ref FLASHWINFO f);
    [DllImport("user32")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX c);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint ex, string cls, string name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint p);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint h, uint m, nint w, nint l);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int GetMessage(out MSG m, nint h, uint a, uint b);
    [DllImport("user32")]
    private static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint DispatchMessage(ref MSG m);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern bool PostMessage(nint h, uint m, nint w, nint l);
    [DllImport("user32")]
    private static extern void PostQuitMessage(int c);
    [DllImport("user32")]
    private static extern bool ShowWindow(nint h, int c);
    [DllImport("user32")]
    private static extern bool UpdateWindow(nint h);
    [DllImport("user32")]
    private static extern bool IsZoomed(nint h);
    [DllImport("user32")]
    private static extern bool IsIconic(nint h);
    [DllImport("user32")]
    private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32")]
    private static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int hh, uint f);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint LoadCursor(nint i, int id);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint LoadIcon(nint i, nint id);
    [DllImport("user32")]
    private static extern uint GetDpiForSystem();
    [DllImport("user32")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("user32", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint h, int i);
    [DllImport("user32", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint h, int i, nint v);
    [DllImport("user32")]
    private static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);
    [DllImport("user32")]
    private static extern bool SetProcessDpiAwarenessContext(nint v);
    [DllImport("user32")]
    private static extern bool SystemParametersInfo(uint a, uint b, ref RECT r, uint c);
    [DllImport("user32")]
    private static extern nint MonitorFromWindow(nint h, uint f);
    [DllImport("user32")]
    private static extern bool GetMonitorInfo(nint m, ref MONITORINFO i);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint h, string t, string c, uint f);
    [DllImport("gdi32")]
    private static extern nint CreateSolidBrush(uint c);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? n);
    [DllImport("dwmapi")]
    private static extern int DwmExtendFrameIntoClientArea(nint h, ref MARGINS m);
    [DllImport("dwmapi")]
    private static extern int DwmSetWindowAttribute(nint h, int a, ref int v, int s);

    /// <summary>
    /// The window procedure's signature; the live instance is kept in the proc field.
    /// </summary>
    private delegate nint WndProc(nint h, uint m, nint w, nint l);
    private delegate bool EnumProc(nint h, nint l);
    /// <summary>
    /// Callback for EnumDisplayMonitors; Monitors only uses the monitor handle.
    /// </summary>
    private delegate bool MonitorEnumProc(nint hm, nint hdc, nint rect, nint data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct COMDLG_FILTERSPEC
    {
        public string? pszName;
        public string? pszSpec;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEV_BROADCAST_DEVICEINTERFACE
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        public Guid dbcc_classguid;
        /// <summary>
        /// Stands for the first character of the native variable-length name array.
        /// </summary>
        public short dbcc_name;
    }

    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    private struct MARGINS
    {
        public int cxLeftWidth;
        public int cxRightWidth;
        public int cyTopHeight;
        public int cyBottomHeight;
    }

    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
    }

    private struct NCCALCSIZE_PARAMS
    {
        /// <summary>
        /// On input, rgrc0 is the proposed window rectangle; whatever WM_NCCALCSIZE leaves in it
        /// becomes the client area.
        /// </summary>
        public RECT rgrc0;
        public RECT rgrc1;
        public RECT rgrc2;
        public nint lppos;
    }

    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        /// <summary>
        /// Marshalled as a function pointer to the delegate, which is why the delegate must outlive
        /// the window.
        /// </summary>
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [ComImport]
    [Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// Methods are declared in the native slot order, starting with Show after IUnknown. Calls
        /// go by position, so none may be moved or removed. PreserveSig makes Show return its
        /// HRESULT instead of throwing, so Pick can treat a cancel as a plain null.
        /// </summary>
        [PreserveSig]
        int Show(nint parent);
        void SetFileTypes(uint n, [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] specs);
        void SetFileTypeIndex(uint i);
        void GetFileTypeIndex(out uint i);
        void Advise();
        void Unadvise();
        void SetOptions(uint o);
        void GetOptions(out uint o);
        void SetDefaultFolder(IShellItem i);
        void SetFolder(IShellItem i);
        void GetFolder(out IShellItem i);
        void GetCurrentSelection(out IShellItem i);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string n);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string n);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string t);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string t);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string t);
        void GetResult(out IShellItem i);
        void AddPlace(IShellItem i, int fdap);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string e);
        void Close(int hr);
        void SetClientGuid(ref Guid g);
        void ClearClientData();
        void SetFilter(nint f);
        void GetResults(out nint e);
        void GetSelectedItems(out nint e);
    }

    /// <summary>The shell's FileOpenDialog coclass: creating one makes the dialog that Pick casts to IFileOpenDialog.</summary>
    [ComImport]
    [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialogRCW
    {
    }

    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler();
        void GetParent();
        /// <summary>
        /// The third slot after IUnknown; the two declarations before it keep its position.
        /// </summary>
        void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes();
        void Compare();
    }
}
