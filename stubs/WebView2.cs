/*
 * Stand-in for the WebView2 browser engine (NuGet package Microsoft.Web.WebView2), whose runtime
 * exists only on Windows. src/Calnenia.csproj compiles this file in place of the package off
 * Windows (-p:WebView2=real keeps the package). It is no renderer: it fetches a page with
 * HttpClient, runs the page's inline scripts and the program's in Jint against a small page model,
 * and shows the page as plain text, links and buttons, without styles or images. It has no
 * renderer process and no devices, so it never raises ProcessFailed or PermissionRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HtmlAgilityPack;
using Jint;
using Jint.Native;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, OtherSensors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Always gives a fixed version string, so the program's missing-runtime branch never runs
        /// here; the real call throws when no WebView2 Runtime is installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "1.0.0-stand-in"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2StandIn/1.0";
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string text;
        internal CoreWebView2WebMessageReceivedEventArgs(string text) { this.text = text; }
        /// <summary>Throws, as WebView2 does, when the page posted something other than a string.</summary>
        public string TryGetWebMessageAsString()
        {
            if (text == null) throw new ArgumentException("The message posted is not a string.");
            return text;
        }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        static readonly HttpClient Http = new HttpClient();
        readonly WinForms.WebView2 view;
        readonly SynchronizationContext ui = SynchronizationContext.Current;
        /// <summary>localStorage by origin, kept for the life of the control.</summary>
        readonly Dictionary<string, Dictionary<string, string>> storage = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>The script engine of the page shown.</summary>
        Engine page;
        /// <summary>Counts navigations, so that a newer one cancels those still under way.</summary>
        int nav;

        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable CS0067 // never raised: there is no renderer process and no device here
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore CS0067

        public void Navigate(string uri) { Go(uri, null); }
        public void NavigateToString(string htmlContent)
        {
            // Accepts content of any length here, whereas WebView2 rejects strings larger than 2
            // MB.
            Go("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)), htmlContent);
        }
        public void Reload() { Go(Source, null); }

        /// <summary>Runs the script against the page shown and gives its value as JSON; "null" for no value or an error.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // The script runs during the call and the task is already finished when it returns,
            // unlike WebView2, where the script runs later on the page. Before the first page is
            // shown there is no engine, and the result is "null".
            string json = "null";
            try
            {
                var v = page?.Evaluate(javaScript);
                if (v != null) json = new Jint.Native.Json.JsonSerializer(page).Serialize(v).ToString();
                if (json == "undefined") json = "null";
            }
            catch { }
            return Task.FromResult(json);
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var b = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height)))
            {
                Draw(view, b, Point.Empty);
                b.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.CompletedTask;
        }

        /// <summary>Mono's DrawToBitmap leaves out child controls, so each is drawn at its place.</summary>
        static void Draw(Control c, Bitmap b, Point at)
        {
            c.DrawToBitmap(b, new Rectangle(at, c.Size));
            foreach (Control k in c.Controls)
                if (k.Visible) Draw(k, b, new Point(at.X + k.Left, at.Y + k.Top));
        }

        /// <summary>Like WebView2, a navigation starts only after the call that asked for it returns.</summary>
        void Go(string uri, string html)
        {
            int n = ++nav;
            ui.Post(async _ => await Load(n, uri, html), null);
        }

        async Task Load(int n, string uri, string html)
        {
            if (view.IsDisposed) return;
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel || n != nav) { Completed(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            var status = CoreWebView2WebErrorStatus.Unknown;
            if (html == null)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, uri);
                    req.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                    // HttpClient follows redirects on its own. WebView2 raises NavigationStarting
                    // again for each redirect, but here no handler sees or can cancel the redirect
                    // target, and Source keeps the URI first asked for.
                    using (var r = await Http.SendAsync(req)) html = await r.Content.ReadAsStringAsync();
                }
                catch (Exception e) { status = ErrorOf(e); }
            }
            if (n != nav) { Completed(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            Source = uri;
            if (html == null) { Completed(false, status); return; }
            Show(html);
            Completed(true, CoreWebView2WebErrorStatus.Unknown);
        }

        void Completed(bool ok, CoreWebView2WebErrorStatus status)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
        }

        static CoreWebView2WebErrorStatus ErrorOf(Exception e)
        {
            if (e is TaskCanceledException) return CoreWebView2WebErrorStatus.Timeout;
            if (e.InnerException is AuthenticationException) return CoreWebView2WebErrorStatus.CertificateIsInvalid;
            switch ((e.InnerException as SocketException)?.SocketErrorCode)
            {
                case SocketError.HostNotFound: case SocketError.NoData: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case SocketError.ConnectionRefused: return CoreWebView2WebErrorStatus.CannotConnect;
                case SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        void Show(string html)
        {
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);
            var root = doc.DocumentNode.SelectSingleNode("//html");
            var links = doc.DocumentNode.Descendants("a").Where(a => a.Attributes["href"] != null).ToList();
            string title = WebUtility.HtmlDecode(doc.DocumentNode.SelectSingleNode("//title")?.InnerText ?? "").Trim();
            var e = page = new Engine();
            e.SetValue("__title", title);
            e.SetValue("__lang", root?.GetAttributeValue("lang", "") ?? "");
            e.SetValue("__dir", root?.GetAttributeValue("dir", "") ?? "");
            e.SetValue("__links", links.Count);
            e.SetValue("__ua", Settings.UserAgent);
            e.SetValue("__href", new Func<string>(() => Source));
            e.SetValue("__go", new Action<string>(u => Navigate(Resolve(u))));
            e.SetValue("__open", new Action<string>(u => Open(Resolve(u))));
            var store = Storage();
            e.SetValue("__stored", store != null);
            e.SetValue("__get", new Func<string, string>(k => store.TryGetValue(k, out var v) ? v : null));
            e.SetValue("__set", new Action<string, string>((k, v) => store[k] = v));
            e.SetValue("__later", new Action<JsValue, double>((f, ms) => Later(e, f, ms)));
            e.SetValue("__post", new Action<JsValue>(m =>
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(m.IsString() ? m.AsString() : null))));
            // Only these page objects exist. A script that uses anything else, such as other
            // document members or clearTimeout, throws, and Run drops the rest of that script,
            // unlike a browser with a full DOM.
            e.Execute(@"var window = this;
                var document = { title: __title, documentElement: { lang: __lang, dir: __dir }, links: { length: __links } };
                var location = {};
                Object.defineProperty(location, 'href', { get: function () { return __href(); }, set: function (u) { __go(String(u)); } });
                var navigator = { userAgent: __ua };
                var __store = { getItem: function (k) { return __get(String(k)); }, setItem: function (k, v) { __set(String(k), String(v)); } };
                Object.defineProperty(window, 'localStorage', { get: function () { if (!__stored) throw new Error('SecurityError: no storage for this document'); return __store; } });
                window.open = function (u) { __open(String(u)); return null; };
                window.setTimeout = function (f, ms) { __later(f, +ms || 0); return 0; };
                window.chrome = { webview: { postMessage: function (m) { __post(m); } } };");
            view.ShowPage(doc, this);
            if (title != DocumentTitle) { DocumentTitle = title; DocumentTitleChanged?.Invoke(this, null); }
            // Scripts with a src attribute are skipped rather than fetched, unlike a browser;
            // inline ones run in document order after the page is shown and its title event
            // raised.
            foreach (var s in doc.DocumentNode.Descendants("script").Where(s => s.Attributes["src"] == null).ToList())
                Run(s.InnerText);
        }

        /// <summary>Storage of the page's origin (scheme, host and port); a page from a string has none, as in WebView2.</summary>
        Dictionary<string, string> Storage()
        {
            Uri u; Dictionary<string, string> s;
            if (!Uri.TryCreate(Source, UriKind.Absolute, out u) || !u.Scheme.StartsWith("http")) return null;
            string origin = u.GetLeftPart(UriPartial.Authority);
            if (!storage.TryGetValue(origin, out s)) storage[origin] = s = new Dictionary<string, string>();
            return s;
        }

        /// <summary>A timer's function runs on the UI thread, and only while its page is still shown.</summary>
        void Later(Engine e, JsValue f, double ms)
        {
            Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, ms))).ContinueWith(_ => ui.Post(__ =>
            {
                if (page == e) try { e.Invoke(f); } catch { }
            }, null));
        }

        internal void Run(string script) { try { page?.Execute(script); } catch { } }

        internal void Open(string uri)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
        }

        internal string Resolve(string href)
        {
            Uri b, u;
            return Uri.TryCreate(Source, UriKind.Absolute, out b) && Uri.TryCreate(b, href, out u) ? u.AbsoluteUri : href;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The control shows the page's text, its links and its buttons, one under another.</summary>
    public class WebView2 : Control
    {
        readonly FlowLayoutPanel body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24) };

        public WebView2() { ForeColor = Color.FromArgb(0xee, 0xf2, 0xf5); Controls.Add(body); }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored, so the user data folder passed to CreateAsync
            // is created but never used, whereas the real control keeps its browser profile there.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void ShowPage(HtmlAgilityPack.HtmlDocument doc, CoreWebView2 c)
        {
            var old = body.Controls.Cast<Control>().ToList();
            body.Controls.Clear();
            old.ForEach(o => o.Dispose());
            var skip = new[] { "script", "style", "title", "head", "a", "button" };
            foreach (var n in doc.DocumentNode.Descendants())
            {
                if (n.Ancestors().Any(a => skip.Contains(a.Name))) continue;
                string text = WebUtility.HtmlDecode(n.InnerText ?? "").Trim();
                if (n.NodeType == HtmlNodeType.Text && text.Length > 0)
                    body.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(Math.Max(200, Width - 60), 0) });
                else if (n.Name == "a" && n.Attributes["href"] != null)
                {
                    var link = new LinkLabel { Text = text.Length > 0 ? text : n.GetAttributeValue("href", ""), AutoSize = true, LinkColor = Color.FromArgb(0xf7, 0x93, 0x1a) };
                    string href = c.Resolve(WebUtility.HtmlDecode(n.GetAttributeValue("href", ""))), target = n.GetAttributeValue("target", "");
                    link.LinkClicked += (o, e) => { if (target == "_blank") c.Open(href); else c.Navigate(href); };
                    body.Controls.Add(link);
                }
                else if (n.Name == "button")
                {
                    var button = new Button { Text = text, AutoSize = true, ForeColor = Color.Black, BackColor = Color.FromArgb(0xf7, 0x93, 0x1a) };
                    string onclick = WebUtility.HtmlDecode(n.GetAttributeValue("onclick", ""));
                    button.Click += (o, e) => c.Run(onclick);
                    body.Controls.Add(button);
                }
            }
        }
    }
}
