/*
 * Builds a fixed-size centred dialog with the message, a read-only scrolling box for the release
 * note, and three buttons; each button closes a modally shown form with its DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FamilyExporter
{
    /// <summary>
    /// Tells of a newer version. Yes installs it, No stops the version check, Cancel asks again
    /// later.
    /// </summary>
    public class VersionCheckForm : Form
    {
        public VersionCheckForm(string message, string releaseNote)
        {
            Text = "VersionsCheck";
            ClientSize = new Size(420, 260);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = message, Location = new Point(10, 10), Size = new Size(400, 60) });
            // A null release note shows an empty box instead of failing.
            Controls.Add(new TextBox
            {
                Text = releaseNote ?? string.Empty,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(10, 75),
                Size = new Size(400, 140)
            });
            // The buttons are 130 wide at left 10, 145 and 280, which leaves 5-pixel gaps and ends
            // at 410 inside the 420-wide client area, below the note box that ends at 215.
            AddButton("Install", DialogResult.Yes, 10);
            AddButton("Don't check", DialogResult.No, 145);
            AddButton("Later", DialogResult.Cancel, 280);
        }

        /// <summary>
        /// Setting DialogResult on the button is what makes a click close the dialog and return
        /// that result.
        /// </summary>
        private void AddButton(string text, DialogResult result, int left)
        {
            Controls.Add(new Button { Text = text, DialogResult = result, Location = new Point(left, 225), Size = new Size(130, 28) });
        }
    }
}
