/*
 * Shows one website in a WebView2 control inside a dark window that keeps its size, position,
 * maximized state and language between runs. Browser events wired in Init keep navigation on the
 * site's hosts and pass other links to the shell. They also swap in an embedded offline page when
 * a load fails and copy the page's language into the tray menu. A tray icon offers a menu, shows a
 * Bitcoin price refreshed each minute and announces newer releases. Given a screenshot path, the
 * form instead probes the page with scripts, writes a PNG and a JSON report, sets ExitCode and
 * closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calnenia
{
    /// <summary>
    /// The constructor builds the controls and the tray, and Load starts Init; after that, WebView2
    /// events and two UI-thread timers drive everything. ExitCode stays 0 unless a missing runtime,
    /// a failed load, the guard timer or the self-test sets it.
    /// </summary>
    internal sealed class MainForm : Form
    {
        const string SiteUrl = "https://calnenia.net/";
        static readonly Color Bg = Color.FromArgb(10, 10, 10);
        /// <summary>
        /// One client serves every request. A request still running after 20 seconds fails with an
        /// exception, which the catch blocks in RefreshPrice and CheckUpdate absorb.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        readonly WebView2 web = new WebView2();
        readonly Panel splash = new Panel();
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// With System.Windows.Forms imported and no other timer namespace, this is the Forms
        /// timer, so Tick runs on the UI thread and may update the tray directly.
        /// </summary>
        readonly Timer ticker = new Timer { Interval = 60000 };
        readonly string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnenia");
        /// <summary>
        /// Each URL that OpenExternal accepts is appended here, in test mode too, along with any
        /// screenshot error. The self-test report lists them all.
        /// </summary>
        readonly List<string> external = new List<string>();

        /// <summary>
        /// selftest is the screenshot path and is null in normal use; start, when set, replaces the
        /// first URL.
        /// </summary>
        readonly string selftest;
        readonly string start;
        /// <summary>
        /// Stays empty until a price arrives, and BuildTray shows the app name while it is empty.
        /// </summary>
        string trayPrice = "";
        /// <summary>
        /// lastSiteUrl is the offline page's retry target. updateUrl stays null until an update is
        /// found, so balloon clicks do nothing before that.
        /// </summary>
        string lastSiteUrl, updateUrl;
        /// <summary>
        /// offlineShown freezes the window title while the offline page shows, firstLoadDone lets
        /// the self-test begin only once, and testing stops real shell launches.
        /// </summary>
        bool offlineShown, firstLoadDone, testing;
        public int ExitCode { get; private set; }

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

            // The folder must exist before settings.txt and the WebView2 profile are placed in it.
            Directory.CreateDirectory(dataDir);
            // Runs before any controls are added, so the saved bounds and maximized state apply
            // before the first show.
            LoadSettings();

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Bg;
            Controls.Add(web);

            splash.Dock = DockStyle.Fill;
            splash.BackColor = Bg;
            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(132, 132), BackColor = Bg };
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            {
                // The image is copied into a new Bitmap because an image from Image.FromStream
                // needs its stream, and both are disposed here. A missing resource leaves the logo
                // empty.
                if (s != null) using (var img = Image.FromStream(s)) logo.Image = new Bitmap(img);
            }
            var name = new Label { Text = "calnenia.net", ForeColor = Color.FromArgb(168, 164, 156), BackColor = Bg, AutoSize = true, Font = new Font("Segoe UI", 11) };
            splash.Controls.Add(logo);
            splash.Controls.Add(name);
            // Recentres on each resize. For a panel of 1280 by 820, the logo goes to x
            // (1280-132)/2 = 574 and y (820-132)/2 - 24 = 320, with the caption 14 px below it.
            splash.Resize += (o, e) =>
            {
                logo.Location = new Point((splash.Width - logo.Width) / 2, (splash.Height - logo.Height) / 2 - 24);
                name.Location = new Point((splash.Width - name.Width) / 2, logo.Bottom + 14);
            };
            // The splash is added after the browser and raised to the front, so it hides the empty
            // control until HideSplash runs.
            Controls.Add(splash);
            splash.BringToFront();

            BuildTray();

            ticker.Tick += async (o, e) => await RefreshPrice();
            Load += async (o, e) => await Init();
            // Settings are saved only in normal runs, so a self-test leaves the user's layout
            // alone. The icon is hidden before disposal so it does not linger in the notification
            // area.
            FormClosing += (o, e) =>
            {
                if (selftest == null) SaveSettings();
                tray.Visible = false; tray.Dispose();
            };
        }

        // ---------- single instance activation ----------

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.DarkFrame(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Native.DarkFrame(Handle);
        }

        protected override void WndProc(ref Message m)
        {
            // Native.ActivateExisting broadcasts this registered message, which restores and
            // raises the window. The message then still reaches base handling.
            if (m.Msg == Native.WM_SHOWME) BringBack();
            base.WndProc(ref m);
        }

        void BringBack()
        {
            // A minimized window is set back to normal before it is shown, activated and raised; a
            // maximized one keeps its state.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            BringToFront();
        }

        // ---------- startup ----------

        async Task Init()
        {
            string ver = null;
            // An exception, a null string or an empty string all count as no WebView2 runtime.
            try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
            if (string.IsNullOrEmpty(ver))
            {
                // A self-test skips the dialog and reports exit code 3, so an unattended run does
                // not wait for a click.
                if (selftest != null) { Report("webview2 runtime missing", false); ExitCode = 3; Close(); return; }
                MessageBox.Show(this, S.Get("wv2"), "Calnenia", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                    S.Rtl ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : 0);
                OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
                Close(); return;
            }

            // Cookies, cache and other profile data go to a WebView2 folder under the app's data
            // folder.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDir, "WebView2"));
            await web.EnsureCoreWebView2Async(env);
            var c = web.CoreWebView2;

            // The CalneniaWin suffix tags the app's requests, and RunSelfTest fails if
            // navigator.userAgent lacks it.
            c.Settings.UserAgent = c.Settings.UserAgent + " CalneniaWin/" + Program.Version;
            c.Settings.AreDevToolsEnabled = false; c.Settings.IsStatusBarEnabled = false;
            c.Settings.IsPasswordAutosaveEnabled = false; c.Settings.IsGeneralAutofillEnabled = false;
            c.Settings.IsZoomControlEnabled = true;

            // The handlers are attached before the first Navigate, so even the first request goes
            // through the host check.
            c.NavigationStarting += OnNavigationStarting;
            c.NewWindowRequested += OnNewWindow;
            c.NavigationCompleted += OnNavigationCompleted;
            c.DocumentTitleChanged += (o, e) =>
            {
                string t = c.DocumentTitle;
                // A title without the lower-case site name gets it appended, so "Prices" becomes
                // "Prices — calnenia.net". While the offline page shows, the title stays
                // "Calnenia".
                if (!string.IsNullOrWhiteSpace(t) && !offlineShown) Text = t.Contains("calnenia") ? t : t + " — calnenia.net";
            };
            c.WebMessageReceived += (o, e) =>
            {
                // A message that is not a string makes TryGetWebMessageAsString throw, which
                // leaves msg null.
                string msg = null; try { msg = e.TryGetWebMessageAsString(); } catch { }
                // The offline page posts "retry", which goes back to the last site page that
                // loaded, or to the home page.
                if (msg == "retry") c.Navigate(lastSiteUrl ?? SiteUrl);
            };
            c.ProcessFailed += (o, e) => { try { c.Reload(); } catch { } };
            c.PermissionRequested += (o, e) =>
            {
                // Microphone, camera, location and sensors are declined.
                var k = e.PermissionKind;
                // Permission kinds not listed here keep WebView2's default handling.
                if (k == CoreWebView2PermissionKind.Microphone || k == CoreWebView2PermissionKind.Camera ||
                    k == CoreWebView2PermissionKind.Geolocation || k == CoreWebView2PermissionKind.OtherSensors)
                    e.State = CoreWebView2PermissionState.Deny;
            };
            // A two-minute guard ends a self-test that has not finished, with exit code 2.
            if (selftest != null)
            {
                testing = true;
                var guard = new Timer { Interval = 120000 };
                guard.Tick += (o, e) => { guard.Stop(); Report("timed out", false); ExitCode = 2; Close(); };
                guard.Start();
            }

            // The ?? operator binds more loosely than +, so the query is added only to SiteUrl
            // when no start URL is given.
            c.Navigate(start ?? SiteUrl + "?source=windows");
            ticker.Start();
            // RefreshPrice is not awaited, so the first price loads while Init goes on; it catches
            // its own errors.
            RefreshPrice();
            if (selftest == null)
            {
                // The silent update check waits 20 seconds after startup and never runs in a
                // self-test.
                await Task.Delay(20000);
                await CheckUpdate(false);
            }
        }

        // ---------- navigation ----------

        public static bool IsSite(string url)
        {
            // Only http and https on calnenia.net or any subdomain count as the site; anything
            // unparsable is not.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u)) return false;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return false;
            string host = u.Host.ToLowerInvariant();
            // The leading dot in the suffix keeps hosts such as evilcalnenia.net from matching.
            return host == "calnenia.net" || host.EndsWith(".calnenia.net");
        }

        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            string url = e.Uri ?? "";
            // Inline pages, such as the offline page loaded from a string, skip the host check.
            if (url.StartsWith("about:") || url.StartsWith("data:")) return;
            if (IsSite(url))
            {
                // The new page's title arrives before its load completes, so the offline page's
                // hold on the title ends here.
                offlineShown = false;
                // never send anyone over plain http
                if (url.StartsWith("http://")) { e.Cancel = true; web.CoreWebView2.Navigate("https://" + url.Substring(7)); }
                return;
            }
            // Every other URL is cancelled here and handed to OpenExternal.
            e.Cancel = true;
            OpenExternal(url);
        }

        void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Setting Handled stops WebView2 from opening its own popup. Site links load in this
            // control over https, and all others go to the shell.
            e.Handled = true;
            if (IsSite(e.Uri)) web.CoreWebView2.Navigate(e.Uri.Replace("http://", "https://"));
            else OpenExternal(e.Uri);
        }

        void OpenExternal(string url)
        {
            // URLs that do not parse are dropped silently.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u)) return;
            // A plain-http site URL is rebuilt as https, keeping its path, query and fragment.
            if (u.Scheme == Uri.UriSchemeHttp && IsSite(url)) u = new Uri("https://" + u.Host + u.PathAndQuery + u.Fragment);
            // Only https, http, tg and mailto are recorded and launched; a file URL or any other
            // scheme is dropped unrecorded.
            if (Array.IndexOf(new[] { "https", "http", "tg", "mailto" }, u.Scheme) < 0) return;
            external.Add(u.AbsoluteUri);
            // In test mode the URL is already recorded for the report, but nothing is launched.
            if (testing) return;
            // UseShellExecute lets the system's default handler for the scheme open the URL.
            // Launch errors are ignored.
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            var c = web.CoreWebView2;
            // A cancelled navigation, such as one stopped in OnNavigationStarting, is not treated
            // as an outage. Any other failure brings up the offline page, and in a self-test it
            // ends the run with exit code 4.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                ShowOffline();
                HideSplash();
                if (testing) { Report("offline: " + e.WebErrorStatus, false); ExitCode = 4; Close(); }
                return;
            }
            if (!e.IsSuccess) return;

            // Only site pages become the retry target, so the offline page never replaces
            // lastSiteUrl.
            if (IsSite(c.Source)) { lastSiteUrl = c.Source; offlineShown = false; }
            HideSplash();
            await SyncLanguage();
            // The flag is set before awaiting, so completions from the test's own probes cannot
            // start a second run.
            if (testing && !firstLoadDone && IsSite(c.Source)) { firstLoadDone = true; await RunSelfTest(); }
            // If the first successful load is not a site page, the flag is still set, and the
            // self-test never starts; the guard timer then ends the run.
            firstLoadDone = true;
        }

        void HideSplash()
        {
            // Returns at once after the first hide, so later loads do not move focus back into the
            // browser.
            if (!splash.Visible) return;
            splash.Visible = false;
            web.Focus();
        }

        void ShowOffline()
        {
            offlineShown = true;
            string html;
            // The logo is inlined as Base64 for {{LOGO}}, and the title and retry text come from
            // the current language.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("offline.html"))
            using (var r = new StreamReader(s, Encoding.UTF8)) html = r.ReadToEnd();
            string logo = "";
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            using (var ms = new MemoryStream()) { s.CopyTo(ms); logo = Convert.ToBase64String(ms.ToArray()); }
            html = html.Replace("{{LOGO}}", logo).Replace("{{TITLE}}", S.Get("offTitle")).Replace("{{RETRY}}", S.Get("retry"));
            // offlineShown now keeps page titles out, so the window title is reset by hand.
            Text = "Calnenia";
            web.CoreWebView2.NavigateToString(html);
        }

        async Task SyncLanguage()
        {
            try
            {
                // Reads the 'ek_ar' flag first, then 'ck_lang', then the document's lang
                // attribute, then falls back to 'fa'. A storage error returns an empty string.
                string raw = await web.CoreWebView2.ExecuteScriptAsync(
                    "(function(){try{return localStorage.getItem('ek_ar')==='1'?'ar':(localStorage.getItem('ck_lang')||document.documentElement.lang||'fa')}catch(e){return ''}})()");
                // ExecuteScriptAsync returns JSON, so the quotes around a string result are
                // trimmed before S.Known checks it.
                string site = S.Known((raw ?? "").Trim('"'));
                // The tray is rebuilt only for a known language that differs from the current one.
                if (site != null && site != S.Lang) { S.Lang = site; BuildTray(); }
            }
            catch { }
        }

        // ---------- tray ----------

        void BuildTray()
        {
            // Each call builds a fresh menu in the current language and reading direction.
            var m = new ContextMenuStrip { RightToLeft = S.Rtl ? RightToLeft.Yes : RightToLeft.No, ShowImageMargin = false };
            m.Items.Add(S.Get("open"), null, (o, e) => BringBack());
            m.Items.Add(S.Get("home"), null, (o, e) => { BringBack(); web.CoreWebView2?.Navigate(SiteUrl); });
            m.Items.Add(S.Get("reload"), null, (o, e) => { BringBack(); web.CoreWebView2?.Reload(); });
            m.Items.Add(S.Get("inBrowser"), null, (o, e) => OpenExternal(web.CoreWebView2?.Source ?? SiteUrl));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(S.Get("update"), null, async (o, e) => await CheckUpdate(true));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(S.Get("exit"), null, (o, e) => Close());

            // The new menu is attached before the old one is disposed, so the icon never refers to
            // a disposed menu.
            var old = tray.ContextMenuStrip;
            tray.ContextMenuStrip = m;
            old?.Dispose();
            tray.Icon = Icon ?? SystemIcons.Application;
            // Keeps the last price across rebuilds, falling back to the app name.
            tray.Text = string.IsNullOrEmpty(trayPrice) ? "Calnenia — calnenia.net" : trayPrice;
            tray.Visible = true;
            // Removing each handler before adding it keeps repeated calls from attaching
            // duplicates.
            tray.MouseClick -= TrayClick; tray.MouseClick += TrayClick;
            tray.BalloonTipClicked -= BalloonClick; tray.BalloonTipClicked += BalloonClick;
        }

        void TrayClick(object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) BringBack(); }
        void BalloonClick(object o, EventArgs e) { if (updateUrl != null) OpenExternal(updateUrl); }

        async Task RefreshPrice()
        {
            try
            {
                // Fetches the public 24-hour Bitcoin ticker quoted in USDT. A failure or timeout
                // leaves the previous tray text.
                string j = await Http.GetStringAsync("https://data-api.binance.vision/api/v3/ticker/24hr?symbol=BTCUSDT&type=MINI");
                double last = Num(j, "lastPrice"), open = Num(j, "openPrice");
                if (last > 0)
                {
                    // For example, last 65000 and open 64000 give 1.5625, shown as "+1.56%". With
                    // no opening price, the change shows as "+0.00%".
                    double ch = open > 0 ? (last / open - 1) * 100 : 0;
                    // N0 under the invariant culture adds thousands separators and no decimals, so
                    // 64999.7 shows as "65,000".
                    trayPrice = "BTC $" + last.ToString("N0", CultureInfo.InvariantCulture) + " (" + (ch >= 0 ? "+" : "") +
                        ch.ToString("0.00", CultureInfo.InvariantCulture) + "%) — Calnenia";
                    // Cut to 63 characters, the NotifyIcon text limit in .NET Framework, where
                    // longer text throws.
                    if (trayPrice.Length > 63) trayPrice = trayPrice.Substring(0, 63);
                    tray.Text = trayPrice;
                }
            }
            catch { }
        }

        static double Num(string json, string key)
        {
            // The optional quote lets numbers sent as JSON strings parse; a missing key or
            // unparsable text gives 0.
            var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"?([0-9.eE+-]+)");
            return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        async Task CheckUpdate(bool asked)
        {
            try
            {
                // The ticks value makes each URL unique, so no cache can return an older version
                // file.
                string j = await Http.GetStringAsync(SiteUrl + "app/windows.json?t=" + DateTime.UtcNow.Ticks);
                // A response without a version yields an empty string, which counts as up to date.
                string v = Regex.Match(j, "\"version\"\\s*:\\s*\"([0-9.]+)\"").Groups[1].Value;
                // The newer-version balloon shows in silent and manual checks alike. The
                // up-to-date and failure balloons appear only when the check was asked for from
                // the tray.
                if (v.Length > 0 && Newer(v, Program.Version))
                {
                    // Stored so that clicking the balloon opens the download page.
                    updateUrl = SiteUrl + "app/#windows";
                    tray.ShowBalloonTip(15000, S.Get("newTitle"), string.Format(S.Get("newText"), v), ToolTipIcon.Info);
                }
                else if (asked) tray.ShowBalloonTip(6000, "Calnenia", S.Get("upToDate"), ToolTipIcon.Info);
            }
            catch { if (asked) tray.ShowBalloonTip(6000, "Calnenia", S.Get("noCheck"), ToolTipIcon.Warning); }
        }

        static bool Newer(string a, string b)
        {
            int[] pa = a.Split('.').Select(s => int.TryParse(s, out int n) ? n : 0).ToArray();
            int[] pb = b.Split('.').Select(s => int.TryParse(s, out int n) ? n : 0).ToArray();
            for (int i = 0; i < 3; i++)
            {
                int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        // ---------- settings ----------

        string SettingsFile { get { return Path.Combine(dataDir, "settings.txt"); } }

        void LoadSettings()
        {
            // The Windows language stays in effect when the file is missing or unreadable, or when
            // it names an unknown language.
            S.Lang = S.FromWindows();
            try
            {
                if (!File.Exists(SettingsFile)) return;
                // Lines split at the first '=' only, so values may contain '=', and lines without
                // one are skipped. A repeated key makes ToDictionary throw, and then the whole
                // file is ignored.
                var kv = File.ReadAllLines(SettingsFile).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
                if (kv.TryGetValue("lang", out string lang) && S.Known(lang) != null) S.Lang = S.Known(lang);
                if (kv.TryGetValue("bounds", out string b))
                {
                    // A malformed bounds value throws here, so the max line is not read.
                    var n = b.Split(',').Select(int.Parse).ToArray();
                    var r = new Rectangle(n[0], n[1], n[2], n[3]);
                    // Saved bounds apply only if they are at least 900 by 600 and overlap a
                    // current screen's working area, so the window cannot reopen off-screen.
                    if (r.Width >= MinimumSize.Width && r.Height >= MinimumSize.Height && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
                    { StartPosition = FormStartPosition.Manual; Bounds = r; }
                }
                if (kv.TryGetValue("max", out string mx) && mx == "1") WindowState = FormWindowState.Maximized;
            }
            catch { }
        }

        void SaveSettings()
        {
            try
            {
                // RestoreBounds is saved when the window is maximized or minimized, so the next
                // start gets the normal-size rectangle.
                var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                File.WriteAllLines(SettingsFile, new[] { "lang=" + S.Lang, string.Format("bounds={0},{1},{2},{3}", b.X, b.Y, b.Width, b.Height), "max=" + (WindowState == FormWindowState.Maximized ? "1" : "0") });
            }
            catch { }
        }

        // ---------- self test ----------

        async Task RunSelfTest()
        {
            var c = web.CoreWebView2;
            // Gives the page eight seconds to settle before the probes.
            await Task.Delay(8000);
            // The popup must pass through OnNewWindow to OpenExternal, where the check below finds
            // the t.me URL in the recorded list.
            await c.ExecuteScriptAsync("window.open('https://t.me/example_channel','_blank'); 1");
            // OnNavigationStarting should cancel this delayed jump to a non-site host, which
            // leaves the source unchanged.
            await c.ExecuteScriptAsync("setTimeout(function(){location.href='https://example.com/'},10); 1");
            await Task.Delay(2500);
            // The collected title, address, user agent, link count and language attributes become
            // the report's "page" field.
            string info = await c.ExecuteScriptAsync(
                "JSON.stringify({title:document.title,href:location.href,ua:navigator.userAgent,links:document.links.length,lang:document.documentElement.lang,dir:document.documentElement.dir})");
            long size = 0;
            try
            {
                // The PNG goes to the selftest path; a capture error is recorded in the external
                // list so that it appears in the report.
                using (var f = File.Create(selftest)) await c.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, f);
                size = new FileInfo(selftest).Length;
            }
            catch (Exception ex) { external.Add("capture failed: " + ex.Message); }
            // Passing needs the site address and the user-agent suffix in the page data, the t.me
            // hand-off, no switch to the foreign host, and a PNG over 10000 bytes.
            bool ok = info.Contains("calnenia.net") && info.Contains("CalneniaWin/") &&
                      external.Any(u => u.StartsWith("https://t.me/")) && !c.Source.Contains("example.com") && size > 10000;
            Report(info, ok, size);
            // Exit codes are 0 passed, 1 failed, 2 timed out, 3 runtime missing and 4 load failed.
            ExitCode = ok ? 0 : 1;
            Close();
        }

        void Report(string info, bool ok, long png = 0)
        {
            // Writes nothing in normal use. In test mode, the JSON goes beside the screenshot with
            // a .json extension.
            if (selftest == null) return;
            string ver = ""; try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
            var sb = new StringBuilder();
            sb.Append("{\"ok\":").Append(ok ? "true" : "false");
            sb.Append(",\"app\":\"").Append(Program.Version).Append('"');
            sb.Append(",\"webview2\":\"").Append(J(ver)).Append('"');
            sb.Append(",\"source\":\"").Append(J(web.CoreWebView2?.Source ?? "")).Append('"');
            sb.Append(",\"png_bytes\":").Append(png);
            sb.Append(",\"opened_outside\":[").Append(string.Join(",", external.Select(u => "\"" + J(u) + "\""))).Append(']');
            sb.Append(",\"page\":\"").Append(J(info)).Append('"');
            sb.Append('}');
            // UTF8Encoding(false) writes no byte-order mark, and write errors are ignored.
            try { File.WriteAllText(Path.ChangeExtension(selftest, ".json"), sb.ToString(), new UTF8Encoding(false)); } catch { }
        }

        /// <summary>
        /// Escapes backslashes, quotes and line feeds for a JSON string, drops carriage returns and
        /// turns null into an empty string.
        /// </summary>
        static string J(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", ""); }
    }
}
