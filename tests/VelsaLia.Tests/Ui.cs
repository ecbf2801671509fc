using System;
using System.Threading;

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
    }
}
