using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace VelsaLia.Tests
{
    /// <summary>
    /// Runs a piece of a test on a single-threaded apartment thread, as the program's windows run.
    /// </summary>
    public static class Ui
    {
        static Ui()
        {
            // Under the test runner the program's settings file is not the one read, so the
            // documents folder is chosen the way the program's own setter does it.
            VelsaLia.UI.LibraryManager.MyDocuments = Environment.GetEnvironmentVariable("HOME");
        }

        public static void Run(Action action)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                throw new Exception(error.Message, error);
        }

        /// <summary>
        /// Runs the action on the UI thread, answering each message box it shows with Yes or OK;
        /// returns their texts.
        /// </summary>
        public static List<string> Answering(Action action)
        {
            List<string> messages = new List<string>();
            Ui.Run(() =>
            {
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    timer.Tick += (sender, e) =>
                    {
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                        {
                            messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                            MessageBoxButtons buttons = (MessageBoxButtons)box.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                            box.DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
                        }
                    };
                    timer.Start();
                    action();
                }
            });
            return messages;
        }
    }
}
