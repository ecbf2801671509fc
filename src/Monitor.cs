/*
 * Keeps a hidden, borderless, fully transparent form that loads a server page with the stored
 * subscriptions sent in an Activation header. Each loaded page can name the next URL and a wait
 * value in HTML comments, and a timer then reloads that URL after a random delay. One reserved
 * next value clears the subscriptions, shows an error and, once the form closes, exits the
 * application.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using VelsaLia.UI;
using System.Security;
using VelsaLia.Generator;
using System.Text.RegularExpressions;

namespace VelsaLia
{
    public class Monitor : Form
    {
        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Monitor));
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(15, 15);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.ScriptErrorsSuppressed = true;
            this.webBrowser1.Size = new System.Drawing.Size(174, 15);
            this.webBrowser1.TabIndex = 0;
            this.webBrowser1.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // Monitor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(174, 0);
            this.ControlBox = false;
            this.Controls.Add(this.webBrowser1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Monitor";
            this.Opacity = 0D;
            this.ShowInTaskbar = false;
            this.Text = "Monitor";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Monitor_FormClosed);
            this.Load += new System.EventHandler(this.Monitor_Load);
            this.Shown += new System.EventHandler(this.Monitor_Shown);
            this.ResumeLayout(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        WebBrowser webBrowser1;
        /// <summary>
        /// Starting URL, replaced by the URL in each page's next marker.
        /// </summary>
        string _url = ProjectContext.ServerAddressOfVelsaLia;
        /// <summary>
        /// Seeded from the millisecond part of the current time.
        /// </summary>
        Random _randomGen = new Random(DateTime.Now.Millisecond);
        private Timer timer1;
        /// <summary>
        /// Holds the single running monitor so that Start can close it before starting a new one.
        /// </summary>
        private static Monitor ActiveMonitor;
        /// <summary>
        /// Set only when the page reports an invalid activation code; FormClosed then exits the
        /// application.
        /// </summary>
        private bool _exitApp = false;
        /// <summary>
        /// Runs only in the free trial and only when subscriptions are stored; any monitor already
        /// running is closed and replaced.
        /// </summary>
        public static void Start()
        {
            if (ProjectBuilder.IsFreeTrial && !String.IsNullOrEmpty(ProjectContext.Current.Subscriptions))
            {
                if (ActiveMonitor != null)
                {
                    ActiveMonitor.Close();
                }
                ActiveMonitor = new Monitor();
                ActiveMonitor.Show();
            }
        }

        public Monitor()
        {
            InitializeComponent();
        }

        private void Monitor_Shown(object sender, EventArgs e)
        {
            GoTo(_url);
        }

        void GoTo(string url)
        {
            // The empty target name loads the page into this control, and the last argument is
            // sent as the request's extra header text.
            webBrowser1.Navigate(
                url, // URL to navigate to
                string.Empty, // window of frame
                null, // POST data
                "Activation: " + ProjectContext.Current.Subscriptions // HTTP headers
                );
        }

        private void Monitor_Load(object sender, EventArgs e)
        {
        }

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            string html = webBrowser1.DocumentText;
            if (!String.IsNullOrEmpty(html))
            {
                // The lazy group takes the text between "<!--next " and the first following "
                // -->".
                Match match = Regex.Match(html, @"<!--next (.+?) -->");
                if (match.Success)
                {
                    _url = match.Groups[1].Value;
                    if (_url == "test")
                    {
                        // invalid activation code
                        ProjectContext.Current.Subscriptions = string.Empty;
                        MessageBox.Show("Invalid product activation code.", "VelsaLia", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        _exitApp = true;
                        this.Close();
                        return;
                    }
                }

                // The digits of a wait marker go to WaitForm.Execute as an integer.
                Match m = Regex.Match(html, @"<!--wait (\d+) -->");
                if (m.Success)
                {
                    WaitForm frm = new WaitForm();
                    frm.Execute(Convert.ToInt32(m.Groups[1].Value));
                }
            }
            // Random.Next excludes its upper bound, so the delay is 60 to 299 seconds, converted
            // to milliseconds. The timer restarts even when the page has no markers.
            timer1.Interval = _randomGen.Next(60, 300) * 1000;
            timer1.Enabled = true;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // The timer stays off until the next document completes, so a new load is never
            // started while one is still scheduled or running.
            timer1.Enabled = false;
            GoTo(_url);
        }

        private void Monitor_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_exitApp)
            {
                Application.Exit();
            }
        }
    }
}
