using System.Windows.Forms;

namespace Maestro
{
    /// <summary>
    /// Shows the current status message and a link that opens the backup console; the link is
    /// disabled when there is no console URL.
    /// </summary>
    public class DlgStatus : MessageBox
    {
        private string consoleUrl;

        public DlgStatus(string statusMessage, string url)
            : base(Utility.GetString("#product_title"), statusMessage, MessageBoxButtons.OK)
        {
            consoleUrl = url;

            LinkLabel link = new LinkLabel();
            link.Text = Utility.GetString("#app_Name");
            link.AutoSize = true;
            link.Margin = new Padding(12, 0, 12, 12);
            link.Enabled = url != null && url != string.Empty;
            link.LinkClicked += new LinkLabelLinkClickedEventHandler(this.link_LinkClicked);
            layout.Controls.Add(link);
            layout.Controls.SetChildIndex(link, 1);
        }

        private void link_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Utility.LaunchWebBrowser(consoleUrl);
        }
    }
}
