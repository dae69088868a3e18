/*
 * Checks the rules under the features: S's language table directly, and MainForm's static and
 * private members through Ui's reflection helpers. Tests that change S.Lang or the settings file
 * restore it or write their own, because every test shares one process and Ui's data folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Calnenia.Tests
{
    /// <summary>The rules the features rest on, through MainForm and S as the program builds them.</summary>
    public class RulesTests
    {
        [Fact]
        public void LanguageChoiceTextsAndDirection()
        {
            // Known ignores case and region tags. It maps only to fa, en or ar, and gives null for
            // other or empty input.
            Assert.Equal("fa", S.Known("fa-IR"));
            Assert.Equal("en", S.Known("EN"));
            Assert.Equal("ar", S.Known("ar"));
            Assert.Null(S.Known("de"));
            Assert.Null(S.Known(""));
            // S.Lang is static and is read by the other tests, so it is put back in finally.
            string was = S.Lang;
            try
            {
                S.Lang = "fa";
                Assert.True(S.Rtl);
                Assert.NotEqual("Retry", S.Get("retry"));
                S.Lang = "ar";
                Assert.True(S.Rtl);
                // A language without texts falls back to English, left to right.
                S.Lang = "de";
                Assert.Equal("Retry", S.Get("retry"));
                Assert.False(S.Rtl);
            }
            finally { S.Lang = was; }
        }

        [Fact]
        public void SiteIsTheDomainAndItsSubdomainsOverHttpOrHttps()
        {
            Assert.True(MainForm.IsSite("https://calnenia.net/"));
            Assert.True(MainForm.IsSite("http://app.CALNENIA.net/x"));
            // The host must be calnenia.net itself or end in ".calnenia.net", with case ignored.
            // That dot is why evilcalnenia.net fails.
            Assert.False(MainForm.IsSite("https://evilcalnenia.net/"));
            Assert.False(MainForm.IsSite("https://calnenia.net.example.com/"));
            // Only http and https count, and a bare host with no scheme fails.
            Assert.False(MainForm.IsSite("ftp://calnenia.net/"));
            Assert.False(MainForm.IsSite("calnenia.net"));
        }

        [Fact]
        public void NewerComparesThreeNumericParts()
        {
            // Newer is private and static, so Ui.Call invokes it with a null target.
            Func<string, string, bool> newer = (a, b) => (bool)Ui.Call(typeof(MainForm), "Newer", a, b);
            // The parts compare as numbers, so 10 beats 9.
            Assert.True(newer("1.10", "1.9"));
            Assert.True(newer("1.0.1", "1.0.0"));
            // A missing part compares equal to 0, so 2.0 is not newer than 2.
            Assert.False(newer("2.0", "2"));
            // Only three parts are compared, so the fourth part, 9, is ignored.
            Assert.False(newer("1.0.0.9", "1.0.0"));
            Assert.False(newer("0.9.9", "1.0.0"));
            // A non-numeric middle part still lets 1.x.1 count as newer than 1.0.0.
            Assert.True(newer("1.x.1", "1.0.0"));
        }

        [Fact]
        public void QuoteReadsPriceChangeAndDigits()
        {
            // Quote reads only the cached file, so a form that was never constructed serves.
            var f = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            // Keeps the finalizer from running on the half-built form.
            GC.SuppressFinalize(f);
            // The cases cover a price given as a string, a numeric price, a missing pc and d, and
            // a nested price.
            Ui.Set(f, "quotesJson", "{\"EURUSD\":{\"p\":\"1.0842\",\"pc\":1.0861,\"d\":4},\"NDX\":{\"p\":18250.4,\"pc\":18100,\"d\":0}," +
                "\"SOL\":{\"p\":142.35},\"BIG\":{\"p\":2500},\"NEST\":{\"p\":{\"v\":1}}}");
            Action<string, double, double, int> check = (id, last, prev, dg) =>
            {
                var a = new object[] { id, 0.0, 0.0, 0 };
                // Quote writes its results to out parameters, and reflection copies them back into
                // array a.
                Ui.Call(f, "Quote", a);
                Assert.Equal(new object[] { last, prev, dg }, new[] { a[1], a[2], a[3] });
            };
            check("EURUSD", 1.0842, 1.0861, 4);
            check("NDX", 18250.4, 18100, 0);
            // Without d, SOL at 142.35 gets 2 digits while BIG at 2500 gets 0, so the default
            // depends on the price.
            check("SOL", 142.35, 0, 2);
            check("BIG", 2500, 0, 0);
            // A price given as an object reads as 0, the same as an unknown id.
            check("NEST", 0, 0, 2);
            check("GOLD", 0, 0, 2);
            Assert.Equal(65000.5, (double)Ui.Call(f, "Num", "{\"lastPrice\":\"65000.50\"}", "lastPrice"));
            // Num parses a numeric string, and text that does not parse gives 0.
            Assert.Equal(0.0, (double)Ui.Call(f, "Num", "{\"lastPrice\":\"n/a\"}", "lastPrice"));
        }

        [Fact]
        public void SavedBoundsApplyOnlyWhenTheyFitAScreen()
        {
            Func<string[], MainForm> start = lines =>
            {
                // Writes settings.txt into the data folder that Ui set as XDG_DATA_HOME, then
                // builds the form.
                Directory.CreateDirectory(Path.Combine(Ui.Data, "Calnenia"));
                File.WriteAllLines(Path.Combine(Ui.Data, "Calnenia", "settings.txt"), lines);
                return Ui.Run(() => new MainForm(null, null));
            };

            var off = start(new[] { "lang=en", "bounds=9000,9000,1000,700", "max=0" });
            // Bounds that land on no screen are ignored, and the form is centered at its default
            // 1280×820.
            Assert.Equal(FormStartPosition.CenterScreen, off.StartPosition);
            Assert.Equal(new Size(1280, 820), off.Size);
            Ui.Drop(off);

            var small = start(new[] { "bounds=10,10,800,500" });
            // 800×500 is refused too, so the size is also checked, not only the position.
            Assert.Equal(FormStartPosition.CenterScreen, small.StartPosition);
            Assert.Equal(new Size(1280, 820), small.Size);
            Ui.Drop(small);

            // A malformed bounds value stops the reading: the language before it holds, "max" is never read.
            var bad = start(new[] { "lang=ar", "bounds=10,10,x", "max=1" });
            Assert.Equal("ar", S.Lang);
            // The value 1 for max is never applied, so the window stays normal.
            Assert.Equal(FormWindowState.Normal, bad.WindowState);
            Ui.Drop(bad);
        }
    }
}
