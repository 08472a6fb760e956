/*
 * An 800 by 600 window centred on screen; ShowVideo adds a browser that fills it, loads url and
 * shows the form without blocking. Each call adds one more browser control.
 */
namespace WebBoardWindow
{
    using System.Windows.Forms;
    using CefSharp.WinForms;

    public class VideoForm : Form
    {
        private ChromiumWebBrowser videoBrowser;

        public VideoForm()
        {
            InitializeComponent();
        }

        public void ShowVideo(string url)
        {
            videoBrowser = new ChromiumWebBrowser(url);
            videoBrowser.Dock = DockStyle.Fill;
            this.Controls.Add(videoBrowser);
            Show();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Name = "VideoForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
    }
}
