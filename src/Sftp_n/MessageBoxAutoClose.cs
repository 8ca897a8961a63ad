/*
 * Builds a fixed dialog in code, a wrapped message over an OK button, and shows it modally over
 * the owner until OK or Enter is pressed or a WinForms timer closes it; the timer ticks on the
 * message loop that ShowDialog pumps.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sftp_n
{
    /// <summary>
    /// A modal message box over the owner form that closes by itself after the given seconds.
    /// </summary>
    public class MessageBoxAutoClose
    {
        private Form m_owner;
        private int m_seconds;

        public MessageBoxAutoClose(Form owner, int seconds)
        {
            m_owner = owner;
            m_seconds = seconds;
        }

        public void Show(string msg, string title)
        {
            using (Form box = new Form())
            using (Timer timer = new Timer())
            {
                Label lblMsg = new Label();
                lblMsg.AutoSize = true;
                // A height of 0 leaves the height free, so the text wraps at 600 pixels and the
                // label grows downward.
                lblMsg.MaximumSize = new Size(600, 0);
                lblMsg.Location = new Point(12, 12);
                lblMsg.Text = msg;
                Button btnOk = new Button();
                btnOk.Text = "OK";
                btnOk.DialogResult = DialogResult.OK;
                btnOk.Dock = DockStyle.Bottom;

                box.Text = title;
                box.FormBorderStyle = FormBorderStyle.FixedDialog;
                box.StartPosition = FormStartPosition.CenterParent;
                box.MinimizeBox = false;
                box.MaximizeBox = false;
                box.AcceptButton = btnOk;
                box.Controls.Add(lblMsg);
                box.Controls.Add(btnOk);
                // The width is the label's width, at least 200, plus a 12-pixel margin on each
                // side, so a 150-pixel label gives 224.
                box.ClientSize = new Size(Math.Max(lblMsg.PreferredSize.Width, 200) + 24, lblMsg.PreferredSize.Height + 24 + btnOk.Height);

                // Seconds must be at least 1, because WinForms rejects an interval below 1 ms with
                // an exception.
                timer.Interval = m_seconds * 1000;
                timer.Tick += delegate { box.Close(); };
                timer.Start();
                box.ShowDialog(m_owner);
            }
        }
    }
}
