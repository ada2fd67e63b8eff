using System.Drawing;
using System.Windows.Forms;

namespace Maestro
{
    /// <summary>
    /// Shows the current status message and a link that opens the backup console; the link is
    /// disabled when there is no console URL.
    /// </summary>
    public class DlgStatus : Form
    {
        private string consoleUrl;

        public DlgStatus(string statusMessage, string url)
        {
            consoleUrl = url;
            Text = Utility.GetString("#product_title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Label label = new Label();
            label.Text = statusMessage;
            label.AutoSize = true;
            label.MaximumSize = new Size(400, 0);
            label.Margin = new Padding(12);

            LinkLabel link = new LinkLabel();
            link.Text = Utility.GetString("#app_Name");
            link.AutoSize = true;
            link.Margin = new Padding(12, 0, 12, 12);
            link.Enabled = url != null && url != string.Empty;
            link.LinkClicked += new LinkLabelLinkClickedEventHandler(this.link_LinkClicked);

            Button close = new Button();
            close.Text = "Close";
            close.DialogResult = DialogResult.OK;
            close.Anchor = AnchorStyles.Right;
            AcceptButton = close;
            CancelButton = close;

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.AutoSize = true;
            layout.ColumnCount = 1;
            layout.Controls.Add(label);
            layout.Controls.Add(link);
            layout.Controls.Add(close);
            Controls.Add(layout);
        }

        private void link_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Utility.LaunchWebBrowser(consoleUrl);
        }
    }
}
