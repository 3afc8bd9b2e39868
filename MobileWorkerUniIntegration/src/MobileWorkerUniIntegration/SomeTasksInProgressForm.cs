/*
 * Modal list of the file uploads and downloads still running, shown while the window waits for them.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MobileWorkerUniIntegration
{
    public class SomeTasksInProgressForm : Form
    {
        private readonly TextBox textProgress;

        public SomeTasksInProgressForm()
        {
            textProgress = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
            Controls.Add(textProgress);
            Text = "Tasks in progress";
            ClientSize = new Size(500, 200);
            StartPosition = FormStartPosition.CenterParent;
        }

        public void UpdateProgressText(string text)
        {
            textProgress.Text = text;
        }
    }
}
