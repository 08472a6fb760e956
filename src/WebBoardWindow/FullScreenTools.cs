/*
 * A borderless toolbar form holding a hint label and screenshot and close buttons, whose texts
 * setText fills; StartPosition is Manual, so whoever shows it must place it.
 */
namespace WebBoardWindow
{
    using System.Windows.Forms;

    public class FullScreenTools : Form
    {
        private Label hintLabel;
        public Button ScreenShotButton;
        public Button CloseButton;

        public FullScreenTools()
        {
            InitializeComponent();
        }

        public void setText(string hint, string screenshotText, string closeText)
        {
            hintLabel.Text = hint;
            ScreenShotButton.Text = screenshotText;
            CloseButton.Text = closeText;
        }

        private void InitializeComponent()
        {
            this.hintLabel = new System.Windows.Forms.Label();
            this.ScreenShotButton = new System.Windows.Forms.Button();
            this.CloseButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.hintLabel.Location = new System.Drawing.Point(12, 10);
            this.hintLabel.Name = "hintLabel";
            this.hintLabel.Size = new System.Drawing.Size(260, 30);
            this.hintLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.ScreenShotButton.Location = new System.Drawing.Point(280, 10);
            this.ScreenShotButton.Name = "ScreenShotButton";
            this.ScreenShotButton.Size = new System.Drawing.Size(110, 30);
            this.CloseButton.Location = new System.Drawing.Point(398, 10);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(90, 30);
            this.ClientSize = new System.Drawing.Size(500, 50);
            this.Controls.Add(this.hintLabel);
            this.Controls.Add(this.ScreenShotButton);
            this.Controls.Add(this.CloseButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FullScreenTools";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.ResumeLayout(false);
        }
    }
}
