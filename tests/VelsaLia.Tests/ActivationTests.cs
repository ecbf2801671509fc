/*
 * Tests the activation flow. With no subscriptions, the start page offers automatic registration
 * and no monitor opens. A registered code survives a settings reload and makes the monitor open at
 * the next start. WaitForm stays up for the seconds it is given. The tests share
 * ProjectContext.Current and the saved Settings, so the second test clears Subscriptions in
 * finally whatever its outcome.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using VelsaLia.Properties;
using VelsaLia.UI;
using Xunit;

namespace VelsaLia.Tests
{
    public class ActivationTests
    {
        /// <summary>
        /// Starts the main window as the program does and tells whether the trial monitor opened
        /// with it.
        /// </summary>
        static bool MonitorOpensAtStart()
        {
            bool opened = false;
            Ui.Run(() =>
            {
                EventHandler idle = null;
                // The handler removes itself first so it runs only once. At the first idle it
                // records whether a Monitor form is open, then calls Application.Exit to close the
                // forms and end the loop.
                idle = (sender, e) =>
                {
                    Application.Idle -= idle;
                    opened = Application.OpenForms.OfType<Monitor>().Any();
                    Application.Exit();
                };
                Application.Idle += idle;
                Program.Main(new string[0]);
            });
            return opened;
        }

        [Fact]
        public void WithNoCodeTheStartPageOffersRegistrationAndNoMonitorStarts()
        {
            ProjectContext.Current = new ProjectContext(true);
            ProjectContext.Current.Subscriptions = string.Empty;
            Settings.Default.Reload();
            MyContext page = new MyContext();
            Assert.True(page.AutoRegistration);
            Assert.Equal(string.Empty, page.ActivationCode);
            Assert.False(MonitorOpensAtStart());
        }

        [Fact]
        public void RegisteredCodeIsKeptAndTheMonitorOpensForItAtTheNextStart()
        {
            try
            {
                Ui.Run(() =>
                {
                    ProjectContext.Current = new ProjectContext(true);
                    new MyContext().Register("ABC-123");
                    // Single fails the test unless exactly one Monitor is open; closing it lets
                    // this Ui.Run body finish.
                    Application.OpenForms.OfType<Monitor>().Single().Close();
                });
                // Reload reads the stored settings again, so the checks below see what Register
                // saved rather than values held in memory.
                Settings.Default.Reload();
                MyContext page = new MyContext();
                Assert.Equal("ABC-123", page.ActivationCode);
                Assert.False(page.AutoRegistration);
                Assert.True(MonitorOpensAtStart());
            }
            finally
            {
                ProjectContext.Current.Subscriptions = string.Empty;
            }
        }

        [Fact]
        public void WaitFormShowsForTheSecondsAskedAndCloses()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Ui.Run(() => new WaitForm().Execute(1));
            // Execute(1) sets the timer to 1000 ms; the 900 ms floor allows for timer granularity.
            Assert.InRange(watch.ElapsedMilliseconds, 900, 10000);
        }
    }
}
