/*
 * Dialog with a status label and a progress bar for a long run. Worker threads update it through
 * RunOnFormThread, which posts to the UI thread with BeginInvoke so the worker does not wait;
 * Complete touches the controls directly and so belongs on the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WinSystemHarden
{
    /// <summary>
    /// Small window that shows the status and progress of a hardening or rollback run.
    /// UpdateStatus and SetExactProgress may be called from worker threads.
    /// </summary>
    public class ProgressForm : Form
    {
        private readonly Label lblStatus;
        private readonly ProgressBar progressBar;

        public ProgressForm(string title, string message, Icon icon)
        {
            Text = title;
            if (icon != null) Icon = icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            // Without a control box there is no close button; Complete closes the dialog at the
            // end.
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 110);
            lblStatus = new Label
            {
                Text = message,
                Location = new Point(15, 15),
                Size = new Size(390, 40),
                Font = new Font("Segoe UI", 9.5f)
            };
            progressBar = new ProgressBar
            {
                Location = new Point(15, 65),
                Size = new Size(390, 22)
            };
            Controls.Add(lblStatus);
            Controls.Add(progressBar);
        }

        public void UpdateStatus(string text)
        {
            RunOnFormThread(() => lblStatus.Text = text);
        }

        public void SetExactProgress(int current, int total)
        {
            RunOnFormThread(() =>
            {
                // Maximum is at least 1 and Value is clamped into 0..Maximum: total 0 gives
                // Maximum 1, and current 7 of total 5 shows 5.
                progressBar.Maximum = Math.Max(total, 1);
                progressBar.Value = Math.Max(0, Math.Min(current, progressBar.Maximum));
            });
        }

        public void Complete()
        {
            progressBar.Value = progressBar.Maximum;
            Close();
        }

        private void RunOnFormThread(Action action)
        {
            // Updates arriving after the form was closed and disposed are dropped.
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }
    }
}
