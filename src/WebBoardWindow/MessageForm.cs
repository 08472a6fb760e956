/*
 * A fixed-size dialog whose OK and Cancel buttons close it with those dialog results, so Enter and
 * Escape answer it too; showDialog fills the texts and blocks until it is answered.
 */
namespace WebBoardWindow
{
    using System.Windows.Forms;

    public class MessageForm : Form
    {
        private Label messageLabel;
        private Button okButton;
        private Button cancelButton;

        public MessageForm()
        {
            InitializeComponent();
        }

        public void showDialog(string message, string okText, string cancelText)
        {
            messageLabel.Text = message;
            okButton.Text = okText;
            cancelButton.Text = cancelText;
            ShowDialog();
        }

        /// <summary>
        /// Hides Cancel and centres OK: with a client width of 400 and a button width of 96, OK
        /// moves to x 152. Both changes stay on this form instance for any later call.
        /// </summary>
        public void showDialog(string message, string okText)
        {
            cancelButton.Visible = false;
            okButton.Left = (ClientSize.Width - okButton.Width) / 2;
            showDialog(message, okText, "");
        }

        private void InitializeComponent()
        {
            this.messageLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.messageLabel.Location = new System.Drawing.Point(12, 12);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(376, 96);
            this.messageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(96, 120);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(96, 30);
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(208, 120);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(96, 30);
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(400, 162);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
    }
}
