/*
 * Drives the program two ways. SelfTest starts an executable under mono with --selftest and a PNG
 * path, then reads the exit code and the JSON report written beside that PNG. The other tests open
 * a MainForm through Ui, which builds and drives it on the shared UI thread, then poll its private
 * fields, its tray icon and its browser control until the expected state appears. Tests run one at
 * a time and share static state such as S.Lang and the settings folder, so each one closes or
 * drops its form before the next test starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Calnenia.Tests
{
    /// <summary>One test a feature, on the stand-ins of stubs/ (stubs/here.sh test).</summary>
    public class FeatureTests
    {
        /// <summary>The build with the real WebView2 package, made beside src/ by the test project.</summary>
        static string RealExe()
        {
            // Walks up from the test output folder, one parent at a time, until it reaches the
            // folder that holds src/Calnenia.csproj.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "Calnenia.csproj"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "src", "bin", "real", "net48", "Calnenia.exe");
        }
        /// <summary>
        /// Unlike RealExe, this is the Calnenia.exe that sits in the test output folder itself.
        /// </summary>
        static readonly string StandInExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calnenia.exe");

        /// <summary>Program.Main in its own process, as a user starts it; gives the exit code and the report.</summary>
        static (int code, string report, string png) SelfTest(string exe, params string[] args)
        {
            // A fresh GUID name keeps each run's PNG and its JSON report apart inside the per-run
            // data folder.
            string png = Path.Combine(Ui.Data, Guid.NewGuid().ToString("N") + ".png");
            // The program path is quoted, but the extra args are joined unquoted, so each one must
            // be free of spaces. UseShellExecute is false so that mono is started directly.
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --selftest \"" + png + "\" " + string.Join(" ", args)) { UseShellExecute = false });
            Assert.True(p.WaitForExit(150000), "the self-test did not end");
            string json = Path.ChangeExtension(png, ".json");
            // A missing report becomes an empty string, so the Contains checks fail with an
            // assertion message rather than an exception.
            return (p.ExitCode, File.Exists(json) ? File.ReadAllText(json) : "", png);
        }

        /// <summary>
        /// CoreWebView2 is only set once the control has initialized, so this is called only after
        /// Ui.Open has waited for the first page.
        /// </summary>
        static CoreWebView2 Web(MainForm f) { return Ui.Get<WebView2>(f, "web").CoreWebView2; }

        /// <summary>A button of the page as the browser control shows it.</summary>
        static Button Find(Control c, string text)
        {
            foreach (Control k in c.Controls)
            {
                var b = k as Button;
                // When k is not a Button, b is null and b?.Text is null, so a match can come only
                // from the recursive search into k's children.
                if (b?.Text == text || (b = Find(k, text)) != null) return b;
            }
            // Null means not found, which the Until conditions treat as "not yet".
            return null;
        }

        [Fact]
        public void SelfTestLoadsTheStartPageAndHandsOutsideLinksToTheShell()
        {
            var (code, report, png) = SelfTest(StandInExe);
            // Exit code 0 together with "ok":true means the start page loaded. The report also
            // carries the source with ?source=windows, the user-agent token and the two outside
            // links.
            Assert.Equal(0, code);
            Assert.Contains("\"ok\":true", report);
            Assert.Contains("\"source\":\"https://calnenia.net/?source=windows\"", report);
            Assert.Contains("CalneniaWin/1.0.0", report);
            Assert.Contains("\"https://t.me/sample_channel\"", report);
            Assert.Contains("\"https://example.com/\"", report);
            // Checks that the screenshot holds real content rather than a few bytes.
            Assert.True(new FileInfo(png).Length > 10000);
        }

        [Fact]
        public void NavigationKeepsSitePagesInsideAndSendsTheRestOut()
        {
            var f = Ui.Open(Ui.Site + "en/");
            var web = Web(f);
            // The title follows the page, with the site name added.
            Assert.Equal("Today's markets — calnenia.net", Ui.Run(() => f.Text));
            Ui.Run(() => web.Navigate("http://calnenia.net/?from=http"));
            // An http site address is upgraded, so the recorded site URL is the https one and it
            // keeps the query.
            Ui.Until(() => Ui.Get<string>(f, "lastSiteUrl") == Ui.Site + "?from=http", "the https upgrade");
            // Three popups are opened: the site one loads in place, the tg link is handed out, and
            // the file link is in neither the view nor the list.
            Ui.Run(() => web.ExecuteScriptAsync("window.open('https://calnenia.net/en/'); window.open('tg://resolve?domain=calnenia'); window.open('file:///etc/passwd')"));
            Ui.Until(() => web.Source == Ui.Site + "en/", "the popup loading in place");
            Ui.Run(() => web.ExecuteScriptAsync("location.href = 'mailto:desk@calnenia.net'"));
            var outside = Ui.Get<System.Collections.Generic.List<string>>(f, "external");
            Ui.Until(() => outside.Contains("mailto:desk@calnenia.net"), "the mail link handed out");
            // The tg link is recorded in normalized form, with a slash after "resolve", and it
            // comes before the mail link.
            Assert.Equal(new[] { "tg://resolve/?domain=calnenia", "mailto:desk@calnenia.net" }, Ui.Run(() => outside.ToArray()));
            Ui.Close(f);
        }

        [Fact]
        public void FailedStartShowsTheOfflinePageAndRetryGoesBack()
        {
            var (code, report, _) = SelfTest(StandInExe, "https://nowhere.calnenia.net/");
            // Exit code 4 marks a failed start, and the report names the navigation error.
            Assert.Equal(4, code);
            Assert.Contains("\"page\":\"offline: HostNameNotResolved\"", report);

            var f = Ui.Open(Ui.Site + "en/");
            var view = Ui.Get<WebView2>(f, "web");
            var web = view.CoreWebView2;
            Ui.Run(() => web.Navigate("https://nowhere.calnenia.net/"));
            Ui.Until(() => web.Source.StartsWith("data:") && Find(view, S.Get("retry")) != null, "the offline page");
            // While the offline page shows, the title is the bare app name.
            Assert.Equal("Calnenia", Ui.Run(() => f.Text));
            Assert.Equal("en", S.Lang);
            Ui.Run(() => Find(view, S.Get("retry")).PerformClick());
            // Retry returns to the last site page that loaded, not to the failed host.
            Ui.Until(() => web.Source == Ui.Site + "en/", "the retry");
            Assert.Equal("Today's markets — calnenia.net", Ui.Run(() => f.Text));
            Ui.Close(f);
        }

        [Fact]
        public void SiteLanguageBecomesTheAppsAndRebuildsTheTrayMenu()
        {
            var f = Ui.Open(Ui.Site);
            // The root page gives Persian, and the tray menu follows it right to left.
            Assert.Equal("fa", S.Lang);
            Assert.Equal(RightToLeft.Yes, Ui.Run(() => Ui.Get<NotifyIcon>(f, "tray").ContextMenuStrip.RightToLeft));
            var web = Web(f);
            Ui.Run(() => web.Navigate(Ui.Site + "en/"));
            Ui.Until(() => S.Lang == "en", "English");
            // Index 1 is the home item, as the order checked in
            // TrayMenuSpeaksTheLanguageAndGoesHome shows.
            Assert.Equal("Home", Ui.Run(() => Ui.MenuItems(f))[1]);
            Assert.Equal(RightToLeft.No, Ui.Run(() => Ui.Get<NotifyIcon>(f, "tray").ContextMenuStrip.RightToLeft));
            // The site's Arabic flag wins over the page's own language.
            Ui.Run(() => web.ExecuteScriptAsync("localStorage.setItem('ek_ar', '1')"));
            // The ?again query forces a new load, so the flag is read again.
            Ui.Run(() => web.Navigate(Ui.Site + "en/?again"));
            Ui.Until(() => S.Lang == "ar", "Arabic");
            // S.Get now returns Arabic, because S.Lang is ar.
            Assert.Equal(S.Get("home"), Ui.Run(() => Ui.MenuItems(f))[1]);
            // Sets the flag back so that later tests loading English pages get English.
            Ui.Run(() => web.ExecuteScriptAsync("localStorage.setItem('ek_ar', '0')"));
            Ui.Close(f);
        }

        [Fact]
        public void TrayMenuSpeaksTheLanguageAndGoesHome()
        {
            var f = Ui.Open(Ui.Site + "en/");
            // Six items in this order, with texts from S.Get in the current language, English.
            Assert.Equal(new[] { "open", "home", "reload", "inBrowser", "update", "exit" }.Select(S.Get), Ui.Run(() => Ui.MenuItems(f)));
            // Items[1] is home, and clicking it leads to the site root.
            Ui.Run(() => Ui.Get<NotifyIcon>(f, "tray").ContextMenuStrip.Items[1].PerformClick());
            Ui.Until(() => Web(f).Source == Ui.Site, "home");
            Ui.Close(f);
        }

        [Fact]
        public void TrayQuoteRotatesThroughTickerAndQuoteFile()
        {
            var f = Ui.Open(Ui.Site + "en/");
            var tray = Ui.Get<NotifyIcon>(f, "tray");
            // The first tick at start: BTC from the ticker (65000 against 60000), whole dollars.
            Ui.Until(() => tray.Text.StartsWith("BTC"), "the first quote");
            // The change is (65000 − 60000) / 60000 = 8.33%, and the price is shown without cents.
            Assert.Equal("BTC $65,000 (+8.33%) — Calnenia", Ui.Run(() => tray.Text));
            // Each RefreshPrice call moves the rotation on to the next symbol.
            Ui.Await(f, "RefreshPrice");
            Assert.Equal("Gold $2,350.5 (+0.45%) — Calnenia", Ui.Run(() => tray.Text));
            // The ticker refuses SOL, so the quote file answers.
            Ui.Set(f, "rotAt", 8);
            Ui.Await(f, "RefreshPrice");
            Assert.Equal("SOL $142.35 (-5.16%) — Calnenia", Ui.Run(() => tray.Text));
            Ui.Close(f);
        }

        [Fact]
        public void UpdateCheckTellsNewerSameOrUnknown()
        {
            // The update file is saved first and written back in finally, so later tests see it
            // unchanged.
            string file = Ui.Served + "site/app/windows.json", was = File.ReadAllText(file);
            var f = Ui.Open(Ui.Site + "en/");
            try
            {
                File.WriteAllText(file, "{\"version\": \"9.0.0\"}");
                // 9.0.0 is above the app's 1.0.0. The true argument marks a check the user asked
                // for.
                Ui.Await(f, "CheckUpdate", true);
                Ui.Until(() => Ui.Balloon(string.Format(S.Get("newText"), "9.0.0")), "the newer-version balloon");
                // Clicking the balloon hands the download page out to the shell.
                Ui.Run(() => Ui.Call(f, "BalloonClick", null, EventArgs.Empty));
                Assert.Contains(Ui.Site + "app/#windows", Ui.Run(() => Ui.Get<System.Collections.Generic.List<string>>(f, "external").ToArray()));

                File.WriteAllText(file, "{\"version\": \"1.0.0\"}");
                // With false, an equal version shows no balloon; only an asked-for check (true)
                // reports up to date.
                Ui.Await(f, "CheckUpdate", false);
                Assert.False(Ui.Run(() => Ui.Balloon(S.Get("upToDate"))));
                Ui.Await(f, "CheckUpdate", true);
                Ui.Until(() => Ui.Balloon(S.Get("upToDate")), "the up-to-date balloon");

                File.Delete(file);
                // When the file is gone, the check reports that it could not check.
                Ui.Await(f, "CheckUpdate", true);
                Ui.Until(() => Ui.Balloon(S.Get("noCheck")), "the could-not-check balloon");
            }
            finally { File.WriteAllText(file, was); Ui.Close(f); }
        }

        [Fact]
        public void WindowSettingsAreSavedOnCloseAndRestoredAtStart()
        {
            var f = Ui.Open(Ui.Site + "en/");
            Ui.Run(() => f.Bounds = new System.Drawing.Rectangle(40, 30, 1000, 700));
            // Closing saves the bounds and the language, which the next constructor reads back.
            Ui.Close(f);
            // S.Lang is set to something else first, so the assertion proves it was restored from
            // the saved settings.
            S.Lang = "fa";
            var again = Ui.Run(() => new MainForm(null, null));
            Assert.Equal("en", S.Lang);
            Assert.Equal(FormStartPosition.Manual, again.StartPosition);
            Assert.Equal(new System.Drawing.Rectangle(40, 30, 1000, 700), Ui.Run(() => again.Bounds));
            // Drop is used because the form was never shown.
            Ui.Drop(again);
        }

        [Fact]
        public void WithoutTheWebView2RuntimeTheSelfTestEndsWithCode3()
        {
            // This build has the real WebView2 package, and without the runtime the self-test ends
            // with code 3.
            var (code, report, _) = SelfTest(RealExe());
            Assert.Equal(3, code);
            Assert.Contains("\"page\":\"webview2 runtime missing\"", report);
        }
    }
}
