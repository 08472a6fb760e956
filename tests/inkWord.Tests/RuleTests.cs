/*
 * Tests in the shared "program" collection check the language tables, the page's input-change-code
 * calls, the cookie INI file, the cache cleanup at startup and which addresses the page may open.
 * The language tests change the static WebBoardForm.Country and reset it to 1 in finally, so later
 * tests see the default. The browser tests start a form on its page, run script there and wait for
 * a console line before asserting, so each check follows the script it depends on.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WebBoardWindow;
using Xunit;
using static inkWord.Tests.Harness;

namespace inkWord.Tests
{
    // The rules that the jobs rest on.
    [Collection("program")]
    public class RuleTests
    {
        /// <summary>
        /// The "zenvotec" folder under the user's Personal folder, where the cookie and cache tests
        /// work directly.
        /// </summary>
        private static readonly string Cookies = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "zenvotec");

        [Fact]
        public void UnknownOrMissingLanguageFallsBackByCountry()
        {
            try
            {
                // With Country 1, the lowercase name "en-us" is not kept and the language falls
                // back to zh-CN.
                LanguageManage.setLanguageName("en-us");
                Assert.Equal("zh-CN", LanguageManage.languageName);
                Assert.Equal("bravivia", LanguageManage.getValue("titleText"));
                WebBoardForm.Country = 2;
                // With Country 2, a null name falls back to en-US instead.
                LanguageManage.setLanguageName(null);
                Assert.Equal("en-US", LanguageManage.languageName);
                Assert.Equal("Noosphere is sharing your screen", LanguageManage.getValue("fullScreenHint"));
                // A key missing from the table reads as an empty string.
                Assert.Equal("", LanguageManage.getValue("noSuchKey"));
            }
            finally
            {
                // Country is static, so it is reset even when an assert fails.
                WebBoardForm.Country = 1;
            }
        }

        [Fact]
        public void CountryOneHasTwoTablesTheOthersThree()
        {
            try
            {
                LanguageManage.setLanguageName("ms-MY");
                Assert.Equal("ms-MY", LanguageManage.languageName);
                Assert.Equal("bravivia（inkWord）", LanguageManage.getValue("titleText"));
                // Under Country 1, ms-MY keeps its name but this key reads the English text, while
                // Country 2 gives the Malay text for the same key.
                Assert.Equal("Yes", LanguageManage.getValue("connectButton"));
                WebBoardForm.Country = 2;
                LanguageManage.setLanguageName("ms-MY");
                Assert.Equal("Ya", LanguageManage.getValue("connectButton"));
                LanguageManage.setLanguageName("zh-CN");
                Assert.Equal("Noosphere正在共享你的屏幕", LanguageManage.getValue("fullScreenHint"));
            }
            finally
            {
                WebBoardForm.Country = 1;
            }
        }

        [Fact]
        public void InputChangeCodesOutsideTheirBoundsAreIgnored()
        {
            using (WebBoardForm form = StartOnPage())
            {
                // The code lists are static and shared across forms, so they are cleared before
                // the check.
                WebBoardForm.inputChangeCodeList.Clear();
                WebBoardForm.inputChangeCodeStrList.Clear();
                // Codes 0 and 65536 fall outside 1..65535, and "ee" and "" are not one character
                // long, so only [1,'b'] and [65535,'c'] are kept.
                Page(form, "[[0, 'a'], [1, 'b'], [65535, 'c'], [65536, 'd'], [66, 'ee'], [67, '']].forEach(function (c) {"
                    + " WindowsInterface.setInputChangeCode(c[0], c[1]) }); console.log('codes set')");
                // This waits for the console line, so all six calls have run before the asserts.
                Shows(form, "codes set");
                Assert.Equal(new object[] { 1, 65535 }, WebBoardForm.inputChangeCodeList.Cast<object>());
                Assert.Equal(new object[] { "b", "c" }, WebBoardForm.inputChangeCodeStrList.Cast<object>());
            }
        }

        [Fact]
        public void CookieFileReadsOverwritesAndEmptiesOnDelete()
        {
            string file = Path.Combine(Cookies, "cookie.dat");
            // The file is deleted so that the exact line list checked below comes only from these
            // writes.
            File.Delete(file);
            ZenvotecCookie.IniWriteValue("rule", "first");
            // The second write replaces the value in place, leaving one header and one key line.
            ZenvotecCookie.IniWriteValue("rule", "second");
            Assert.Equal("second", ZenvotecCookie.IniReadValue("rule"));
            Assert.Equal(new[] { "[ZenvotecCookie]", "rule=second" }, File.ReadAllLines(file));
            ZenvotecCookie.IniWriteValue("long", new string('x', 300));
            // 300 characters are written but only 254 are read back.
            Assert.Equal(254, ZenvotecCookie.IniReadValue("long").Length);
            ZenvotecCookie.IniDeleteValue("rule");
            Assert.Equal("", ZenvotecCookie.IniReadValue("rule"));
            // Deleting leaves the line "rule=" with an empty value.
            Assert.Contains("rule=", File.ReadAllLines(file));
            File.AppendAllText(file, "[Other]\r\nelsewhere=1\r\n");
            // A key under another section is not found, because reads look only in the
            // ZenvotecCookie section.
            Assert.Equal("", ZenvotecCookie.IniReadValue("elsewhere"));
        }

        [Fact]
        public void StartClearsTheCacheButKeepsDatFiles()
        {
            string cache = Path.Combine(Cookies, "Local", "cache");
            Directory.CreateDirectory(Path.Combine(cache, "Cache"));
            File.WriteAllText(Path.Combine(cache, "Cache", "entry"), "");
            File.WriteAllText(Path.Combine(cache, "index"), "");
            File.WriteAllText(Path.Combine(Cookies, "keep.dat"), "");
            File.WriteAllText(Path.Combine(Cookies, "old.txt"), "");
            // Building and disposing a form runs the startup cleanup.
            new WebBoardForm().Dispose();
            Assert.True(File.Exists(Path.Combine(Cookies, "keep.dat")));
            Assert.False(File.Exists(Path.Combine(Cookies, "old.txt")));
            Assert.False(File.Exists(Path.Combine(cache, "Cache", "entry")));
            Assert.False(File.Exists(Path.Combine(cache, "index")));
        }

        [Fact]
        public void OnlyThePagesOwnAddressesBringTheConnectDialog()
        {
            using (WebBoardForm form = StartOnPage())
            {
                // Message boxes are recorded and answered with Cancel.
                var messages = Answer(DialogResult.Cancel);
                // The port refuses the connection, and the address is not one of the page's own.
                Page(form, "window.open('http://127.0.0.1:1/elsewhere')");
                Page(form, "console.log('after the failed load')");
                // The page still responds after the failed load, so the empty list is checked only
                // after the open has been handled.
                Shows(form, "after the failed load");
                Assert.Empty(messages);
            }
        }

        [Fact]
        public void OnlyWebAddressesAreOpened()
        {
            using (WebBoardForm form = StartOnPage())
            {
                string program = Launchable("browser");
                // A local program path, not a web address, is passed to the browser call.
                Page(form, "WindowsInterface.openBrowserUrl('" + program + "'); console.log('not a web address')");
                Shows(form, "not a web address");
                // The pause gives a launched program time to create its ".started" file before the
                // check.
                System.Threading.Thread.Sleep(500);
                Assert.False(File.Exists(program + ".started"));
            }
        }
    }
}
