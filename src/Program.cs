using System;
using System.Net;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;

namespace Calnenia
{
    internal static class Program
    {
        /// <summary>
        /// Major.minor.build from the file version; "0.0.0" when it cannot be read.
        /// </summary>
        public static readonly string Version = ReadVersion();
        static string ReadVersion()
        {
            try
            {
                var i = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                string v = i.FileMajorPart + "." + i.FileMinorPart + "." + i.FileBuildPart;
                if (v != "0.0.0") return v;
            }
            catch { }
            return "0.0.0";
        }

        [STAThread]
        static int Main(string[] args)
        {
            string selftest = null, start = null;
            for (int i = 0; i < args.Length; i++)
            {
                // --selftest takes the next argument as the screenshot path; a site URL anywhere
                // in the arguments sets the start page, and the last one wins.
                if (args[i] == "--selftest" && i + 1 < args.Length) selftest = args[++i];
                else if (MainForm.IsSite(args[i])) start = args[i];
            }
            bool first;
            // A self-test uses its own mutex name so it can run
            // next to a real window.
            using (var mutex = new System.Threading.Mutex(true,
                selftest == null ? "Calnenia.Desktop.Single" : "Calnenia.Desktop.Test." + Guid.NewGuid(), out first))
            {
                // A second normal launch only wakes the running window and exits with 0.
                if (!first) { Native.ActivateExisting(); return 0; }
                // Adds TLS 1.2 and 1.3 to whatever is already enabled for the HttpClient requests.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var f = new MainForm(selftest, start);
                Application.Run(f);
                // Process exit code: 0 for a normal run or a passing self-test, otherwise the
                // failure code set by MainForm.
                return f.ExitCode;
            }
        }
    }
}
