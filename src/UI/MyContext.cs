/*
 * Exposes registration state to COM callers by forwarding to ProjectContext.Current; TouchUI is
 * always true.
 */
using VelsaLiaEngine;
using VelsaLia;
using Newtonsoft.Json;
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace VelsaLia.UI
{
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class MyContext
    {
		public bool TouchUI { get { return true;} }

        public void Register(string activationCode)
        {
            ProjectContext.Current.Register(activationCode);
        }

        /// <summary>
        /// True while Subscriptions is null or empty.
        /// </summary>
        public bool AutoRegistration
        {
            get 
            {
                return String.IsNullOrEmpty(ProjectContext.Current.Subscriptions);
            }
        }

        /// <summary>
        /// Returns the Subscriptions text as it is, so it is null or empty exactly when
        /// AutoRegistration is true.
        /// </summary>
        public string ActivationCode
        {
            get
            {
                return ProjectContext.Current.Subscriptions;
            }
        }
    }
}
