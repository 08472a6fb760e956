/*
 * Each test opens its own WebBoardForm through Harness and acts as the page would, by queuing
 * WindowsInterface calls, or as the user would, by clicking buttons and answering dialogs. It then
 * waits for console lines and other text to appear in the browser's text. The tests share one
 * server through the "program" collection, and several of them read or write real files under the
 * user's personal folder and the server's data folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using WebBoardWindow;
using Xunit;
using static inkWord.Tests.Harness;

namespace inkWord.Tests
{
    // One test for each job that the program does, driven as the page and the user drive it.
    [Collection("program")]
    public class JobTests
    {
        /// <summary>
        /// The personal folder, under which the tests look for the program's zenvotec and webboard
        /// files.
        /// </summary>
        private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        [Fact]
        public void StartShowsLoadingThenThePage()
        {
            using (WebBoardForm form = Start("127.0.0.1:" + Port + "/"))
            {
                // Loading is open as soon as Show returns, while the browser is still hidden; once
                // the page text appears, the browser is visible and Loading has been disposed.
                Loading loading = Application.OpenForms.OfType<Loading>().Single();
                Assert.False(Browser(form).Visible);
                Shows(form, "page loaded, version 3.2.0");
                Assert.True(Browser(form).Visible);
                Assert.True(loading.IsDisposed);
            }
        }

        [Fact]
        public void LoadErrorOffersRetryOnErrorUrlThenCloses()
        {
            // Nothing listens on port 1, so the load fails. The first connectError prompt is
            // answered OK and a second one follows, which Cancel answers, after which the form
            // must dispose itself within 60 seconds; that is why it is not in a using block.
            WebBoardForm form = Start("http://127.0.0.1:1/");
            var messages = Answer(DialogResult.OK, DialogResult.Cancel);
            Pump(() => form.IsDisposed, null, 60);
            Assert.Equal(new[] { LanguageManage.getValue("connectError"), LanguageManage.getValue("connectError") }, messages);
        }

        [Fact]
        public void LanguageComesFromTheCookieAndThePage()
        {
            // The lang cookie is set before Start, so the title is English from the first load;
            // the finally block deletes it so that later tests start without it.
            ZenvotecCookie.IniWriteValue("lang", "en-US");
            try
            {
                using (WebBoardForm form = StartOnPage())
                {
                    Assert.Equal("bravivia（inkWord）", form.Text);
                    Page(form, "WindowsInterface.setLanguage('zh-CN'); console.log('language ' + WindowsInterface.getLanguage())");
                    Shows(form, "language zh-CN");
                    Assert.Equal("bravivia", form.Text);
                    // fsTools is a private static field, read by reflection. Its three controls
                    // come in the order they were added, the hint label and then the two buttons,
                    // and carry the zh-CN texts.
                    FullScreenTools tools = (FullScreenTools)typeof(WebBoardForm).GetField("fsTools", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    Assert.Equal(new[] { "inkWord正在共享你的屏幕", "截屏", "关闭" }, tools.Controls.Cast<Control>().Select(c => c.Text));
                }
            }
            finally
            {
                ZenvotecCookie.IniDeleteValue("lang");
            }
        }

        [Fact]
        public void PageKeepsCookies()
        {
            using (WebBoardForm form = StartOnPage())
            {
                // Set, read, delete and read again in one queued script. After deleteCookie,
                // getCookie gives an empty string.
                Page(form, "WindowsInterface.setCookie('a', '1'); console.log('a=' + WindowsInterface.getCookie('a'));"
                    + "WindowsInterface.deleteCookie('a'); console.log('a after delete=[' + WindowsInterface.getCookie('a') + ']')");
                Shows(form, "a after delete=[]");
                Assert.Contains("a=1", Browser(form).Text);
                // The cookie file is ~/zenvotec/cookie.dat, with a [ZenvotecCookie] section.
                string file = File.ReadAllText(Path.Combine(Home, "zenvotec", "cookie.dat"));
                Assert.Contains("[ZenvotecCookie]", file);
                Assert.Contains("a=", file);
            }
        }

        [Fact]
        public void VersionIsComparedWithTheServers()
        {
            using (WebBoardForm form = StartOnPage())
            {
                Page(form, "console.log('version ' + WindowsInterface.getVersionCode() + ' ' + WindowsInterface.getVersionName())");
                Shows(form, "version 21 3.2.0");
                // Only one answer is readied. compareVersion(21) must not prompt, since the single
                // recorded message has to be updateMessage, which comes from compareVersion(22);
                // Cancel then leaves the form open.
                var messages = Answer(DialogResult.Cancel);
                Page(form, "WindowsInterface.compareVersion(21, 'http://same/'); WindowsInterface.compareVersion(22, 'http://update/'); console.log('compared')");
                Shows(form, "compared");
                Assert.Equal(new[] { LanguageManage.getValue("updateMessage") }, messages);
                Assert.False(form.IsDisposed);

                // A local path instead of a web address. The second prompt must be
                // updateWindowHint plus the path, and half a second later the script's marker file
                // must still be absent, so the path is shown but not run.
                string program = Launchable("update");
                messages = Answer(DialogResult.OK, DialogResult.OK, DialogResult.Cancel);
                Page(form, "WindowsInterface.compareVersion(22, '" + program + "'); console.log('not a web address')");
                Shows(form, "not a web address");
                Assert.Equal(LanguageManage.getValue("updateWindowHint") + "\r\n" + program, messages[1]);
                System.Threading.Thread.Sleep(500);
                Assert.False(File.Exists(program + ".started"));
            }
        }

        [Fact]
        public void ScreenSharingToolbarClosesAndTakesAScreenshot()
        {
            using (WebBoardForm form = StartOnPage())
            {
                Page(form, "WindowsInterface.openScreenSharing(); console.log('desktop ' + WindowsInterface.getDesktopWindow())");
                Shows(form, "desktop ");
                // getDesktopWindow must give a positive number.
                Assert.Matches("desktop [1-9][0-9]*", Browser(form).Text);
                FullScreenTools tools = Application.OpenForms.OfType<FullScreenTools>().Single();
                Assert.True(tools.Visible && tools.TopMost);
                // Close hides the toolbar without disposing it and tells the page through
                // closeScreen(); the next openScreenSharing shows the same instance again.
                tools.CloseButton.PerformClick();
                Shows(form, "closeScreen()");
                Assert.False(tools.Visible);

                Page(form, "WindowsInterface.openScreenSharing()");
                Pump(() => tools.Visible);
                tools.ScreenShotButton.PerformClick();
                Shows(form, "insertScreenImage(data:image/jpeg;base64,");
                // The base64 payload is the text between the data URL prefix and the next ')', a
                // character base64 never contains.
                string image = Browser(form).Text.Split(new[] { "insertScreenImage(data:image/jpeg;base64," }, StringSplitOptions.None)[1].Split(')')[0];
                using (Image screenshot = Image.FromStream(new MemoryStream(Convert.FromBase64String(image))))
                {
                    Assert.Equal(ImageFormat.Jpeg, screenshot.RawFormat);
                }

                // Opening and then closing in the same script leaves the toolbar hidden.
                Page(form, "WindowsInterface.openScreenSharing(); WindowsInterface.closeScreenSharing(); console.log('shared')");
                Shows(form, "shared");
                Assert.False(tools.Visible);
            }
        }

        [Fact]
        public void TextInputGoesToThePage()
        {
            using (WebBoardForm form = StartOnPage())
            {
                RichTextBox input = form.Controls.OfType<RichTextBox>().Single();
                Page(form, "WindowsInterface.startInputText(); console.log('started')");
                Shows(form, "started");
                Assert.True(input.Focused);
                // Setting Text sends it to the page with its quotes intact and then empties the
                // box.
                input.Text = "say \"hi\"";
                Shows(form, "insertInputText(say \"hi\")");
                Assert.Equal("", input.Text);
                // OnKeyPress and OnKeyDown are protected, so Raise calls them by reflection to
                // fake Backspace, Enter and Ctrl+V.
                Raise(input, "OnKeyPress", new KeyPressEventArgs('\b'));
                Raise(input, "OnKeyPress", new KeyPressEventArgs('\r'));
                Shows(form, "enterInputText()");
                Assert.Contains("backSpaceInputText()", Browser(form).Text);

                // The mapping lists are static, so they are cleared of entries from earlier tests
                // before 65 is mapped to B.
                WebBoardForm.inputChangeCodeList.Clear();
                WebBoardForm.inputChangeCodeStrList.Clear();
                Page(form, "WindowsInterface.setInputChangeCode(65, 'B'); console.log('mapped')");
                Shows(form, "mapped");
                Clipboard.SetText("A1");
                Raise(input, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.V));
                // With key code 65 mapped to B, the pasted A1 reaches the page as B1, after an
                // empty first argument.
                Shows(form, "pasteHtmlText(, B1)");

                Page(form, "WindowsInterface.endInputText(); console.log('ended')");
                Shows(form, "ended");
                Assert.False(input.Focused);
            }
        }

        [Fact]
        public void SaveImageWritesTheJpegUnderWebboard()
        {
            using (WebBoardForm form = StartOnPage())
            {
                // One second of slack allows for the resolution of file times when comparing with
                // the saved file's write time.
                DateTime before = DateTime.Now.AddSeconds(-1);
                // Any message box the save shows is closed without an answer.
                OnDialog(f => f.GetType().Name == "MessageBoxForm", f => f.Close(), 1);
                Page(form, "WindowsInterface.saveImage('" + Jpeg() + "'); console.log('saved')");
                Shows(form, "saved");
                // The newest screenshot_*.jpg under ~/webboard is taken as the one just written,
                // and it must be the 4 by 3 image that was sent.
                FileInfo saved = new DirectoryInfo(Path.Combine(Home, "webboard")).GetFiles("screenshot_*.jpg").OrderBy(f => f.LastWriteTime).Last();
                Assert.True(saved.LastWriteTime >= before);
                using (Image image = Image.FromFile(saved.FullName))
                {
                    Assert.Equal(new Size(4, 3), image.Size);
                }
            }
        }

        [Fact]
        public void DownloadedResourceIsSavedInTheCookieFolder()
        {
            using (WebBoardForm form = StartOnPage())
            {
                string saved = Path.Combine(Home, "zenvotec", "notes.txt");
                File.Delete(saved);
                Page(form, "WindowsInterface.openDownloadResource('" + Url + "download/notes.txt', 'txt', 'notes')");
                // The page is told that loading has started before the file exists, so the test
                // then waits for the file and compares it with the copy the server sends.
                Shows(form, "alertMessage(加载中)");
                Pump(() => File.Exists(saved));
                Assert.Equal(File.ReadAllText(Path.Combine(Root, "stubs", "page", "download", "notes.txt")), File.ReadAllText(saved));

                File.Delete(saved);
                File.Delete(Path.Combine(Home, "notes.txt"));
                // A name of ../notes must still end up as ~/zenvotec/notes.txt and not one folder
                // up, in the home folder.
                Page(form, "WindowsInterface.openDownloadResource('" + Url + "download/notes.txt', 'txt', '../notes')");
                Pump(() => File.Exists(saved));
                Assert.False(File.Exists(Path.Combine(Home, "notes.txt")));
            }
        }

        [Fact]
        public void LookVideoOpensTheVideoForm()
        {
            // A 100-byte file in the server's data folder, which the server sends at Url +
            // lesson.mp4.
            File.WriteAllBytes(Path.Combine(Data, "lesson.mp4"), new byte[100]);
            using (WebBoardForm form = StartOnPage())
            {
                Page(form, "WindowsInterface.lookVideo('" + Url + "lesson.mp4')");
                Pump(() => Application.OpenForms.OfType<VideoForm>().Any());
                using (VideoForm video = Application.OpenForms.OfType<VideoForm>().Single())
                {
                    Rectangle area = Screen.PrimaryScreen.WorkingArea;
                    // The video window is 80% of the primary screen's working area, truncated: a
                    // 1920 by 1040 area gives 1536 by 832.
                    Assert.Equal(new Size((int)(area.Width * 0.8), (int)(area.Height * 0.8)), video.Size);
                    // A non-HTML page shows as its url, content type and length, so this proves
                    // the video was fetched.
                    Pump(() => Browser(video).Text.Contains(Url + "lesson.mp4 (video/mp4, 100 bytes)"));
                }
            }
        }

        [Fact]
        public void UploadsReportProgressAndCompletion()
        {
            string clip = Path.Combine(Data, "clip.mp4");
            // A 1 MiB clip (1,048,576 bytes) goes up in 128 chunks of 8192 bytes, with progress
            // reported after each; the 3-byte file takes a single chunk.
            File.WriteAllBytes(clip, Enumerable.Range(0, 1 << 20).Select(i => (byte)i).ToArray());
            string small = Path.Combine(Data, "small.mp4");
            File.WriteAllBytes(small, new byte[] { 1, 2, 3 });
            using (WebBoardForm form = StartOnPage())
            {
                PickFile(clip);
                // The arguments are key id, secret, token, endpoint, bucket and the address prefix
                // that completions report.
                Page(form, "WindowsInterface.uploadVideo('video1', 'id', 'secret', 'token', '127.0.0.1:" + Port + "', 'bucket', '" + Url + "bucket/')");
                Shows(form, "alertMessage(正在上传 1%, 0)");

                // A second upload starts while the first is still running.
                PickFile(small);
                Page(form, "WindowsInterface.uploadScheuleVideo('video2')");
                // Both completions must arrive, each with the prefix plus the upload name and
                // .mp4.
                Shows(form, "uploadScheduleVideoComplete(" + Url + "bucket/video2.mp4)");
                Shows(form, "uploadScheduleVideoComplete(" + Url + "bucket/video1.mp4)");
                // A 40% progress message and the success message must both have reached the page.
                Assert.Contains("alertMessage(正在上传 40%, 0)", Browser(form).Text);
                Assert.Contains("alertMessage(上传成功, 1)", Browser(form).Text);
                // The clip is read back from the server and the small file from the bucket folder
                // under Data, both byte for byte.
                Assert.Equal(File.ReadAllBytes(clip), new System.Net.WebClient().DownloadData(Url + "bucket/video1.mp4"));
                Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(Data, "bucket", "video2.mp4")));
            }
        }

        [Fact]
        public void UploadToAStoppedServerReportsTheFailure()
        {
            string clip = Path.Combine(Data, "clip.mp4");
            File.WriteAllBytes(clip, new byte[10]);
            using (WebBoardForm form = StartOnPage())
            {
                PickFile(clip);
                // Port 1 refuses the connection, so the upload fails before any data is sent; the
                // page must get the failure message and no completion.
                Page(form, "WindowsInterface.uploadVideo('lost', 'id', 'secret', 'token', '127.0.0.1:1', 'bucket', '" + Url + "bucket/')");
                Shows(form, "alertMessage(上传失败, 1)");
                Assert.DoesNotContain("uploadScheduleVideoComplete", Browser(form).Text);
            }
        }

        [Fact]
        public void ClosingAsksThePageAndExitCloses()
        {
            // Not in a using block, since the test expects the form to dispose itself.
            WebBoardForm form = StartOnPage();
            Page(form, "window.ZenvotecRoomComponent = {}; window.closeRoom = function () { console.log('room closed') }");
            // While the page has a ZenvotecRoomComponent, Close must call the page's closeRoom and
            // leave the form open.
            form.Close();
            Shows(form, "room closed");
            Assert.False(form.IsDisposed);
            Page(form, "window.ZenvotecRoomComponent = undefined");
            // Without that component, Close goes through and the form is disposed.
            form.Close();
            Pump(() => form.IsDisposed);
        }

        [Fact]
        public void ContextMenuAndDownloadHandler()
        {
            using (WebBoardForm form = StartOnPage())
            {
                ContextMenuStrip menu = Browser(form).ContextMenuStrip;
                menu.Show(Browser(form), new Point(10, 10));
                // The items come from the program's MenuHandler each time the menu opens.
                Assert.Equal(new[] { "Refresh", "Show DevTools" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
                menu.Items[1].PerformClick();
                Form devTools = Application.OpenForms.Cast<Form>().Single(f => f.Text == "DevTools");
                // The handler is called directly with command 26502, after which the DevTools
                // window must be disposed.
                new WebBoardForm.MenuHandler().OnContextMenuCommand(Browser(form), Browser(form).GetBrowser(), null, null, (CefMenuCommand)26502, CefEventFlags.None);
                Assert.True(devTools.IsDisposed);

                Page(form, "console.log('before refresh')");
                Shows(form, "before refresh");
                // Closed first so that the next Show opens the menu afresh.
                menu.Close();
                menu.Show(Browser(form), new Point(10, 10));
                menu.Items[0].PerformClick();
                // Refresh loads the page again, replacing the text that held the earlier console
                // line.
                Pump(() => !Browser(form).Text.Contains("before refresh") && Browser(form).Text.Contains("page loaded"));

                string target = Path.Combine(Data, "saved-notes.txt");
                var offered = PickFile(target);
                // The relative path is resolved against the page address; the file arrives as an
                // attachment, so it goes through the program's download handler and a save dialog.
                Page(form, "window.open('download/notes.txt')");
                Pump(() => File.Exists(target));
                // The save dialog's suggested name must be this Windows-style Downloads path for
                // the current user name.
                Assert.Equal(@"C:\Users\" + Environment.UserName + @"\Downloads\notes.txt", offered.Single());
                Assert.Equal(File.ReadAllText(Path.Combine(Root, "stubs", "page", "download", "notes.txt")), File.ReadAllText(target));
            }
        }

        private static void Raise(Control control, string method, EventArgs e)
        {
            // Looks up the protected method on Control by name and invokes it on control with e.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        private static string Jpeg()
        {
            // A blank 4 by 3 bitmap, encoded as JPEG and then base64, the form saveImage takes.
            using (Bitmap bitmap = new Bitmap(4, 3))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
