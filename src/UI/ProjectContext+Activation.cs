using System;
using VelsaLia.Properties;

namespace VelsaLia.UI
{
    /// <summary>
    /// The activation code entered on the start page and the address of the activation page that
    /// the trial monitor polls with it.
    /// </summary>
    public partial class ProjectContext
    {
        public static string ServerAddressOfVelsaLia
        {
            get { return Settings.Default.ServerAddressOfVelsaLia; }
        }

        /// <summary>
        /// The activation code, kept in the user's settings between runs; empty until one is
        /// registered.
        /// </summary>
        public string Subscriptions
        {
            get { return Settings.Default.Subscriptions; }
            set
            {
                Settings.Default.Subscriptions = value;
                Settings.Default.Save();
            }
        }

        public void Register(string activationCode)
        {
            Subscriptions = activationCode;
            Monitor.Start();
        }
    }
}
