/*
 * Hosts the web dashboard in a WebView2 control inside a window with a tray icon, and bridges it
 * to desktop features. The constructor restores saved window bounds. InitAsync then runs on Load:
 * it prepares the view, opens the start link or the last guild page, and may reopen the overlay.
 * Prepare sets up a WebView2 with the shared environment, the injected bridge script and the
 * navigation rules, and messages from the page come back through OnPageMessage. Global keys post
 * messages to the overlay when it is visible and ready, otherwise to the main page, and the shared
 * settings object is saved right after most changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace CountyControl;

sealed class MainForm : Form
{
    public const string SiteUrl = "https://cc.taltevia.example";
    const string UpdateManifest = "https://taltevia-info.example/downloads/countycontrol-windows.json";
    static readonly Color Bg = Color.FromArgb(11, 11, 12);
    public static readonly string Version = typeof(MainForm).Assembly.GetName().Version is { } v ? v.ToString(3) : "1.0.0";

    readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Bg };
    readonly Settings settings = Settings.Load();
    /// <summary>
    /// Smoke mode, set by CC_SMOKE=1, logs each finished navigation and skips the update check.
    /// </summary>
    readonly bool smoke = Environment.GetEnvironmentVariable("CC_SMOKE") == "1";
    readonly KeyHook keys = new();
    readonly NotifyIcon tray = new();
    OverlayForm? overlay;
    string? startLink;
    CoreWebView2Environment? env;
    GameCapture? capture;
    /// <summary>
    /// Shown in place of the sign-in start page when a script, not the user, navigates there;
    /// clicking its link is user-initiated and so starts the browser sign-in.
    /// </summary>
    const string SignInPage = "<!doctype html><meta charset=utf-8><style>body{margin:0;height:100vh;display:grid;place-items:center;background:#0b0b0c;color:#ededef;font:15px/1.5 'Segoe UI',system-ui,sans-serif}main{max-width:380px;padding:24px;text-align:center}p{color:#a1a1aa}a{display:inline-block;margin-top:14px;padding:10px 18px;border-radius:8px;background:#ededef;color:#0b0b0c;text-decoration:none;font-weight:600}</style><main><h2>Sign in to County Control</h2><p>Discord opens in your browser. Approve County Control there and you come straight back here.</p><a href=\"https://countycontrol.taltevia-info.example/start?mode=dash\">Sign in with Discord</a></main>";
    /// <summary>
    /// Holds the bridge script text, read from the embedded resource on the first Prepare call and
    /// reused for every later view.
    /// </summary>
    string bridge = "";

    public MainForm(string? link)
    {
        // Kept until InitAsync, because HandleLink does nothing while the WebView2 core is still
        // null.
        startLink = link;
        Text = "County Control";
        BackColor = Bg;
        MinimumSize = new Size(900, 600);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1440, 900);
        // Saved bounds are reused only if they overlap some screen's working area, so a window
        // last placed on a monitor that is no longer attached opens centred instead.
        if (settings.Bounds is { } b && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(b)))
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = b;
            if (settings.Maximized) WindowState = FormWindowState.Maximized;
        }
        Controls.Add(web);
        keys.Key += OnGlobalKey;
        BuildTray();
        Load += async (_, _) => await InitAsync();
        FormClosing += (_, _) =>
        {
            settings.Maximized = WindowState == FormWindowState.Maximized;
            // RestoreBounds holds the normal-state rectangle while the window is maximized or
            // minimized, so the next start restores a usable size.
            settings.Bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.OverlayOpen = overlay?.Visible == true;
            if (overlay != null) settings.OverlayBounds = overlay.Bounds;
            settings.Save();
            keys.Dispose();
            tray.Visible = false;
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs on every handle creation, since a recreated window handle does not carry over the
        // title bar attributes.
        NativeMethods.DarkTitle(Handle);
    }

    void ShowMain()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    public async Task<CoreWebView2Environment> Env()
    {
        // One environment is created and shared by every view prepared here, so all of them use
        // the same profile folder under Settings.Dir.
        if (env != null) return env;
        // These switches keep timers, rendering and autoplayed audio running while the window is
        // hidden or covered.
        var opts = new CoreWebView2EnvironmentOptions(
            "--disable-background-timer-throttling --disable-renderer-backgrounding "
            + "--disable-backgrounding-occluded-windows --autoplay-policy=no-user-gesture-required");
        env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Settings.Dir, "WebView2"), opts);
        return env;
    }

    public async Task Prepare(WebView2 view)
    {
        await view.EnsureCoreWebView2Async(await Env());
        var core = view.CoreWebView2;
        core.Settings.UserAgent += " CountyControlWindows/" + Version;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = Debugger.IsAttached;
        core.Settings.IsPasswordAutosaveEnabled = false;
        // The resource is read once, and __VERSION__ in it is replaced with the running version
        // before injection.
        if (bridge == "")
        {
            using var s = typeof(MainForm).Assembly.GetManifestResourceStream("bridge.js")!;
            using var r = new StreamReader(s);
            bridge = (await r.ReadToEndAsync()).Replace("__VERSION__", Version);
        }
        // Injected into every document the view creates, including after navigations and reloads.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(bridge);
        core.PermissionRequested += (_, e) =>
        {
            // Only pages on the two app hosts are answered; their microphone and notification
            // requests are granted, and any other request keeps its default handling.
            if (!IsOurs(e.Uri)) return;
            if (e.PermissionKind == CoreWebView2PermissionKind.Microphone
                || e.PermissionKind == CoreWebView2PermissionKind.Notifications)
                e.State = CoreWebView2PermissionState.Allow;
        };
        core.NavigationStarting += (sender, e) =>
        {
            // Unparseable targets are cancelled outright; about and data pages, and https pages on
            // the app hosts, load in place, and every other navigation is cancelled and may be
            // handed elsewhere below.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) { e.Cancel = true; return; }
            if (u.Scheme is "about" or "data" || IsInApp(u)) return;
            e.Cancel = true;
            if (u.Host.Equals("countycontrol.taltevia-info.example", StringComparison.OrdinalIgnoreCase) && u.AbsolutePath == "/start")
            {
                // A click on the sign-in link starts the browser flow, while a scripted redirect
                // there shows the local sign-in page instead, whose button then arrives here as a
                // click.
                if (e.IsUserInitiated) StartBrowserSignIn();
                else ((CoreWebView2)sender!).NavigateToString(SignInPage);
            }
            else if (e.IsUserInitiated || u.Scheme == "https") OpenExternal(e.Uri);
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Popups never open a second window: in-app targets replace the current page, and
            // everything else goes to the default browser.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && IsInApp(u)) core.Navigate(e.Uri);
            else OpenExternal(e.Uri);
        };
        core.WebMessageReceived += (src, e) => OnPageMessage((CoreWebView2)src, e);
        core.ProcessFailed += (_, e) =>
        {
            // A crashed or hung renderer is reloaded in the same view; other process failures are
            // left alone.
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) core.Reload();
        };
    }

    static bool IsOurs(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && (u.Host.Equals("cc.taltevia-info.example", StringComparison.OrdinalIgnoreCase)
            || u.Host.Equals("cc.taltevia.example", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Requires https, so an http link to an app host is treated as external.
    /// </summary>
    static bool IsInApp(Uri u) => u.Scheme == "https" && IsOurs(u.ToString());

    static void OpenExternal(string url)
    {
        // Only http and https are handed to the shell; other schemes, and any failure to start the
        // browser, are dropped silently.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    async Task InitAsync()
    {
        try { await Prepare(web); }
        catch (WebView2RuntimeNotFoundException)
        {
            // The form cannot work without the runtime, so after offering the download page it
            // closes.
            if (MessageBox.Show(this, "County Control needs Microsoft Edge WebView2, which comes with Windows 11 and most Windows 10 PCs. Open the download page?",
                "County Control", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            Close();
            return;
        }
        var core = web.CoreWebView2;
        // Each source change records the guild id from the URL, so the next start can reopen that
        // guild.
        core.SourceChanged += (_, _) => NoteGuild(core.Source);
        core.NavigationCompleted += (_, e) => { if (smoke) Settings.Log($"finished {core.Source} ok={e.IsSuccess}"); };
        // A start link takes precedence; otherwise guild 123456 opens /dashboard/#/g/123456/cad,
        // or the dashboard home opens when no guild is saved.
        if (startLink != null) HandleLink(startLink);
        else core.Navigate(settings.Guild != null ? $"{SiteUrl}/dashboard/#/g/{settings.Guild}/cad" : $"{SiteUrl}/dashboard/");
        startLink = null;
        // Reopens the overlay if it was open when the form last closed.
        if (settings.OverlayOpen) await ToggleOverlay(true);
        if (!keys.Active)
            tray.ShowBalloonTip(6000, "Keys are off", "Windows did not let County Control listen for keys. Push-to-talk works inside the window only.", ToolTipIcon.Warning);
        // Fire-and-forget; CheckForUpdateAsync catches its own errors.
        if (!smoke) _ = CheckForUpdateAsync();
    }

    void StartBrowserSignIn()
    {
        // 32 random bytes become a 64-character hex verifier, stored before the browser opens so
        // HandleLink can pair it with the returned code. Only the SHA-256 of the verifier's ASCII
        // text, also 64 hex characters, is sent out here.
        var raw = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
        var verifier = Hex(raw);
        settings.SigninVerifier = verifier;
        settings.Save();
        string challenge;
        using (var sha = SHA256.Create()) challenge = Hex(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        OpenExternal("https://cc.taltevia.example/api/auth/app-start?c=" + challenge);
        tray.ShowBalloonTip(8000, "Sign in in your browser", "Approve County Control in Discord. Your browser then sends you back here.", ToolTipIcon.Info);
    }

    static string Hex(byte[] b) => string.Concat(b.Select(x => x.ToString("x2")));

    public void HandleLink(string link)
    {
        ShowMain();
        var m = Regex.Match(link ?? "", @"^countycontrol://auth/?\?code=([0-9a-f]{64})$", RegexOptions.IgnoreCase);
        // Without a stored verifier nothing happens, so a second use of a link is dropped; a null
        // core also returns early, before the verifier is consumed.
        if (!m.Success || settings.SigninVerifier is not { } verifier || web.CoreWebView2 == null) return;
        // The verifier is cleared and saved before navigating, so each sign-in attempt can be
        // completed only once.
        settings.SigninVerifier = null;
        settings.Save();
        web.CoreWebView2.Navigate(SiteUrl + "/api/auth/app?code=" + m.Groups[1].Value.ToLowerInvariant() + "&verifier=" + verifier);
    }

    void NoteGuild(string? url)
    {
        // For example, a source ending in #/g/123456789012345678/cad yields that id; ids outside 5
        // to 25 digits, or without a following slash, are ignored.
        var m = Regex.Match(url ?? "", @"#/g/(\d{5,25})/");
        if (!m.Success || m.Groups[1].Value == settings.Guild) return;
        settings.Guild = m.Groups[1].Value;
        settings.Save();
        // A visible overlay is switched to the new guild at once.
        if (overlay?.Visible == true) overlay.Show(settings.Guild);
    }

    void OnPageMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
    {
        Dictionary<string, object>? msg;
        // Malformed JSON is ignored; messages are dispatched on their string t field, and unknown
        // values fall through the switch.
        try { msg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
        catch { return; }
        var t = msg != null && msg.TryGetValue("t", out var tv) ? tv as string : null;
        switch (t)
        {
            case "overlay": _ = ToggleOverlay(true); break;
            case "minimize": overlay?.Minimize(); break;
            case "drag": overlay?.BeginDrag(); break;
            case "keys": ShowKeys(); break;
            case "bodycam":
                // Any running capture is stopped first, so a bodycam message whose on value is not
                // true just turns capture off.
                capture?.Dispose();
                capture = null;
                if (msg!.TryGetValue("on", out var on) && on is true)
                {
                    // The length limit is raised because frame messages carry base64 image data
                    // that can exceed the serializer's default limit.
                    var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    // Capture callbacks are marshalled onto the UI thread with BeginInvoke, as
                    // WebView2 calls require, and reply to the view that sent the request rather
                    // than going through the form-wide Send.
                    void Send(object detail) => BeginInvoke(() =>
                    {
                        try { from.PostWebMessageAsJson(ser.Serialize(new { detail })); } catch { }
                    });
                    capture = new GameCapture(b64 => Send(new { type = "frame", data = b64 }),
                        error => { capture = null; Send(new { type = "bodycam-error", message = error }); });
                    capture.Start();
                }
                break;
        }
    }

    async Task ToggleOverlay(bool? show = null)
    {
        // With no argument the overlay toggles, and a visible or minimized overlay counts as shown
        // and gets hidden; passing true always shows it.
        bool want = show ?? !(overlay?.Visible == true || overlay?.Minimized == true);
        if (!want) { overlay?.HideAll(); return; }
        if (overlay == null)
        {
            overlay = new OverlayForm(this, settings);
            // Closing the overlay saves its bounds and drops the reference, so the next show
            // builds a fresh one.
            overlay.FormClosed += (_, _) => { settings.OverlayBounds = overlay?.Bounds; overlay = null; settings.Save(); };
            await overlay.Init();
        }
        overlay.Show(settings.Guild);
    }

    void OnGlobalKey(Keys k, bool isDown)
    {
        // The hook callback only queues work; the key checks run later on the UI thread.
        var key = (int)k;
        BeginInvoke(new Action(async () =>
        {
            // Push-to-talk reports both press and release. The other actions fire only on press,
            // and the else-if chain runs at most one of them per key, checking the overlay key
            // first. A panic key of 0 counts as unset.
            if (key == settings.PttKey) Send(new { t = "ptt", down = isDown });
            if (!isDown) return;
            if (key == settings.OverlayKey) await ToggleOverlay();
            else if (key == settings.BodycamKey) Send(new { t = "bodycam" });
            else if (key == settings.ClipKey) Send(new { t = "clip" });
            else if (key == settings.PanicKey && settings.PanicKey != 0) Send(new { t = "panic" });
        }));
    }

    void Send(object detail)
    {
        var json = new JavaScriptSerializer().Serialize(new { detail });
        // Messages go to the overlay only when it is both visible and ready, otherwise to the main
        // page; a missing core or a failed post drops the message.
        CoreWebView2? target = overlay is { Visible: true, Ready: true } o ? o.Core : web.CoreWebView2;
        try { target?.PostWebMessageAsJson(json); } catch { }
    }

    void BuildTray()
    {
        tray.Icon = Icon;
        tray.Text = "County Control";
        tray.Visible = true;
        tray.DoubleClick += (_, _) => ShowMain();
        var menu = new ContextMenuStrip();
        // The menu is rebuilt at each opening, so the overlay key name and the opacity check mark
        // reflect the current settings.
        menu.Opening += (_, e) =>
        {
            // An empty strip starts its opening cancelled; the items come just below.
            e.Cancel = false;
            menu.Items.Clear();
            menu.Items.Add("Open County Control", null, (_, _) => ShowMain());
            menu.Items.Add("MDT overlay (" + Settings.KeyName(settings.OverlayKey) + ")", null,
                async (_, _) => await ToggleOverlay());
            var op = new ToolStripMenuItem("Overlay opacity");
            // Picking a level saves it and reapplies it to an existing overlay, and the current
            // level is shown checked.
            foreach (var v in new[] { 100, 92, 85, 75, 60 })
                op.DropDownItems.Add(new ToolStripMenuItem($"{v}%", null, (_, _) =>
                { settings.OverlayOpacity = v; settings.Save(); overlay?.ApplyOpacity(); }) { Checked = settings.OverlayOpacity == v });
            menu.Items.Add(op);
            var sz = new ToolStripMenuItem("MDT size");
            // Size presets act only on an existing overlay and are not saved here.
            foreach (var (name, w, h) in new[] { ("Small", 760, 500), ("Medium", 900, 600), ("Large", 1100, 720) })
                sz.DropDownItems.Add(name, null, (_, _) => overlay?.SetSize(w, h));
            menu.Items.Add(sz);
            menu.Items.Add("Keys…", null, (_, _) => ShowKeys());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit", null, (_, _) => Close());
        };
        tray.ContextMenuStrip = menu;
    }

    void ShowKeys()
    {
        // The dialog is modal, and settings are saved after it closes whatever the result.
        using var f = new KeysForm(settings, keys);
        f.ShowDialog(this);
        settings.Save();
    }

    async Task CheckForUpdateAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var json = await http.GetStringAsync(UpdateManifest);
            var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            // The manifest must hold a string version and an https url, otherwise the check ends
            // silently, as it does on any network, timeout or parse failure.
            if (m == null || !m.TryGetValue("version", out var vo) || vo is not string version
                || !m.TryGetValue("url", out var uo) || uo is not string url || !url.StartsWith("https://", StringComparison.Ordinal)) return;
            // A skipped version is never offered again, though a later one still is.
            if (!IsNewer(version, Version) || settings.SkippedVersion == version) return;
            var pick = MessageBox.Show(this, $"County Control {version} is available. You have {Version}.\n\nDownload it now? (No skips this version.)",
                "County Control update", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
            // Yes opens the download and No records the skip; Cancel changes nothing, so the
            // prompt returns on the next start.
            if (pick == DialogResult.Yes) OpenExternal(url);
            else if (pick == DialogResult.No) { settings.SkippedVersion = version; settings.Save(); }
        }
        catch { }
    }

    static bool IsNewer(string a, string b)
    {
        // Missing or non-numeric parts count as 0, so 1.2 against 1.2.0 returns false, while
        // 1.10.0 beats 1.9.5 because 10 > 9 in the second part.
        int[] Parse(string v) => v.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        var pa = Parse(a);
        var pb = Parse(b);
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }
}
