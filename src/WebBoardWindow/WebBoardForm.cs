/*
 * Hosts a Chromium web page in a single Windows Forms window and bridges between that page and the
 * desktop. The constructor picks folders and start addresses from Country, clears old cache files,
 * starts CEF with its message loop pumped on the UI thread, and builds the screen-sharing toolbar.
 * Load then creates the browser, exposes a WindowsInterface object to the page's script, and keeps
 * the browser hidden behind a loading form until the first frame starts loading. Page calls and
 * upload callbacks reach the form through the static webBoardForm and marshal onto the UI thread
 * with Invoke. Results go back to the page as script strings run in the main frame. Closing is
 * cancelled and handed to the page until its script calls exit().
 */
namespace WebBoardWindow
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Aliyun.OSS;
    using CefSharp;
    using CefSharp.WinForms;

    /// <summary>
    /// The static webBoardForm field points at the last instance built, and every WindowsInterface
    /// method and every static callback works on that instance.
    /// </summary>
    public class WebBoardForm : Form
    {
        /// <summary>
        /// Country picks the branch in the constructor: 1 uses the first folder and address set and
        /// a zh-CN default language, 2 uses the second, and any other value uses the third.
        /// </summary>
        public static int Country = 1;
        private Loading loadingForm;
        private Timer mouseEventTimer;
        private IContainer components;

        /// <summary>
        /// These initial values are replaced in every constructor branch, so they only matter
        /// before the first WebBoardForm is built.
        /// </summary>
        public static string cookiePath =
            Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\studyhall";
        public static string FilePath =
            Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\studyhall\Local";

        // <summary>
        // 最新软件版本
        // </summary>
        private static int versionCode = 21;

        private static string versionName = "3.2.0";

        /// <summary>
        /// Shared instance for static callers; the WindowsInterface object and the upload callbacks
        /// dereference it, so they need a constructed form.
        /// </summary>
        private static WebBoardForm webBoardForm;
        private static FullScreenTools fsTools;
        private static VideoForm videoForm;

        private ChromiumWebBrowser webCom;
        /// <summary>
        /// Stays false until WindowsInterface.exit sets it, and WebBoardForm_FormClosing cancels
        /// every close while it is false.
        /// </summary>
        private bool canClose;
        internal string schoolUrl;
        /// <summary>
        /// Parallel lists: the character code at index j in inputChangeCodeList is replaced on
        /// paste by the first character of the string at index j in inputChangeCodeStrList.
        /// </summary>
        public static ArrayList inputChangeCodeList = new ArrayList();
        public static ArrayList inputChangeCodeStrList = new ArrayList();
        /// <summary>
        /// Set by KeyDown for Ctrl+V, then read by the KeyPress event of the same keystroke to
        /// swallow the control character that paste produces.
        /// </summary>
        private bool isPreventKey;
        private string url = "https://server.studyhall.example/LshIndexW.html";
        private string errorUrl = "https://cdn.studyhall.example/LshIndexW.html?netType=2";
        private RichTextBox textBox_input;

        [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern IntPtr GetDesktopWindow();
        [DllImport("user32.dll", CharSet=CharSet.Auto)]
        public static extern int GetWindowLong(HandleRef hWnd, int nIndex);
        [DllImport("user32.dll", CharSet=CharSet.Auto, ExactSpelling=true)]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo);
        [DllImport("user32.dll", CharSet=CharSet.Auto)]
        public static extern IntPtr SetWindowLong(HandleRef hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The order of steps matters: paths first, then cache clearing, then CEF start, then the
        /// language lookup, which needs the toolbar that it labels.
        /// </summary>
        public WebBoardForm()
        {
            if (Country == 1)
            {
                cookiePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\zenvotec";
                FilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\zenvotec\Local";
                url = "https://server.quillpad.example/study";
                errorUrl = "https://server.quillpad.example/study?netType=2";
            }
            else if (Country == 2)
            {
                cookiePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\studyhall";
                FilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\studyhall\Local";
                url = "https://server.studyhall.example/LshIndexW.html";
                errorUrl = "https://cdn.studyhall.example/LshIndexW.html?netType=2";
            }
            else
            {
                cookiePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\studyhallCN";
                FilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\studyhallCN\Local";
                url = "https://cn.studyhall.example/LshIndexW.html";
                errorUrl = "https://cn.studyhall.example/LshIndexW.html?netType=2";
            }
            // CreateDirectory also builds the parent folder, so cookiePath exists afterwards too.
            if (!Directory.Exists(FilePath))
            {
                Directory.CreateDirectory(FilePath);
            }
            // Runs before Cef.Initialize below points CEF at the same cache folder, so the files
            // are cleared before the browser starts using that folder.
            ClearCache();

            // The point size is 792 divided by the horizontal DPI: 8.25 at 96 DPI, 5.5 at 144 DPI.
            // Name, style, unit and charset are kept.
            this.Font = new Font(this.Font.Name, 792 / this.CreateGraphics().DpiX, this.Font.Style, this.Font.Unit, this.Font.GdiCharSet, this.Font.GdiVerticalFont);

            InitializeComponent();

            mouseEventTimer = new Timer();
            mouseEventTimer.Interval = 100;
            mouseEventTimer.Tick += new System.EventHandler(mouseEventTimer_Tick);

            // CEF初始化设置
            CefSharp.WinForms.CefSettings settings = new CefSharp.WinForms.CefSettings();
            //开启视频监控
            settings.CefCommandLineArgs.Add("enable-media-stream", "enable-media-stream");
            //视频监控免电脑权限开启提示
            settings.CefCommandLineArgs.Add("use-fake-ui-for-media-stream", "use-fake-ui-for-media-stream");
            // The command-line switch and MultiThreadedMessageLoop both turn off CEF's own UI
            // thread, so CEF work runs only when Application_Idle pumps it.
            settings.CefCommandLineArgs["multi-threaded-message-loop"] = "0";
            //设置此初始化不开启多线程
            settings.MultiThreadedMessageLoop = false;
            Application.Idle += Application_Idle;
            //关闭CEF日志输出
            settings.LogSeverity = CefSharp.LogSeverity.Disable;
            //设置cookie存储路径
            settings.CachePath = FilePath + "\\cache";
            // CEF must be initialized before any ChromiumWebBrowser is created, which happens
            // later in WebBoardForm_Load.
            Cef.Initialize(settings);

            // The toolbar's buttons both hide the toolbar and call the page's closeScreen; the
            // screenshot button also captures the screen.
            fsTools = new FullScreenTools();
            fsTools.CloseButton.Click += new EventHandler(CloseButton_Click);
            fsTools.ScreenShotButton.Click += new EventHandler(ScreenshotButton_Click);

            webBoardForm = this;

            // An empty or missing saved language falls back to zh-CN when Country is 1 and to
            // en-US otherwise.
            string languageName = ZenvotecCookie.IniReadValue("lang");
            if (string.IsNullOrEmpty(languageName))
            {
                if (Country == 1)
                {
                    languageName = "zh-CN";
                }
                else
                {
                    languageName = "en-US";
                }
            }
            LanguageManage.setLanguageName(languageName);
            fsTools.setText(LanguageManage.getValue("fullScreenHint"), LanguageManage.getValue("fullScreenButton"), LanguageManage.getValue("fullScreenCancel"));
            this.Text = LanguageManage.getValue("titleText");
        }

        /// <summary>
        /// Each time the WinForms loop goes idle, one batch of CEF work runs on the UI thread;
        /// without this handler the page would not load or repaint.
        /// </summary>
        private void Application_Idle(object sender, EventArgs e)
        {
            Cef.DoMessageLoopWork();
        }

        /// <summary>
        /// Only system commands with the two listed wParam values are altered; every other message
        /// passes to base.WndProc unchanged.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x112) // WM_SYSCOMMAND
            {
                int wParam = (int)m.WParam;

                switch (wParam)
                {
                    case 0xF120: // SC_RESTORE, turned into SC_MAXIMIZE
                        m.WParam = new IntPtr(61488);
                        break;
                    case 0xF122: // Restore by double-clicking the caption
                        m.WParam = IntPtr.Zero;
                        break;
                }
            }
            // base receives the changed wParam, so a restore request becomes a maximize and a
            // caption double-click becomes a command of zero.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Clears three folders one level deep; subfolders and their files are not touched. Errors
        /// on the first folder are shown in a message box, while errors on the other two are
        /// ignored.
        /// </summary>
        private void ClearCache()
        {
            string clearFilePath = FilePath + @"\cache\Cache";
            if (Directory.Exists(clearFilePath))
            {
                DirectoryInfo dir = new DirectoryInfo(clearFilePath);
                FileInfo[] fileArr = dir.GetFiles();
                foreach (FileInfo fileInfo in fileArr)
                {
                    try
                    {
                        fileInfo.Delete();
                    }
                    catch (IOException exception)
                    {
                        MessageBox.Show(exception.Message);
                    }
                }
            }
            // This second pass clears the top-level files of the cache folder, not the Cache
            // subfolder handled above.
            clearFilePath = FilePath + @"\cache";
            if (Directory.Exists(clearFilePath))
            {
                DirectoryInfo dir = new DirectoryInfo(clearFilePath);
                FileInfo[] fileArr = dir.GetFiles();
                foreach (FileInfo fileInfo in fileArr)
                {
                    try
                    {
                        fileInfo.Delete();
                    }
                    catch (IOException)
                    {
                    }
                }
            }

            if (Directory.Exists(cookiePath))
            {
                DirectoryInfo dir = new DirectoryInfo(cookiePath);
                FileInfo[] fileArr = dir.GetFiles();
                foreach (FileInfo fileInfo in fileArr)
                {
                    // Any file whose full path contains ".dat" anywhere is kept: "settings.dat"
                    // and "a.data" stay, "log.txt" is deleted.
                    if (fileInfo.FullName.IndexOf(".dat") <= -1)
                    {
                        try
                        {
                            fileInfo.Delete();
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends screen sharing from the toolbar; the page's closeScreen is expected to bring the
        /// main window back through closeScreenSharing.
        /// </summary>
        private void CloseButton_Click(object sender, EventArgs e)
        {
            fsTools.Hide();
            webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.closeScreen();");
        }

        /// <summary>
        /// The main window is minimized during screen sharing and the toolbar is hidden first, so
        /// the capture shows what lies beneath them.
        /// </summary>
        private void ScreenshotButton_Click(object sender, EventArgs e)
        {
            // 截图
            fsTools.Hide();
            webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.closeScreen();");
            // The bitmap matches the primary screen's working area, so the taskbar is left out; a
            // 1920x1040 work area gives a 1920x1040 image.
            Bitmap bmp = new Bitmap(Screen.PrimaryScreen.WorkingArea.Width, Screen.PrimaryScreen.WorkingArea.Height);
            int locationX = Screen.PrimaryScreen.WorkingArea.X;
            int locationY = Screen.PrimaryScreen.WorkingArea.Y;
            using (Graphics graphics = Graphics.FromImage(bmp))
            {
                graphics.CopyFromScreen(locationX, locationY, 0, 0, bmp.Size);
            }
            // The image is encoded as JPEG in memory and turned into a data URI, so the page can
            // use it without a file on disk.
            MemoryStream stream = new MemoryStream();
            bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            bmp.Dispose();
            byte[] bytes = new byte[stream.Length];
            stream.Position = 0;
            stream.Read(bytes, 0, (int) stream.Length);
            stream.Close();
            // The base64 alphabet has no double quote or backslash, so the data URI fits inside
            // the quoted script argument as it is.
            string base64String = "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
            webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.insertScreenImage(\"" + base64String + "\");");
        }

        /// <summary>
        /// Runs after the constructor, when CEF is already initialized, and builds the browser that
        /// the rest of the form uses.
        /// </summary>
        private void WebBoardForm_Load(object sender, EventArgs e)
        {
            // 判断界面参数，为空即默认界面
            if (string.IsNullOrEmpty(schoolUrl))
            {
                // An empty schoolUrl falls back to the address chosen by Country in the
                // constructor.
                schoolUrl = url;
            }
            // 判断界面链接
            if (!schoolUrl.StartsWith("http"))
            {
                schoolUrl = "http://" + schoolUrl;
            }

            // 浏览器设置
            webCom = new ChromiumWebBrowser(schoolUrl);
            webCom.BackColor = SystemColors.Control;
            // Legacy binding, together with the isAsync false argument to Register below, lets the
            // page call WindowsInterface methods synchronously and get their return values
            // directly.
            webCom.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;

            // The loading form stays up until webCom_FrameLoadStart or a load error closes it.
            loadingForm = new Loading();
            loadingForm.Show();
            webCom.FrameLoadStart += new EventHandler<FrameLoadStartEventArgs>(webCom_FrameLoadStart);
            webCom.Dock = DockStyle.Fill;

            try
            {
                // 注册js交互类
                webCom.JavascriptObjectRepository.Register("WindowsInterface", new WindowsInterface(), false, BindingOptions.DefaultBinder);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }

            // 链接加载失败回调
            webCom.LoadError += new EventHandler<LoadErrorEventArgs>(webCom_LoadError);
            this.Controls.Add(webCom);
            webCom.BringToFront();

            webCom.MenuHandler = new MenuHandler();
            webCom.DownloadHandler = new DownloadHandler();

            // The window and its maximum size both take the primary working area, so it cannot
            // grow past the screen minus the taskbar.
            this.Size = new Size(Screen.PrimaryScreen.WorkingArea.Width, Screen.PrimaryScreen.WorkingArea.Height);
            this.MaximumSize = new Size(Screen.PrimaryScreen.WorkingArea.Width, Screen.PrimaryScreen.WorkingArea.Height);

            // Both controls stay hidden until loadingClose shows them, so the user sees the
            // loading form rather than a blank browser.
            webCom.Hide();
            textBox_input.Hide();
        }

        private void webCom_FrameLoadStart(object sender, FrameLoadStartEventArgs e)
        {
            loadingClose();
        }

        /// <summary>
        /// Uses the Invoke pattern shared by most methods here: if called off the UI thread, it
        /// calls itself again through Invoke and then runs the else branch on the UI thread.
        /// </summary>
        private void loadingClose()
        {
            if(webBoardForm.InvokeRequired)
            {
                webBoardForm.Invoke(new InterfaceMethod(loadingClose));
            }
            else
            {
                if (loadingForm != null)
                {
                    loadingForm.Close();
                }
                webCom.Show();
                textBox_input.Show();
            }
        }

        private void webCom_LoadError(object sender, LoadErrorEventArgs e)
        {
            // Only a failure of the main address, the chosen school address or the fallback
            // address raises the dialog; failures of images, scripts or frames on other addresses
            // are ignored.
            if (e.FailedUrl.Equals(url) || e.FailedUrl.Equals(schoolUrl) || e.FailedUrl.Equals(errorUrl))
            {
                loadErrorMessage();
            }
        }

        /// <summary>
        /// OK loads the fallback address and shows a fresh loading form. If that address also
        /// fails, webCom_LoadError matches it and this dialog appears again. Cancel calls close().
        /// </summary>
        private void loadErrorMessage()
        {
            if(webBoardForm.InvokeRequired)
            {
                webBoardForm.Invoke(new InterfaceMethod(loadErrorMessage));
            }
            else
            {
                MessageForm messageForm = new MessageForm();
                if (loadingForm != null)
                {
                    loadingForm.Close();
                }
                messageForm.showDialog(LanguageManage.getValue("connectError"), LanguageManage.getValue("connectButton"), LanguageManage.getValue("connectCancel"));
                
                if (messageForm.DialogResult == DialogResult.OK)
                {
                    webCom.Load(errorUrl);
                    loadingForm = new Loading();
                    loadingForm.Show();
                }
                else
                {
                    this.close();
                }
            }
        }

        /// <summary>
        /// One-shot handler: minimizing and then maximizing forces a fresh maximized layout, and
        /// nulling the field means it can run only once.
        /// </summary>
        private void mouseEventTimer_Tick(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
            WindowState = FormWindowState.Maximized;
            mouseEventTimer.Enabled = false;
            mouseEventTimer = null;
        }

        /// <summary>
        /// Sets fsTools to null before closing, so later closeScreenSharing calls skip the toolbar
        /// through their null check.
        /// </summary>
        private void close()
        {
            if(webBoardForm.InvokeRequired)
            {
                webBoardForm.Invoke(new InterfaceMethod(close));
            }
            else
            {
                fsTools = null;
                webBoardForm.Close();
            }
        }

        /// <summary>
        /// An exact match on the culture name: "zh-CN" gives true, while "zh-TW" or "zh-Hans" give
        /// false.
        /// </summary>
        public static bool IsChineseSimple()
        {
            return System.Threading.Thread.CurrentThread.CurrentCulture.Name == "zh-CN";
        }

        /// <summary>
        /// The uploaded object name is the key plus the chosen file's extension, dot included: with
        /// key "abc", "lesson.final.mp4" uploads as "abc.mp4".
        /// </summary>
        public void uploadScheduleVideo(string key)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = LanguageManage.getValue("VideoFile") + "(*.avi;*.mp4;*.3gp)|*.avi;*.mp4;*.3gp";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                string suffix = dlg.SafeFileName.Substring(dlg.SafeFileName.LastIndexOf("."));
                MyAliyunOSS.UploadObject(key + suffix, dlg.FileName);
            }
        }

        /// <summary>
        /// A progress callback that may arrive on a non-UI thread. The percent is (trans * 100) /
        /// total in long integer math, so 512 of 2048 gives 25; total must be nonzero.
        /// </summary>
        public static void uploadProgress(string key, long trans, long total)
        {
            if(webBoardForm.InvokeRequired)
            {
                webBoardForm.Invoke(new InterfaceStringLongLongMethod(uploadProgress), new object[] { key, trans, total});
            }
            else
            {
                webBoardForm.webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.alertMessage(\"" + LanguageManage.getValue("Uploading") + " " + (trans * 100 / total).ToString() + "%\", 0)");
            }
        }

        /// <summary>
        /// Same as uploadProgress, but the label comes from the page's own intl.get instead of
        /// LanguageManage.
        /// </summary>
        public static void showProgress(string key, long trans, long total)
        {
            if(webBoardForm.InvokeRequired)
            {
                webBoardForm.Invoke(new InterfaceStringLongLongMethod(showProgress), new object[] { key, trans, total });
            }
            else
            {
                webBoardForm.webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.alertMessage(intl.get(\"加载中\") + \" " + (trans * 100 / total).ToString() + "%\", 0)");
            }
        }

        /// <summary>
        /// The url here is the parameter, not the form's url field. The success message is queued
        /// first and then the page's uploadScheduleVideoComplete receives the object address.
        /// </summary>
        public static void uploadComplete(string key, string url)
        {
            if(webBoardForm.InvokeRequired)
            {
                webBoardForm.Invoke(new InterfaceStringStringMethod(uploadComplete), new object[] { key, url});
            }
            else
            {
                webBoardForm.webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.alertMessage(\"" + LanguageManage.getValue("UploadSuccess") + "\", 1)");
                webBoardForm.webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.uploadScheduleVideoComplete(\"" + url + "\")");
            }
        }

        public static void uploadFailed(string key)
        {
            if(webBoardForm.InvokeRequired)
            {
                webBoardForm.Invoke(new InterfaceStringMethod(uploadFailed), new object[] { key });
            }
            else
            {
                webBoardForm.webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.alertMessage(\"" + LanguageManage.getValue("UploadFailed") + "\", 1)");
            }
        }

        /// <summary>
        /// Adds the minimize box style to whatever the base style is, so the window can still be
        /// minimized while the border is FixedSingle.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parms = base.CreateParams;
                parms.Style |= 0x00020000; // WS_MINIMIZEBOX
                return parms;
            }
        }

        /// <summary>
        /// The hidden rich text box collects typed and IME text and forwards each change to the
        /// page. Clearing it afterwards fires this handler again with empty text, which the check
        /// above ends at once.
        /// </summary>
        private void textBox_input_TextChanged(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(textBox_input.Text))
            {
                return;
            }
            // Escapes text for a double-quoted script string: backslash first, so the later
            // escapes are not doubled. Line breaks become \r, tabs are dropped, and quotes are
            // escaped, so a"b arrives as a\"b.
            string text = textBox_input.Text.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\r").Replace("\t", "").Replace("\"", "\\\"").Replace("'", "\\'");
            webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("if(window.insertInputText){window.insertInputText(\"" + text + "\");}");
            textBox_input.Text = "";
        }

        /// <summary>
        /// Backspace and Enter are forwarded to the page whether or not it defines the matching
        /// function, because each call checks the function first.
        /// </summary>
        private void textBox_input_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Back)
            {
                webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("if(window.backSpaceInputText){window.backSpaceInputText();}");
            }
            else if (e.KeyChar == (char)Keys.Enter)
            {
                webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("if(window.enterInputText){window.enterInputText();}");
            }
            else if (isPreventKey)
            {
                // Suppresses only the KeyPress that follows a Ctrl+V KeyDown, since paste is
                // handled in textBox_input_KeyDown.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ctrl+V is taken over: text goes to pasteHtmlText, images go to insertScreenImage, and
        /// e.Handled stops the box's own paste.
        /// </summary>
        private void textBox_input_KeyDown(object sender, KeyEventArgs e)
        {
            isPreventKey = false;
            if (e.Control)
            {
                if (e.KeyCode == Keys.V)
                {
                    isPreventKey = true;
                    if (Clipboard.ContainsText(System.Windows.Forms.TextDataFormat.Text))
                    {
                        string text = Clipboard.GetText(System.Windows.Forms.TextDataFormat.UnicodeText);
                        string htmlText = Clipboard.GetText(System.Windows.Forms.TextDataFormat.Html);
                        // Each character is compared with every registered code, and the original
                        // text is used for comparison, so replacements never chain. If 65 maps to
                        // "B", "AA" becomes "BB", and when a code is registered twice the later
                        // entry wins.
                        char[] chars = text.ToCharArray();
                        for (int i = 0; i < chars.Length; i++)
                        {
                            for (int j = 0; j < inputChangeCodeList.Count; j++)
                            {
                                if (text[i] == (int)inputChangeCodeList[j])
                                {
                                    chars[i] = ((string)inputChangeCodeStrList[j])[0];
                                }
                            }
                        }
                        text = new string(chars);
                        // The plain text keeps \n as \n here, unlike the typed-text path, while
                        // the HTML form loses all line breaks and tabs before both are passed to
                        // pasteHtmlText.
                        text = text.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "").Replace("\"", "\\\"").Replace("'", "\\'");
                        htmlText = htmlText.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace("\"", "\\\"").Replace("'", "\\'");
                        webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("if(window.pasteHtmlText){window.pasteHtmlText(\"" + htmlText + "\",\"" + text + "\");}");
                    }
                    else if(Clipboard.ContainsImage())
                    {
                        try
                        {
                            // Clipboard images are JPEG-encoded into a data URI like the
                            // screenshot; any failure in reading or encoding is ignored and
                            // nothing is inserted.
                            Image image = Clipboard.GetImage();
                            MemoryStream stream = new MemoryStream();
                            image.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                            byte[] bytes = new byte[stream.Length];
                            stream.Position = 0;
                            stream.Read(bytes, 0, (int)stream.Length);
                            stream.Close();
                            string base64String = "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
                            webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.insertScreenImage(\"" + base64String + "\");");
                        }
                        catch(Exception)
                        {
                        }
                    }
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Finds the first '&lt;' at or after startIndex that does not open "sup", "sub" or "/su",
        /// skipping those by recursion. In "x&lt;sup&gt;2&lt;/sup&gt;&lt;b&gt;" the tags at 1 and 7
        /// are skipped; '&lt;' at 13 fails index + 3 &lt; length (16 is not below 16), so the
        /// result is -1.
        /// </summary>
        private int findIndex(string findText, int startIndex)
        {
            int index = findText.IndexOf("<", startIndex);
            if (index > -1 && index + 3 < findText.Length)
            {
                string temp = findText.Substring(index + 1, 3);
                if (!temp.Equals("sup") && !temp.Equals("sub") && !temp.Equals("/su"))
                {
                    return index;
                }
                return findIndex(findText, (index + 1));
            }
            return -1;
        }

        /// <summary>
        /// Every Close in this file lands here. Until WindowsInterface.exit sets canClose, the
        /// close is cancelled and handed to the page: closeRoom runs when the page defines
        /// ZenvotecRoomComponent, and otherwise exit() runs, which sets canClose and closes again.
        /// </summary>
        private void WebBoardForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!canClose)
            {
                e.Cancel = true;
                webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("if(window.ZenvotecRoomComponent){window.closeRoom()}else{window.WindowsInterface.exit()}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the text box at a fixed point, wires its text and key handlers, and starts the
        /// form maximized with a fixed single border.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebBoardForm));
            this.textBox_input = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            this.textBox_input.Location = new System.Drawing.Point(380, 368);
            this.textBox_input.Margin = new System.Windows.Forms.Padding(4);
            this.textBox_input.Name = "textBox_input";
            this.textBox_input.Size = new System.Drawing.Size(248, 26);
            this.textBox_input.TabIndex = 0;
            this.textBox_input.Text = "";
            this.textBox_input.TextChanged += new System.EventHandler(this.textBox_input_TextChanged);
            this.textBox_input.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox_input_KeyDown);
            this.textBox_input.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBox_input_KeyPress);
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(939, 724);
            this.Controls.Add(this.textBox_input);
            this.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "WebBoardForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "bravivia";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WebBoardForm_FormClosing);
            this.Load += new System.EventHandler(this.WebBoardForm_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Registered as "WindowsInterface" for the page's script. Calls may arrive on CEF threads,
        /// so each method that touches forms goes through webBoardForm.Invoke. Most members are
        /// static or reached through webBoardForm, so the instance carries no state.
        /// </summary>
        public class WindowsInterface
        {
            public void exit()
            {
                // canClose is set before the thread check, so it is already true when the Close
                // below reaches WebBoardForm_FormClosing.
                webBoardForm.canClose = true;
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceMethod(exit));
                }
                else
                {
                    fsTools = null;
                    webBoardForm.Close();
                }
            }

            public string getLanguage()
            {
                return LanguageManage.languageName;
            }

            public void setLanguage(string language)
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceStringMethod(setLanguage), new object[] { language });
                }
                else
                {
                    LanguageManage.setLanguageName(language);
                    fsTools.setText(LanguageManage.getValue("fullScreenHint"), LanguageManage.getValue("fullScreenButton"), LanguageManage.getValue("fullScreenCancel"));
                    webBoardForm.Text = LanguageManage.getValue("titleText");
                }
            }
            
            public int getVersionCode()
            {
                return versionCode;
            }
            
            public string getVersionName()
            {
                return versionName;
            }
            
            /// <summary>
            /// Only a code above versionCode starts the update flow: with versionCode 21, a code of
            /// 22 shows the prompt, while 21 or lower does nothing.
            /// </summary>
            public void compareVersion(int code, string url)
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceIntStringMethod(compareVersion), new object[] { code, url});
                }
                else
                {
                    if (code > versionCode)
                    {
                        MessageForm messageForm = new MessageForm();
                        messageForm.showDialog(LanguageManage.getValue("updateMessage"), LanguageManage.getValue("updateButton"), LanguageManage.getValue("updateCancel"));
                        if(messageForm.DialogResult == DialogResult.OK)
                        {
                            // The page is opened only for an http or https address, but the hint
                            // dialog below shows the url either way.
                            if (isWebAddress(url))
                            {
                                System.Diagnostics.Process.Start(url);
                            }
                            // The dialogs run one after another; OK on the last one closes the
                            // form through the FormClosing path.
                            MessageForm updateHintForm = new MessageForm();
                            updateHintForm.showDialog(LanguageManage.getValue("updateWindowHint") + "\r\n" + url, LanguageManage.getValue("updateWindowHintButton"));
                            MessageForm updateCompleteForm = new MessageForm();
                            updateCompleteForm.showDialog(LanguageManage.getValue("updateWindowCompleteHint"), LanguageManage.getValue("updateWindowCompleteButton"), LanguageManage.getValue("updateCancel"));
                            if(updateCompleteForm.DialogResult == DialogResult.OK)
                            {
                                fsTools = null;
                                webBoardForm.Close();
                            }
                        }
                    }
                }
            }
            
            /// <summary>
            /// Returns the desktop window handle as a 32-bit integer so the page can receive it as
            /// a number.
            /// </summary>
            public int getDesktopWindow()
            {
                return GetDesktopWindow().ToInt32();
            }
            
            /// <summary>
            /// Focusing the hidden text box sends keyboard and IME input to
            /// textBox_input_TextChanged instead of the browser; endInputText gives focus back to
            /// the browser.
            /// </summary>
            public void startInputText()
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceMethod(startInputText));
                }
                else
                {
                    webBoardForm.textBox_input.Focus();
                }
            }
            
            public void endInputText()
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceMethod(endInputText));
                }
                else
                {
                    webBoardForm.webCom.Focus();
                }
            }
            
            public void setInputChangeCode(int code, string codeStr)
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceIntStringMethod(setInputChangeCode), new object[] { code, codeStr});
                }
                else
                {
                    // Accepts codes 1 to 65535 with exactly one replacement character; anything
                    // else is dropped. Duplicates are appended, not merged.
                    if (code > 0 && code < 65536 && codeStr.Length == 1)
                    {
                        inputChangeCodeList.Add(code);
                        inputChangeCodeStrList.Add(codeStr);
                    }
                }
            }
            
            public void startLoginInput()
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceMethod(startLoginInput));
                }
            }

            public void hideLoginInput()
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceMethod(hideLoginInput));
                }
            }

            /// <summary>
            /// base64Str must be plain base64 without a "data:" prefix, since
            /// Convert.FromBase64String is given it directly; invalid text throws FormatException.
            /// </summary>
            public void saveImage(string base64Str)
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceStringMethod(saveImage), new object[] { base64Str});
                }
                else
                {
                    string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "webboard");
                    // The name has one-second resolution, so two saves within the same second get
                    // the same path and the later image replaces the earlier one.
                    string filename = "screenshot_" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".jpg";
                    string fileFullPath = Path.Combine(folderPath, filename);
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                    using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(base64Str)))
                    using (Bitmap image = new Bitmap(stream))
                    {
                        image.Save(fileFullPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                    MessageBox.Show(LanguageManage.getValue("ImageSave") + " " + fileFullPath);
                }
            }

            /// <summary>
            /// Downloads on the UI thread in 1 KB blocks and then opens the file with its default
            /// program. An empty name becomes "temp", so ("", "pdf") saves "temp.pdf".
            /// </summary>
            public void openDownloadResource(string url, string suffix, string name)
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceString3Method(openDownloadResource), new object[] { url, suffix, name});
                }
                else
                {
                    webBoardForm.webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.alertMessage(intl.get(\"加载中\"))");
                    if (string.IsNullOrEmpty(name))
                    {
                        name = "temp";
                    }
                    string filePath = null;
                    try
                    {
                        // The file stays in the cookie folder, whatever folders the name and suffix hold.
                        filePath = ZenvotecCookie.cookiePath + Path.GetFileName(name + "." + suffix);
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                        using (Stream responseStream = response.GetResponseStream())
                        using (Stream fileStream = new FileStream(filePath, System.IO.FileMode.Create))
                        {
                            var all = response.ContentLength;
                            long current = 0;
                            byte[] buffer = new byte[1024];
                            int readSize = responseStream.Read(buffer, 0, buffer.Length);
                            while (readSize > 0)
                            {
                                current = readSize + current;
                                // DoEvents lets the window repaint and process input, and lets
                                // Application_Idle pump CEF, during the blocking download loop.
                                Application.DoEvents();
                                fileStream.Write(buffer, 0, readSize);
                                readSize = responseStream.Read(buffer, 0, buffer.Length);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failed or cut-off download is not opened.
                        filePath = null;
                    }
                    // A null path gives false here, so nothing is opened after a failed download.
                    if (File.Exists(filePath))
                    {
                        System.Diagnostics.Process.Start(filePath);
                    }
                    webBoardForm.webCom.GetBrowser().MainFrame.ExecuteJavaScriptAsync("window.alertMessage(intl.get(\"加载中\"), 1)");
                }
            }
            
            /// <summary>
            /// Addresses that are not http or https are dropped silently.
            /// </summary>
            public void openBrowserUrl(string url)
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceStringMethod(openBrowserUrl), new object[] { url});
                }
                else if (isWebAddress(url))
                {
                    System.Diagnostics.Process.Start(url);
                }
            }

            // Only http and https addresses go to the shell, which would start any program or file it is given.
            private static bool isWebAddress(string url)
            {
                return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            }
            
            /// <summary>
            /// Minimizes the main window and shows the toolbar on top at 85% opacity, centred near
            /// the bottom. With a 1920-wide screen, a 400x60 toolbar and a work area ending at
            /// 1040, it lands at (760, 974).
            /// </summary>
            public void openScreenSharing()
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceMethod(openScreenSharing));
                }
                else
                {
                    webBoardForm.WindowState = FormWindowState.Minimized;
                    fsTools.ShowInTaskbar = false;
                    fsTools.Opacity = 0.85;
                    fsTools.Show();
                    // Location is set after Show, so the toolbar's final Width and Height are
                    // used.
                    fsTools.Location = new System.Drawing.Point((Screen.PrimaryScreen.Bounds.Width - fsTools.Width) / 2, Screen.PrimaryScreen.WorkingArea.Bottom - (int)(fsTools.Height * 1.1));
                    fsTools.TopMost = true;
                }
            }

            /// <summary>
            /// fsTools may already be null after close or exit, hence the check. Any exception from
            /// restoring or focusing the window is swallowed.
            /// </summary>
            public void closeScreenSharing()
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceMethod(closeScreenSharing));
                }
                else
                {
                    try
                    {
                        if (fsTools != null)
                        {
                            fsTools.Hide();
                        }
                        webBoardForm.WindowState = FormWindowState.Maximized;
                        SetForegroundWindow(webBoardForm.Handle);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            
            /// <summary>
            /// Each call builds a new video window fixed at 80% of the working area: 1920x1040
            /// gives 1536x832. Equal minimum and maximum sizes block resizing.
            /// </summary>
            public void lookVideo(string url)
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceStringMethod(lookVideo), new object[] { url });
                }
                else
                {
                    videoForm = new VideoForm();
                    videoForm.Width = (int)(Screen.PrimaryScreen.WorkingArea.Width * 0.8);
                    videoForm.Height = (int)(Screen.PrimaryScreen.WorkingArea.Height * 0.8);
                    videoForm.MinimumSize = new System.Drawing.Size(videoForm.Width, videoForm.Height);
                    videoForm.MaximumSize = new System.Drawing.Size(videoForm.Width, videoForm.Height);
                    videoForm.ShowVideo(url);
                }
            }

            public void startDiscuss()
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceMethod(startDiscuss));
                }
            }
            
            public void onDrawboardMessage(string msg)
            {
            }
            
            /// <summary>
            /// The three cookie methods pass straight through to ZenvotecCookie's ini storage,
            /// without a thread switch.
            /// </summary>
            public void setCookie(string key, string value)
            {
                ZenvotecCookie.IniWriteValue(key, value);
            }
            
            public string getCookie(string key)
            {
                return ZenvotecCookie.IniReadValue(key);
            }
            
            public void deleteCookie(string key)
            {
                ZenvotecCookie.IniDeleteValue(key);
            }

            /// <summary>
            /// The page supplies the storage credentials and endpoint on each call. initMyAliyunOSS
            /// runs before UploadObject, and only after the user has picked a file.
            /// </summary>
            public void uploadVideo(string fileName, string accessKeyId, string accessKeySecret, string securityToken, string endPoint, string bucketName, string bucketUrl)
            {
                if(webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceString7Method(uploadVideo), new object[] { fileName, accessKeyId, accessKeySecret, securityToken, endPoint, bucketName, bucketUrl});
                }
                else
                {
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.Filter = LanguageManage.getValue("VideoFile") + "(*.avi;*.mp4;*.3gp)|*.avi;*.mp4;*.3gp";
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        // The extension runs from the last dot of the chosen file name, so
                        // "clip.mp4" with fileName "v1" uploads as "v1.mp4".
                        string suffix = dlg.SafeFileName.Substring(dlg.SafeFileName.LastIndexOf("."));
                        MyAliyunOSS.initMyAliyunOSS(accessKeyId, accessKeySecret, securityToken, endPoint, bucketName, bucketUrl);
                        MyAliyunOSS.UploadObject(fileName + suffix, dlg.FileName);
                    }
                }
            }

            /// <summary>
            /// Moves the call onto the UI thread and then uses the form's uploadScheduleVideo,
            /// which opens the file dialog there.
            /// </summary>
            public void uploadScheuleVideo(string key)
            {
                if (webBoardForm.InvokeRequired)
                {
                    webBoardForm.Invoke(new InterfaceStringMethod(uploadScheuleVideo), new object[] { key });
                }
                else
                {
                    webBoardForm.uploadScheduleVideo(key);
                }
            }
        }

        /// <summary>
        /// Replaces Chromium's default context menu with Refresh and Show DevTools entries.
        /// </summary>
        public class MenuHandler : IContextMenuHandler
        {
            private const int QuitCommandId = 20001;
            private const int ShowDevToolsCommandId = 26501;
            private const int CloseDevToolsCommandId = 26502;

            public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
            {
                // Clearing first removes every built-in entry, so only the two items added below
                // appear.
                model.Clear();
                model.AddItem(CefMenuCommand.Reload, "Refresh");
                model.AddItem((CefMenuCommand)ShowDevToolsCommandId, "Show DevTools");
            }

            public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
            {
                switch (commandId)
                {
                    case (CefMenuCommand)QuitCommandId:
                        Application.Exit();
                        break;
                    case (CefMenuCommand)ShowDevToolsCommandId:
                        browser.ShowDevTools();
                        break;
                    case (CefMenuCommand)CloseDevToolsCommandId:
                        browser.CloseDevTools();
                        break;
                }
                // Returning false leaves the command to CEF's default handling, which is how
                // Reload works without a case in the switch.
                return false;
            }

            public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
            {
            }

            /// <summary>
            /// False lets CEF show the menu built in OnBeforeContextMenu.
            /// </summary>
            public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
            {
                return false;
            }
        }

        /// <summary>
        /// Lets the browser download any file and proposes the user's Downloads folder as the
        /// target.
        /// </summary>
        internal class DownloadHandler : IDownloadHandler
        {
            public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod)
            {
                return true;
            }

            /// <summary>
            /// The callback is used only if still alive and is disposed once Continue has been
            /// called.
            /// </summary>
            public void OnBeforeDownload(IWebBrowser web, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
            {
                if (!callback.IsDisposed)
                {
                    using (callback)
                    {
                        string username = Environment.UserName;
                        // showDialog true still opens a save dialog, so the user can change this
                        // suggested path before the download starts.
                        callback.Continue("C:\\Users\\" + username + "\\Downloads\\" + downloadItem.SuggestedFileName, showDialog: true);
                    }
                }
            }

            public void OnDownloadUpdated(IWebBrowser web, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
            {
                downloadItem.IsCancelled = false;
            }
        }

        /// <summary>
        /// Delegate types whose signatures match the methods re-invoked through Invoke, so the
        /// argument arrays passed with them line up with these parameter lists.
        /// </summary>
        delegate void InterfaceMethod();

        delegate void InterfaceStringMethod(string msg);

        delegate void InterfaceIntStringMethod(int num, string msg);

        delegate void InterfaceString3Method(string p1, string p2, string p3);

        delegate void InterfaceString7Method(string p1, string p2, string p3, string p4, string p5, string p6, string p7);

        delegate void InterfaceStringStringMethod(string param1, string param2);

        delegate void InterfaceStringLongLongMethod(string param1, long param2, long param3);
    }
}
