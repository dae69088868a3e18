using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calnenia.Tests
{
    /// <summary>
    /// One UI thread for all tests, as the program's own: forms are made, shown and driven on it,
    /// and the tests wait on the outcome. Settings go to a folder of the test run.
    /// </summary>
    static class Ui
    {
        public const string Site = "https://calnenia.net/";
        /// <summary>The copy of stubs/data that stubs/server.py serves (stubs/here.sh lays it).</summary>
        public const string Served = "/var/lib/calnenia-stand-in/data/";
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "calnenia-tests-" + Guid.NewGuid().ToString("N"));
        static readonly Control marshal = Start();

        /// <summary>The thread touches no static member here: the class is still being set up.</summary>
        static Control Start()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Control c = null;
            var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                // An error on the UI thread fails the test that waits, not the whole run.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (o, e) => Console.Error.WriteLine(e.Exception);
                c = new Control();
                c.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            return c;
        }

        public static T Run<T>(Func<T> f) { return (T)marshal.Invoke(f); }
        public static void Run(Action a) { marshal.Invoke(a); }

        /// <summary>Starts an async member on the UI thread and waits here for it to end.</summary>
        public static void Await(object o, string method, params object[] args)
        {
            Assert.True(Run(() => (Task)Call(o, method, args)).Wait(30000), method + " did not end");
        }

        public static void Until(Func<bool> done, string what, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Run(done))
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>A shown main window whose first site page has loaded.</summary>
        public static MainForm Open(string start)
        {
            var f = Run(() => { var m = new MainForm(null, start); m.Show(); return m; });
            Until(() => Get<string>(f, "lastSiteUrl") == start, start);
            return f;
        }

        public static void Close(MainForm f) { Run(() => f.Close()); }

        /// <summary>Ends a window that was made but never shown, which Close leaves alone.</summary>
        public static void Drop(MainForm f) { Run(() => { Get<NotifyIcon>(f, "tray").Dispose(); f.Dispose(); }); }

        public static object Call(object o, string method, params object[] args)
        {
            var t = o as Type ?? o.GetType();
            return t.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(o is Type ? null : o, args);
        }

        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        public static void Set(object o, string field, object value)
        {
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);
        }

        /// <summary>The open balloon of the tray icon with this text (Mono shows it as a form).</summary>
        public static bool Balloon(string text)
        {
            return Application.OpenForms.Cast<Form>().Any(b => b.Visible && b.Text == text);
        }

        public static string[] MenuItems(MainForm f)
        {
            return Get<NotifyIcon>(f, "tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray();
        }
    }
}
