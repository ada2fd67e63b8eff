/*
 * Builds a fixed-size, always-on-top dialog that stacks a wrapped label above a right-anchored row
 * of buttons in a one-column TableLayoutPanel. Each button carries a DialogResult, so pressing it
 * closes the modal form with that result. Enter presses the first button and Escape the last.
 * Subclasses reach the protected layout to insert their own rows once this constructor has built
 * it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Maestro
{
    /// <summary>
    /// Maestro's message box: the title, the text and the buttons asked for (OK, OKCancel or
    /// YesNo). ShowDialog returns the DialogResult of the button pressed.
    /// </summary>
    public class MessageBox : Form
    {
        /// <summary>
        /// Filled by AddButton, so it has to exist before the switch runs.
        /// </summary>
        private FlowLayoutPanel buttonPanel;
        /// <summary>
        /// The label is child 0 and the button panel child 1, so a subclass that inserts a control
        /// at index 1 places it between the text and the buttons.
        /// </summary>
        protected TableLayoutPanel layout;

        public MessageBox(string title, string message, MessageBoxButtons buttons)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Label label = new Label();
            label.Text = message;
            label.AutoSize = true;
            // The width is capped at 400 pixels and a height of 0 leaves the height free, so long
            // messages wrap instead of widening the dialog.
            label.MaximumSize = new Size(400, 0);
            label.Margin = new Padding(12);

            buttonPanel = new FlowLayoutPanel();
            buttonPanel.AutoSize = true;
            buttonPanel.Anchor = AnchorStyles.Right;

            // The default branch takes OK and every other MessageBoxButtons value, and each of
            // these gets a single OK button.
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                    AddButton("OK", DialogResult.OK);
                    AddButton("Cancel", DialogResult.Cancel);
                    break;
                case MessageBoxButtons.YesNo:
                    AddButton("Yes", DialogResult.Yes);
                    AddButton("No", DialogResult.No);
                    break;
                default:
                    AddButton("OK", DialogResult.OK);
                    break;
            }
            // With one button, Accept and Cancel are the same OK button, so Enter and Escape both
            // give OK; for YesNo, Escape gives No.
            AcceptButton = (IButtonControl)buttonPanel.Controls[0];
            CancelButton = (IButtonControl)buttonPanel.Controls[buttonPanel.Controls.Count - 1];

            layout = new TableLayoutPanel();
            layout.AutoSize = true;
            layout.ColumnCount = 1;
            layout.Controls.Add(label);
            layout.Controls.Add(buttonPanel);
            Controls.Add(layout);
        }

        /// <summary>
        /// Buttons are appended in call order, and that order decides which one becomes
        /// AcceptButton and which becomes CancelButton.
        /// </summary>
        private void AddButton(string text, DialogResult result)
        {
            Button button = new Button();
            button.Text = text;
            button.DialogResult = result;
            buttonPanel.Controls.Add(button);
        }
    }
}
