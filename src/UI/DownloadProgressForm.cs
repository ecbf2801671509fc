using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelsaLia.UI
{
    /// <summary>
    /// Shows the progress of work that runs on another thread: the work reports its messages
    /// and closes the form through the main window's thread.
    /// </summary>
    public class DownloadProgressForm : Form
    {
        private static DownloadProgressForm _current;
        private Label _message;

        public DownloadProgressForm()
        {
            Text = "VelsaLia";
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 80);
            ProgressBar bar = new ProgressBar();
            bar.Style = ProgressBarStyle.Marquee;
            bar.Dock = DockStyle.Bottom;
            _message = new Label();
            _message.Dock = DockStyle.Fill;
            _message.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(_message);
            Controls.Add(bar);
        }

        /// <summary>
        /// The progress form that is open, or null.
        /// </summary>
        public static DownloadProgressForm Current
        {
            get { return _current; }
        }

        public static void Execute()
        {
            Execute("Please wait...");
        }

        /// <summary>
        /// Shows the form with the message and returns when it closes.
        /// </summary>
        public static void Execute(string message)
        {
            using (DownloadProgressForm form = new DownloadProgressForm())
            {
                form.Progress(message);
                _current = form;
                try
                {
                    form.ShowDialog();
                }
                finally
                {
                    _current = null;
                }
            }
        }

        public void Progress(string message)
        {
            _message.Text = message;
        }
    }
}
