/*
 * Opens the main window inside Ui.Run and pumps its messages once with DoEvents so it shows. It
 * then checks that the browser, tab control and toolbar belong to that form, that the browser and
 * tab control have width, and closes the form.
 */
using System.Windows.Forms;
using VelsaLia.UI;
using Xunit;

namespace VelsaLia.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void MainWindowOpensWithBrowserExplorerAndToolbar()
        {
            Ui.Run(() =>
            {
                ProjectContext context = ProjectContext.Current = new ProjectContext();
                MainForm form = context.MainForm;
                form.Show();
                Application.DoEvents();
                Assert.True(form.Visible);
                Assert.Same(form, form.Browser.FindForm());
                Assert.Same(form, form.TabControl.FindForm());
                Assert.Same(form, form.ToolStrip.FindForm());
                Assert.True(form.Browser.Width > 0 && form.TabControl.Width > 0);
                form.Close();
            });
        }
    }
}
