// Stand-in for CefSharp.WinForms' ChromiumWebBrowser: a control that fetches a page over HTTP,
// shows its text, runs its <script> parts in one Jint engine per browser (window is the global
// object), writes console.log lines and script errors below the text, hands attachments to the
// DownloadHandler and builds its right-click menu through the MenuHandler. It renders nothing.
namespace CefSharp.WinForms
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Mime;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using Jint;

    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly Engine engine = new Engine(c => c.AllowClr());
        private readonly Browser browser;
        private string address;

        public ChromiumWebBrowser(string address)
        {
            browser = new Browser(this);
            JavascriptObjectRepository = new JavascriptObjectRepository(engine);
            engine.SetValue("console", new ConsoleObject(this));
            engine.SetValue("open", new Action<string>(url => Load(new Uri(new Uri(this.address), url).ToString())));
            engine.Execute("var window = this;");
            ContextMenuStrip = new ContextMenuStrip();
            ContextMenuStrip.Opening += ContextMenuStrip_Opening;
            page.ContextMenu = null; // Mono's TextBox has a menu of its own
            page.ContextMenuStrip = ContextMenuStrip;
            Controls.Add(page);
            Load(address);
        }

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<LoadErrorEventArgs> LoadError;

        public JavascriptObjectRepository JavascriptObjectRepository { get; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }

        public override string Text
        {
            get { return page.Text; }
            set { page.Text = value; }
        }

        public IBrowser GetBrowser()
        {
            return browser;
        }

        public void Load(string url)
        {
            Cef.Post(() => Fetch(url));
        }

        // Runs a script in the page's engine and gives its value, or its error, which is also written below the page.
        internal string Run(string script)
        {
            try
            {
                return engine.Execute(script).GetCompletionValue().ToString();
            }
            catch (Exception e)
            {
                string error = e.GetBaseException().Message;
                Write(error);
                return error;
            }
        }

        internal void Write(string line)
        {
            page.AppendText(line + "\r\n");
        }

        private void Fetch(string url)
        {
            byte[] body;
            string contentType;
            string disposition;
            try
            {
                using (WebResponse response = WebRequest.Create(url).GetResponse())
                using (MemoryStream stream = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(stream);
                    body = stream.ToArray();
                    contentType = response.ContentType ?? "";
                    disposition = response.Headers["Content-Disposition"];
                }
            }
            catch (Exception)
            {
                LoadError?.Invoke(this, new LoadErrorEventArgs(url));
                return;
            }
            ContentDisposition attachment = disposition == null ? null : new ContentDisposition(disposition);
            if (attachment != null && attachment.DispositionType == "attachment")
            {
                Download(url, attachment.FileName, body);
                return;
            }
            address = url;
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs());
            if (!contentType.StartsWith("text/html"))
            {
                Text = url + " (" + contentType + ", " + body.Length + " bytes)\r\n";
                return;
            }
            string html = System.Text.Encoding.UTF8.GetString(body);
            string text = Regex.Replace(html, "<script.*?</script>|<style.*?</style>|<[^>]*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Text = Regex.Replace(WebUtility.HtmlDecode(text).Trim(), @"\s*\n\s*", "\r\n") + "\r\n";
            // Only the bodies of inline script tags run; src attributes are ignored, where a
            // browser would fetch and run those scripts.
            foreach (Match script in Regex.Matches(html, "<script[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                Run(script.Groups[1].Value);
            }
        }

        private void Download(string url, string fileName, byte[] body)
        {
            if (DownloadHandler == null || !DownloadHandler.CanDownload(this, browser, url, "GET"))
            {
                return;
            }
            DownloadItem item = new DownloadItem { SuggestedFileName = string.IsNullOrEmpty(fileName) ? Path.GetFileName(new Uri(url).LocalPath) : fileName };
            DownloadHandler.OnBeforeDownload(this, browser, item, new BeforeDownloadCallback(body));
            // Called once, after the file is written, with a null callback, unlike CefSharp, which
            // calls it repeatedly as the download progresses and passes an IDownloadItemCallback.
            DownloadHandler.OnDownloadUpdated(this, browser, item, null);
        }

        private void ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ContextMenuStrip.Items.Clear();
            if (MenuHandler != null)
            {
                // Passes the browser as the frame and null for the menu parameters, where CefSharp
                // passes real IContextMenuParams.
                MenuHandler.OnBeforeContextMenu(this, browser, browser, null, new MenuModel(this));
            }
            e.Cancel = ContextMenuStrip.Items.Count == 0;
        }

        private void Command(CefMenuCommand commandId)
        {
            // Only Reload has a fallback when the handler returns false; CEF also carries out its
            // own default action for its other command ids.
            if (!MenuHandler.OnContextMenuCommand(this, browser, browser, null, commandId, CefEventFlags.None) && commandId == CefMenuCommand.Reload)
            {
                Load(address);
            }
        }

        private class MenuModel : IMenuModel
        {
            private readonly ChromiumWebBrowser owner;

            public MenuModel(ChromiumWebBrowser owner)
            {
                this.owner = owner;
            }

            public void Clear()
            {
                owner.ContextMenuStrip.Items.Clear();
            }

            public void AddItem(CefMenuCommand commandId, string label)
            {
                owner.ContextMenuStrip.Items.Add(label, null, (s, e) => owner.Command(commandId));
            }
        }

        private class Browser : IBrowser, IFrame
        {
            private readonly ChromiumWebBrowser owner;
            private DevTools devTools;

            public Browser(ChromiumWebBrowser owner)
            {
                this.owner = owner;
            }

            public IFrame MainFrame
            {
                get { return this; }
            }

            public void ExecuteJavaScriptAsync(string script)
            {
                Cef.Post(() => owner.Run(script));
            }

            /// <summary>
            /// Opens a plain console window whose typed lines run in the page's script engine, not
            /// Chromium's DevTools.
            /// </summary>
            public void ShowDevTools()
            {
                if (devTools == null || devTools.IsDisposed)
                {
                    devTools = new DevTools(owner);
                }
                devTools.Show();
                devTools.Activate();
            }

            public void CloseDevTools()
            {
                devTools?.Close();
            }
        }

        private class DevTools : Form
        {
            private readonly TextBox output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            private readonly TextBox line = new TextBox { Dock = DockStyle.Bottom };

            public DevTools(ChromiumWebBrowser owner)
            {
                Text = "DevTools";
                ClientSize = new System.Drawing.Size(480, 320);
                line.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Enter)
                    {
                        string script = line.Text;
                        line.Text = "";
                        e.SuppressKeyPress = true;
                        Cef.Post(() => output.AppendText("> " + script + "\r\n" + owner.Run(script) + "\r\n"));
                    }
                };
                Controls.Add(output);
                Controls.Add(line);
            }
        }

        private class BeforeDownloadCallback : IBeforeDownloadCallback
        {
            private readonly byte[] body;

            public BeforeDownloadCallback(byte[] body)
            {
                this.body = body;
            }

            public bool IsDisposed { get; private set; }

            public void Continue(string downloadPath, bool showDialog)
            {
                if (showDialog)
                {
                    using (SaveFileDialog dialog = new SaveFileDialog { FileName = downloadPath })
                    {
                        if (dialog.ShowDialog() != DialogResult.OK)
                        {
                            return;
                        }
                        downloadPath = dialog.FileName;
                    }
                }
                File.WriteAllBytes(downloadPath, body);
            }

            public void Dispose()
            {
                IsDisposed = true;
            }
        }

        private class ConsoleObject
        {
            private readonly ChromiumWebBrowser owner;

            public ConsoleObject(ChromiumWebBrowser owner)
            {
                this.owner = owner;
            }

            public void log(params object[] values)
            {
                owner.Write(string.Join(" ", values));
            }
        }
    }
}

namespace CefSharp
{
    using Jint;

    public class JavascriptObjectRepository
    {
        private readonly Engine engine;

        internal JavascriptObjectRepository(Engine engine)
        {
            this.engine = engine;
        }

        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
        {
            if (Settings.LegacyBindingEnabled)
            {
                // Binds only when legacy binding is on; isAsync and options are ignored. In
                // CefSharp, without legacy binding, the page binds objects itself through
                // CefSharp.BindObjectAsync.
                engine.SetValue(name, objectToBind);
            }
        }
    }
}
