using System.Windows.Forms;

namespace CrmToOnlineExecutable
{
    /// <summary>
    /// Shows a log text read-only in a window of its own.
    /// </summary>
    public class ViewTextForm : Form
    {
        public ViewTextForm(string text)
        {
            this.Controls.Add(new TextBox { Text = text, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill });
            this.Size = new System.Drawing.Size(800, 600);
        }
    }
}
