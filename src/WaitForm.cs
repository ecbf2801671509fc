using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelsaLia
{
    /// <summary>
    /// Makes the user wait the number of seconds that the activation page asks for.
    /// </summary>
    public class WaitForm : Form
    {
        private Timer _timer = new Timer();

        public WaitForm()
        {
            Text = "VelsaLia";
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(280, 60);
            Label label = new Label();
            label.Text = "Please wait...";
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(label);
            _timer.Tick += (sender, e) => Close();
        }

        /// <summary>
        /// Shows the form for the given number of seconds and returns when it closes.
        /// </summary>
        public void Execute(int seconds)
        {
            _timer.Interval = Math.Max(1, seconds * 1000);
            _timer.Start();
            ShowDialog();
            _timer.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
