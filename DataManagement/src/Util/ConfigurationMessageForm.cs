using System.Drawing;
using System.Windows.Forms;

namespace DataManagement.Util
{
    /// <summary>
    /// Shown while the Filter App page is open; ExternalEventFamilyPlacer closes it when the
    /// Filter App message comes.
    /// </summary>
    public class ConfigurationMessageForm : Form
    {
        public ConfigurationMessageForm()
        {
            Text = "Filter App";
            ClientSize = new Size(360, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Waiting for the Filter App: choose the families on the page and send them."
            });
        }
    }
}
