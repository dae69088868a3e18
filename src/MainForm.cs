/*
 * Hosts a single website inside a WebView2 control in a window that remembers its size, position
 * and language. Navigations stay inside the control only for the site's own hosts. Every other
 * link is handed to the system shell, and failed loads swap in a bundled offline page. A tray icon
 * offers a menu, shows one quote from a rotating list every 20 seconds, and announces newer
 * releases. When a self-test path is given, the form drives the page with scripts, saves a
 * screenshot and a JSON report, sets ExitCode and closes itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calnenia
{
    /// <summary>
    /// Init runs on Load and wires the browser events, which then drive the splash, the offline
    /// page, language sync and the self-test; the timer and tray menu run independently on the UI
    /// thread.
    /// </summary>
    internal sealed class MainForm : Form
    {
        readonly WebView2 web = new WebView2();
        readonly Panel splash = new Panel();
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Each tick shows the next quote that has a price, so the tray text changes about every 20
        /// seconds.
        /// </summary>
        readonly System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 20000 };
        readonly string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnenia");
        readonly string selftest, start;
        /// <summary>
        /// Every URL passed to OpenExternal is recorded here, even in test mode, and self-test
        /// capture errors are added too; the report lists them all.
        /// </summary>
        readonly List<string> external = new List<string>();
        /// <summary>
        /// lastSiteUrl is the last successfully loaded site page, used by the offline page's retry;
        /// quotesJson is the cached bulk quote file.
        /// </summary>
        string lastSiteUrl, updateUrl, trayPrice = "", quotesJson;
        /// <summary>
        /// offlineShown blocks page-title updates while the offline page is showing; firstLoadDone
        /// makes the self-test start only once.
        /// </summary>
        bool offlineShown, firstLoadDone, testing;
        /// <summary>
        /// Starts at -1 so the first rotation tries index 0.
        /// </summary>
        int rotAt = -1;
        /// <summary>
        /// MinValue makes the first RefreshPrice fetch the quote file.
        /// </summary>
        DateTime quotesAt = DateTime.MinValue;
        public int ExitCode { get; private set; }
        static readonly Color Bg = Color.FromArgb(0x0a, 0x0a, 0x0a);
        /// <summary>
        /// One client is shared by all requests, and any request is abandoned after 20 seconds.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        const string SiteUrl = "https://calnenia.net/";

        /// <summary>
        /// selftest is the screenshot path, and null means normal use; start, when not null,
        /// replaces the default first URL.
        /// </summary>
        public MainForm(string selftest, string start)
        {
            this.selftest = selftest;
            this.start = start;
            Text = "Calnenia";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Bg;
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 820);
            // The folder must exist before the settings file and the WebView2 user data folder are
            // placed in it.
            Directory.CreateDirectory(dataDir);
            // Settings are loaded before any controls exist, so saved bounds and maximized state
            // apply before the form is first shown.
            LoadSettings();

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Bg;
            Controls.Add(web);

            splash.Dock = DockStyle.Fill;
            splash.BackColor = Bg;
            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(132, 132), BackColor = Bg };
            // The bitmap is copied so the image does not depend on the resource stream, which is
            // disposed here.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                if (s != null) using (var img = Image.FromStream(s)) logo.Image = new Bitmap(img);
            var name = new Label { Text = "calnenia.net", ForeColor = Color.FromArgb(0xa8, 0xa4, 0x9c),
                BackColor = Bg, AutoSize = true, Font = new Font("Segoe UI", 11) };
            splash.Controls.Add(logo); splash.Controls.Add(name);
            // Keeps the logo centred, 24 px above the middle, with the caption 14 px below it.
            splash.Resize += (o, e) =>
            {
                logo.Location = new Point((splash.Width - logo.Width) / 2, (splash.Height - logo.Height) / 2 - 24);
                name.Location = new Point((splash.Width - name.Width) / 2, logo.Bottom + 14);
            };
            // The splash is added after the browser and brought to the front, so it covers the
            // blank control until HideSplash runs.
            Controls.Add(splash);
            splash.BringToFront();

            BuildTray();
            ticker.Tick += async (o, e) => await RefreshPrice();
            Load += async (o, e) => await Init();
            FormClosing += (o, e) =>
            {
                // The self-test never saves settings, so test runs leave the user's saved window
                // layout unchanged.
                if (selftest == null) SaveSettings();
                // The icon is hidden before disposal so it does not stay in the notification area.
                tray.Visible = false; tray.Dispose();
            };
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Native.DarkFrame(Handle); }
        // Mono raises Shown even when Load has already closed the form (no WebView2 runtime), so a
        // disposed form is left alone there.
        protected override void OnShown(EventArgs e) { base.OnShown(e); if (!IsDisposed) Native.DarkFrame(Handle); }
        protected override void WndProc(ref Message m)
        {
            // When the window receives Native.WM_SHOWME it is restored and raised, then the
            // message goes on to normal handling.
            if (m.Msg == Native.WM_SHOWME) BringBack();
            base.WndProc(ref m);
        }
        void BringBack()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show(); Activate(); BringToFront();
        }

        /// <summary>
        /// Order matters: the runtime is checked, the environment created, settings and handlers
        /// set, and only then is the first page requested.
        /// </summary>
        async Task Init()
        {
            string rt = null;
            try { rt = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
            // With no runtime, a normal run shows a notice and opens the download page before
            // closing; a self-test run reports exit code 3 instead.
            if (string.IsNullOrEmpty(rt))
            {
                if (selftest != null) { Report("webview2 runtime missing"); ExitCode = 3; Close(); return; }
                MessageBox.Show(this, S.Get("wv2"), "Calnenia", MessageBoxButtons.OK, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1, S.Rtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);
                OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
                Close(); return;
            }
            // Browser profile data such as cookies and cache is kept under the app's local data
            // folder.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDir, "WebView2"));
            await web.EnsureCoreWebView2Async(env);
            var c = web.CoreWebView2;
            // The suffix lets the site tell app traffic apart, and the self-test checks that it is
            // present.
            c.Settings.UserAgent = c.Settings.UserAgent + " CalneniaWin/" + Program.Version;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.IsPasswordAutosaveEnabled = false;
            c.Settings.IsGeneralAutofillEnabled = false;
            c.Settings.IsZoomControlEnabled = true;

            c.NavigationStarting += OnNavigationStarting;
            c.NewWindowRequested += OnNewWindow;
            c.NavigationCompleted += OnNavigationCompleted;
            c.DocumentTitleChanged += (o, e) =>
            {
                string t = c.DocumentTitle;
                // Site titles without the site name get it appended; while the offline page is up,
                // the title stays fixed.
                if (!string.IsNullOrWhiteSpace(t) && !offlineShown)
                    Text = t.Contains("calnenia") ? t : t + " — calnenia.net";
            };
            c.WebMessageReceived += (o, e) =>
            {
                string m = null; try { m = e.TryGetWebMessageAsString(); } catch { }
                // The offline page posts "retry", which reloads the last good site page or the
                // home page.
                if (m == "retry") c.Navigate(lastSiteUrl ?? SiteUrl);
            };
            c.ProcessFailed += (o, e) => { try { c.Reload(); } catch { } };
            c.PermissionRequested += (o, e) =>
            {
                // Only these four kinds are denied; other permission requests keep WebView2's
                // default handling.
                switch (e.PermissionKind)
                {
                    case CoreWebView2PermissionKind.Microphone:
                    case CoreWebView2PermissionKind.Camera:
                    case CoreWebView2PermissionKind.Geolocation:
                    case CoreWebView2PermissionKind.OtherSensors: e.State = CoreWebView2PermissionState.Deny; break;
                }
            };
            if (selftest != null)
            {
                testing = true;
                // If the self-test has not finished within two minutes, it fails with exit code 2.
                var guard = new System.Windows.Forms.Timer { Interval = 120000 };
                guard.Tick += (o, e) => { guard.Stop(); Report("timed out"); ExitCode = 2; Close(); };
                guard.Start();
            }
            c.Navigate(start ?? (SiteUrl + "?source=windows"));
            ticker.Start();
            RefreshPrice();
            // The update check runs silently 20 seconds after start, and never during a self-test.
            if (selftest == null)
            {
                await Task.Delay(20000);
                await CheckUpdate(false);
            }
        }

        /// <summary>
        /// Accepts only http or https URLs whose host is the site domain or a subdomain of it; the
        /// leading dot means a host that merely ends with the same letters is rejected.
        /// </summary>
        public static bool IsSite(string url)
        {
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return false;
            string h = u.Host.ToLowerInvariant();
            return h == "calnenia.net" || h.EndsWith(".calnenia.net");
        }

        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            string u = e.Uri ?? "";
            // Inline content such as the offline page goes ahead unchanged.
            if (u.StartsWith("about:") || u.StartsWith("data:")) return;
            if (IsSite(u))
            {
                // The new page's title arrives before its load completes, so the offline page's
                // hold on the title ends here.
                offlineShown = false;
                if (u.StartsWith("http://")) { e.Cancel = true; web.CoreWebView2.Navigate("https://" + u.Substring(7)); }
                return;
            }
            // Anything that is not the site never loads in the control and goes to the shell
            // instead.
            e.Cancel = true;
            OpenExternal(u);
        }

        void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled stops WebView2 from opening its own popup window.
            e.Handled = true;
            if (IsSite(e.Uri)) web.CoreWebView2.Navigate(e.Uri.Replace("http://", "https://"));
            else OpenExternal(e.Uri);
        }

        void OpenExternal(string url)
        {
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            // A plain-http site URL is rebuilt as https before it goes to the system browser.
            if (u.Scheme == Uri.UriSchemeHttp && IsSite(url))
                u = new Uri("https://" + u.Host + u.PathAndQuery + u.Fragment);
            // Only these four schemes are launched; file and other schemes are dropped without
            // being recorded.
            if (Array.IndexOf(new[] { "https", "http", "tg", "mailto" }, u.Scheme) < 0) return;
            external.Add(u.AbsoluteUri);
            // In test mode the URL is recorded but not opened, so the self-test can check
            // hand-offs without launching anything.
            if (testing) return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            var c = web.CoreWebView2;
            // A cancelled navigation, such as one stopped by OnNavigationStarting, does not count
            // as offline; any other failure shows the offline page.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                ShowOffline();
                HideSplash();
                if (testing) { Report("offline: " + e.WebErrorStatus); ExitCode = 4; Close(); }
                return;
            }
            if (!e.IsSuccess) return;
            // Only site pages become the retry target and clear the offline flag, so the offline
            // page itself never overwrites lastSiteUrl.
            if (IsSite(c.Source)) { lastSiteUrl = c.Source; offlineShown = false; }
            HideSplash();
            await SyncLanguage();
            // The flag is set before awaiting so later completions during the test's own
            // navigations do not start another run.
            if (testing && !firstLoadDone && IsSite(c.Source))
            {
                firstLoadDone = true;
                await RunSelfTest();
            }
            firstLoadDone = true;
        }

        void HideSplash()
        {
            if (!splash.Visible) return;
            splash.Visible = false;
            web.Focus();
        }

        void ShowOffline()
        {
            offlineShown = true;
            string html;
            // The page is read from an embedded resource, and its placeholders are filled before
            // it is shown.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("offline.html"))
            using (var r = new StreamReader(s, Encoding.UTF8)) html = r.ReadToEnd();
            string logo = "";
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            using (var ms = new MemoryStream()) { s.CopyTo(ms); logo = Convert.ToBase64String(ms.ToArray()); }
            html = html.Replace("{{LOGO}}", logo)
                .Replace("{{TITLE}}", S.Get("offTitle")).Replace("{{RETRY}}", S.Get("retry"));
            Text = "Calnenia";
            web.CoreWebView2.NavigateToString(html);
        }

        async Task SyncLanguage()
        {
            try
            {
                string js = await web.CoreWebView2.ExecuteScriptAsync(
                    "(function(){try{return localStorage.getItem('ek_ar')==='1'?'ar':(localStorage.getItem('ck_lang')||document.documentElement.lang||'fa')}catch(e){return ''}})()");
                // ExecuteScriptAsync returns JSON, so a string result arrives wrapped in quotes
                // that are trimmed here.
                string l = S.Known((js ?? "").Trim('"'));
                // The tray menu is rebuilt only when S.Known accepts the value and it differs from
                // S.Lang.
                if (l != null && l != S.Lang) { S.Lang = l; BuildTray(); }
            }
            catch { }
        }

        /// <summary>
        /// Called once at startup and again after each language change; every call builds a new
        /// menu.
        /// </summary>
        void BuildTray()
        {
            var menu = new ContextMenuStrip { RightToLeft = S.Rtl ? RightToLeft.Yes : RightToLeft.No, ShowImageMargin = false };
            menu.Items.Add(S.Get("open"), null, (o, e) => BringBack());
            menu.Items.Add(S.Get("home"), null, (o, e) => { BringBack(); web.CoreWebView2?.Navigate(SiteUrl); });
            menu.Items.Add(S.Get("reload"), null, (o, e) => { BringBack(); web.CoreWebView2?.Reload(); });
            menu.Items.Add(S.Get("inBrowser"), null, (o, e) => OpenExternal(web.CoreWebView2?.Source ?? SiteUrl));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(S.Get("update"), null, async (o, e) => await CheckUpdate(true));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(S.Get("exit"), null, (o, e) => Close());
            // The new menu is attached before the old one is disposed, so the icon always has a
            // live menu.
            var old = tray.ContextMenuStrip; tray.ContextMenuStrip = menu; old?.Dispose();
            tray.Icon = Icon ?? SystemIcons.Application;
            tray.Text = string.IsNullOrEmpty(trayPrice) ? "Calnenia — calnenia.net" : trayPrice;
            tray.Visible = true;
            // Removing before adding keeps repeated BuildTray calls from attaching the handlers
            // more than once.
            tray.MouseClick -= TrayClick; tray.MouseClick += TrayClick;
            tray.BalloonTipClicked -= BalloonClick; tray.BalloonTipClicked += BalloonClick;
        }
        void TrayClick(object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) BringBack(); }
        void BalloonClick(object o, EventArgs e) { if (updateUrl != null) OpenExternal(updateUrl); }

        /// <summary>
        /// Each entry holds a symbol, a kind code and a display name; "c" entries try the live
        /// ticker first, "f" and "i" show no dollar sign.
        /// </summary>
        readonly static string[][] Rot = new[] {
            new[]{"BTC","c","BTC"}, new[]{"GOLD","m","Gold"}, new[]{"EURUSD","f","EUR/USD"},
            new[]{"NDX","i","Nasdaq 100"}, new[]{"ETH","c","ETH"}, new[]{"SILVER","m","Silver"},
            new[]{"AAPL","s","Apple"}, new[]{"NVDA","s","Nvidia"}, new[]{"SPX","i","S&P 500"},
            new[]{"SOL","c","SOL"}, new[]{"GBPUSD","f","GBP/USD"}, new[]{"MSFT","s","Microsoft"},
            new[]{"TSLA","s","Tesla"}, new[]{"USDJPY","f","USD/JPY"}, new[]{"AMZN","s","Amazon"},
            new[]{"GOOGL","s","Google"}, new[]{"META","s","Meta"}
        };

        async Task RefreshPrice()
        {
            try
            {
                // The bulk quote file is refetched at most every 10 minutes and reused between
                // ticks.
                if (quotesJson == null || DateTime.UtcNow - quotesAt > TimeSpan.FromMinutes(10))
                {
                    try
                    {
                        // Ticks / 600000000 counts whole minutes, and dividing by 10 changes the
                        // query value only every 10 minutes, so caches can serve it within that
                        // window.
                        quotesJson = await Http.GetStringAsync(SiteUrl + "data/quotes.json?v=" + (DateTime.UtcNow.Ticks / 600000000 / 10));
                        quotesAt = DateTime.UtcNow;
                    }
                    catch { quotesAt = DateTime.UtcNow.AddMinutes(-7); }
                }
                for (int i = 0; i < Rot.Length; i++)
                {
                    // Starting after the last shown entry wraps around the list: with rotAt 16 and
                    // 17 entries, the first candidate is index 0.
                    var it = Rot[(rotAt + 1 + i) % Rot.Length];
                    double last = 0, prev = 0; int dg = 2;
                    if (it[1] == "c")
                    {
                        try
                        {
                            // Live crypto prices come from a public 24-hour ticker quoted in USDT;
                            // on failure or a zero price, the bulk quote file is used.
                            var j = await Http.GetStringAsync("https://data-api.binance.vision/api/v3/ticker/24hr?symbol=" + it[0] + "USDT&type=MINI");
                            last = Num(j, "lastPrice"); prev = Num(j, "openPrice");
                        }
                        catch { }
                        if (!(last > 0)) Quote(it[0], out last, out prev, out dg);
                        // Crypto digits always follow magnitude, replacing any digit count from
                        // Quote: 65000 shows as 65,000, and 2.5 shows as 2.50.
                        dg = last >= 1000 ? 0 : 2;
                    }
                    else Quote(it[0], out last, out prev, out dg);
                    // Entries with no positive price are skipped, and rotAt moves only when
                    // something is shown; if every entry fails, the tray text is left unchanged.
                    if (last > 0)
                    {
                        rotAt = (rotAt + 1 + i) % Rot.Length;
                        // For example, last 105 and prev 100 give 5.00, shown as "(+5.00%)"; with
                        // no previous price the percentage is left out.
                        double pct = prev > 0 ? (last / prev - 1) * 100 : 0;
                        string cur = (it[1] == "f" || it[1] == "i") ? "" : "$";
                        trayPrice = it[2] + " " + cur + last.ToString("N" + Math.Max(0, Math.Min(dg, 6)), System.Globalization.CultureInfo.InvariantCulture)
                            + (prev > 0 ? " (" + (pct >= 0 ? "+" : "") + pct.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%)" : "")
                            + " — Calnenia";
                        // NotifyIcon text is limited to 63 characters in .NET Framework, and
                        // longer text throws.
                        if (trayPrice.Length > 63) trayPrice = trayPrice.Substring(0, 63);
                        tray.Text = trayPrice;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads one flat object keyed by id from the cached JSON; all outputs stay at 0, 0 and 2
        /// when there is no cache or no match.
        /// </summary>
        void Quote(string id, out double last, out double prev, out int dg)
        {
            last = 0; prev = 0; dg = 2;
            if (quotesJson == null) return;
            // The pattern rejects nested braces, so it only matches entries whose fields are flat
            // values.
            var m = System.Text.RegularExpressions.Regex.Match(quotesJson, "\"" + System.Text.RegularExpressions.Regex.Escape(id) + "\"\\s*:\\s*\\{([^{}]*)\\}");
            if (!m.Success) return;
            string j = m.Groups[1].Value;
            last = Num(j, "p"); prev = Num(j, "pc"); double d = Num(j, "d");
            // A positive "d" gives the digit count; otherwise prices of 1000 or more show no
            // decimals and smaller ones show two.
            dg = d > 0 ? (int)d : (last >= 1000 ? 0 : 2);
            // An explicit "d":0 forces whole numbers, which the check above cannot tell apart from
            // a missing field.
            if (System.Text.RegularExpressions.Regex.IsMatch(j, "\"d\"\\s*:\\s*0\\b")) dg = 0;
        }

        static double Num(string json, string key)
        {
            // The optional quote lets numbers sent as JSON strings parse too; a missing key or an
            // unparsable value gives 0.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"?([0-9.eE+-]+)");
            double v;
            return m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// asked is true only from the tray menu, so the silent startup check shows a balloon only
        /// when a newer version exists.
        /// </summary>
        async Task CheckUpdate(bool asked)
        {
            try
            {
                string json = await Http.GetStringAsync(SiteUrl + "app/windows.json?t=" + DateTime.UtcNow.Ticks);
                string v = System.Text.RegularExpressions.Regex.Match(json, "\"version\"\\s*:\\s*\"([0-9.]+)\"").Groups[1].Value;
                // An empty version means no match in the response, which counts as up to date.
                if (v.Length > 0 && Newer(v, Program.Version))
                {
                    // Stored so that clicking the balloon opens the download page.
                    updateUrl = SiteUrl + "app/#windows";
                    tray.ShowBalloonTip(15000, S.Get("newTitle"), string.Format(S.Get("newText"), v), ToolTipIcon.Info);
                    return;
                }
                if (asked) tray.ShowBalloonTip(6000, "Calnenia", S.Get("upToDate"), ToolTipIcon.Info);
            }
            catch
            {
                if (asked) tray.ShowBalloonTip(6000, "Calnenia", S.Get("noCheck"), ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Compares only the first three dot-separated parts numerically, with missing or
        /// non-numeric parts as 0: "1.10" is newer than "1.9", and "2.0" equals "2".
        /// </summary>
        static bool Newer(string a, string b)
        {
            var pa = a.Split('.').Select(s => { int n; return int.TryParse(s, out n) ? n : 0; }).ToArray();
            var pb = b.Split('.').Select(s => { int n; return int.TryParse(s, out n) ? n : 0; }).ToArray();
            for (int i = 0; i < 3; i++)
            {
                int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        string SettingsFile { get { return Path.Combine(dataDir, "settings.txt"); } }
        void LoadSettings()
        {
            S.Lang = S.FromWindows();
            try
            {
                if (!File.Exists(SettingsFile)) return;
                // Lines are split at the first '=' only, so values may contain '='; lines without
                // one are ignored.
                var kv = File.ReadAllLines(SettingsFile).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0], p => p[1]);
                string l;
                if (kv.TryGetValue("lang", out l) && S.Known(l) != null) S.Lang = S.Known(l);
                string b;
                if (kv.TryGetValue("bounds", out b))
                {
                    // A malformed bounds value throws here, and the catch leaves "max" unread.
                    var p = b.Split(',').Select(int.Parse).ToArray();
                    var r = new Rectangle(p[0], p[1], p[2], p[3]);
                    // Saved bounds apply only if they meet the minimum form size and overlap a
                    // current screen's working area, so the window cannot reopen off-screen.
                    if (r.Width >= MinimumSize.Width && r.Height >= MinimumSize.Height && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
                    { StartPosition = FormStartPosition.Manual; Bounds = r; }
                }
                string m;
                if (kv.TryGetValue("max", out m) && m == "1") WindowState = FormWindowState.Maximized;
            }
            catch { }
        }
        void SaveSettings()
        {
            try
            {
                // When maximized or minimized, RestoreBounds is saved so the next start gets the
                // normal-size rectangle back.
                var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                File.WriteAllLines(SettingsFile, new[] {
                    "lang=" + S.Lang,
                    string.Format("bounds={0},{1},{2},{3}", r.X, r.Y, r.Width, r.Height),
                    "max=" + (WindowState == FormWindowState.Maximized ? "1" : "0")
                });
            }
            catch { }
        }

        async Task RunSelfTest()
        {
            var c = web.CoreWebView2;
            await Task.Delay(8000); // let the page settle before probing the context
            // The popup must reach OpenExternal, and the test later looks for it in the recorded
            // list.
            await c.ExecuteScriptAsync("window.open('https://t.me/sample_channel','_blank'); 1");
            // This navigation to a non-site host must be cancelled, and the test checks that the
            // source never becomes that host.
            await c.ExecuteScriptAsync("setTimeout(function(){location.href='https://example.com/'},10); 1");
            await Task.Delay(2500);
            string info = await c.ExecuteScriptAsync(
                "JSON.stringify({title:document.title,href:location.href,ua:navigator.userAgent,links:document.links.length,lang:document.documentElement.lang,dir:document.documentElement.dir})");
            long size = 0;
            try
            {
                using (var f = File.Create(selftest)) await c.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, f);
                size = new FileInfo(selftest).Length;
            }
            catch (Exception ex) { external.Add("capture failed: " + ex.Message); }
            // Passing needs the site page loaded, the user-agent suffix, the popup recorded as
            // handed off, no foreign navigation, and a screenshot over 10000 bytes.
            bool ok = info.Contains("calnenia.net") && info.Contains("CalneniaWin/") &&
                      external.Any(u => u.StartsWith("https://t.me/")) &&
                      !c.Source.Contains("example.com") && size > 10000;
            Report(info, ok, size);
            // Exit codes: 0 passed, 1 failed, 2 timed out, 3 runtime missing, 4 page failed to
            // load.
            ExitCode = ok ? 0 : 1;
            Close();
        }

        void Report(string info, bool ok = false, long png = 0)
        {
            // Does nothing in normal use; in test mode the report goes next to the screenshot path
            // with a .json extension.
            if (selftest == null) return;
            var rt = ""; try { rt = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
            var sb = new StringBuilder();
            sb.Append("{\"ok\":").Append(ok ? "true" : "false")
              .Append(",\"app\":\"").Append(Program.Version).Append('"')
              .Append(",\"webview2\":\"").Append(J(rt)).Append('"')
              .Append(",\"source\":\"").Append(J(web.CoreWebView2?.Source ?? "")).Append('"')
              .Append(",\"png_bytes\":").Append(png)
              .Append(",\"opened_outside\":[").Append(string.Join(",", external.Select(u => "\"" + J(u) + "\""))).Append(']')
              .Append(",\"page\":\"").Append(J(info)).Append("\"}");
            try { File.WriteAllText(Path.ChangeExtension(selftest, ".json"), sb.ToString(), new UTF8Encoding(false)); }
            catch { }
        }
        /// <summary>
        /// Escapes backslashes, quotes and line feeds for a JSON string, drops carriage returns,
        /// and turns null into an empty string.
        /// </summary>
        static string J(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "");
        }
    }
}
