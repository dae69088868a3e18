/*
 * Holds the app's texts per language and the language in use, and looks texts up with a fallback
 * to English and then to the key itself. Known reduces any language code to a base language that
 * has texts, and FromWindows and the Rtl flag build on it. Callers set Lang, usually through
 * Known, and every later Get and Rtl reads it, so a change takes effect on the next lookup.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Calnenia
{
    /// <summary>
    /// The app's texts in its three languages and the language now in use. Persian is the site's
    /// default; English is the fallback for a missing text and an unknown system language.
    /// </summary>
    internal static class S
    {
        /// <summary>
        /// Keyed by language, then by text key; each of the three languages here carries the same
        /// thirteen keys. The newText value holds a {0} that callers fill with string.Format, so
        /// any other literal brace in a text would need doubling.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> T = new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                ["wv2"] = "Calnenia needs the Microsoft Edge WebView2 Runtime. Its download page will open now; install it, then start Calnenia again.",
                ["open"] = "Open Calnenia", ["home"] = "Home", ["reload"] = "Reload", ["inBrowser"] = "Open in browser",
                ["update"] = "Check for updates", ["exit"] = "Exit",
                ["newTitle"] = "Update available", ["newText"] = "Calnenia {0} is available. Click here to download it.",
                ["upToDate"] = "You have the latest version.", ["noCheck"] = "Could not check for updates.",
                ["offTitle"] = "You are offline", ["retry"] = "Retry",
            },
            ["fa"] = new Dictionary<string, string>
            {
                ["wv2"] = "Calnenia به Microsoft Edge WebView2 Runtime نیاز دارد. صفحهٔ دانلود آن اکنون باز می‌شود؛ آن را نصب کنید و Calnenia را دوباره اجرا کنید.",
                ["open"] = "باز کردن Calnenia", ["home"] = "صفحهٔ اصلی", ["reload"] = "بارگذاری دوباره", ["inBrowser"] = "باز کردن در مرورگر",
                ["update"] = "بررسی به‌روزرسانی", ["exit"] = "خروج",
                ["newTitle"] = "نسخهٔ تازه آماده است", ["newText"] = "Calnenia {0} منتشر شده است. برای دانلود اینجا کلیک کنید.",
                ["upToDate"] = "تازه‌ترین نسخه را دارید.", ["noCheck"] = "بررسی به‌روزرسانی ممکن نشد.",
                ["offTitle"] = "اتصال برقرار نیست", ["retry"] = "تلاش دوباره",
            },
            ["ar"] = new Dictionary<string, string>
            {
                ["wv2"] = "يحتاج Calnenia إلى Microsoft Edge WebView2 Runtime. ستُفتح صفحة تنزيله الآن؛ ثبّته ثم شغّل Calnenia من جديد.",
                ["open"] = "فتح Calnenia", ["home"] = "الرئيسية", ["reload"] = "إعادة التحميل", ["inBrowser"] = "فتح في المتصفح",
                ["update"] = "التحقق من التحديثات", ["exit"] = "خروج",
                ["newTitle"] = "يتوفر تحديث", ["newText"] = "الإصدار {0} من Calnenia متاح. انقر هنا لتنزيله.",
                ["upToDate"] = "لديك أحدث إصدار.", ["noCheck"] = "تعذّر التحقق من التحديثات.",
                ["offTitle"] = "لا يوجد اتصال", ["retry"] = "إعادة المحاولة",
            },
        };

        /// <summary>
        /// Any string can be assigned, including one with no texts; Get then answers in English for
        /// it.
        /// </summary>
        public static string Lang { get; set; } = "en";
        /// <summary>
        /// An exact match, so a code stored without going through Known, such as "fa-IR", counts as
        /// left-to-right.
        /// </summary>
        public static bool Rtl { get { return Lang == "fa" || Lang == "ar"; } }

        public static string Get(string key)
        {
            Dictionary<string, string> t; string s;
            // A null Lang is looked up as "", which has no table, so the English texts answer. A
            // key found nowhere comes back unchanged, so Get("missing") gives "missing".
            if (T.TryGetValue(Lang ?? "", out t) && t.TryGetValue(key, out s)) return s;
            return T["en"].TryGetValue(key, out s) ? s : key;
        }

        /// <summary>
        /// "fa", "fa-IR" and "FA" all give "fa"; a language without texts gives null.
        /// </summary>
        public static string Known(string code)
        {
            // Keeps the part before the first '-' or '_'. For example, " AR-SA " gives "ar". A
            // null or empty code becomes "", which has no table, so the result is null.
            string l = (code ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
            return T.ContainsKey(l) ? l : null;
        }

        /// <summary>
        /// For example, "ar-EG" gives "ar", while "de-DE" and the invariant culture's empty name
        /// give null and so fall back to "en".
        /// </summary>
        public static string FromWindows() { return Known(CultureInfo.CurrentUICulture.Name) ?? "en"; }
    }
}
