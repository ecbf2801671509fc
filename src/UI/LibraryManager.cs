/*
 * Finds the per-user root folder for the library and turns drive-letter paths into network form by
 * querying mapped drives through WMI. MyDocuments chooses and caches that root from saved settings
 * or from known user folders, calling CheckSettings first. LibraryRoot and IsInstalled build on it
 * through the shared Current instance, and both path methods use the same early checks and quoted
 * WMI query.
 */
using System;
using System.Collections.Generic;
using Ionic.Zip;
using System.IO;
using System.Windows.Forms;
using System.Web;
using System.Web.Security;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Security.Cryptography;
using VelsaLia;
using VelsaLiaEngine;
using System.Management;
namespace VelsaLia.UI
{
    public class LibraryManager
    {
        #region Methods
        /// <summary>
        /// Acts only when the expanded MyDocuments setting is empty; then, if MyDocuments2 is empty
        /// now but held a different value in the previous version, Upgrade copies the previous
        /// version's settings in.
        /// </summary>
        private static void CheckSettings()
        {
            string documentsSetting = Environment.ExpandEnvironmentVariables(Properties.Settings.Default.MyDocuments);
            if (String.IsNullOrEmpty(documentsSetting))
            {
                string documentsPreviousSetting = Convert.ToString(Properties.Settings.Default.GetPreviousVersion("MyDocuments2"));
                if (String.IsNullOrEmpty(Properties.Settings.Default.MyDocuments2) && (documentsPreviousSetting != Properties.Settings.Default.MyDocuments2))
                {
                    Properties.Settings.Default.Upgrade();
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; the other order would double the
        /// backslash added before each quote, and the quote would close the literal.
        /// </summary>
        private static string EscapeWqlValue(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Set only when the MyDocuments getter falls back to a known user folder: "[Documents]" or
        /// "[User]".
        /// </summary>
        public static string MyDocumentsName { get; set; }
        public static bool IsNetworkFolder(string sFilePath)
        {
            // A colon past the second character, as in a URI scheme, counts as remote, and so does
            // an empty path.
            if (sFilePath == string.Empty || sFilePath.IndexOf(":") > 1)
            {
                return true;
            }
            if (sFilePath.StartsWith("\\"))
            {
                return true;
            }
            if (sFilePath.StartsWith("C:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A mapped connection whose local name is the drive, such as "Z:", makes the path
            // remote; with no match the drive is treated as local.
            using (var searcher = new ManagementObjectSearcher("SELECT RemoteName FROM win32_NetworkConnection WHERE LocalName = '" + EscapeWqlValue(sFilePath.Substring(0, 2)) + "'"))
            using (var results = searcher.Get())
            foreach (ManagementObject queryObj in results)
            {
                return true;
            }
            return false;
        }
        public static string GetUniversalName(string sFilePath)
        {
            if (sFilePath == string.Empty || sFilePath.IndexOf(":") > 1)
            {
                return sFilePath;
            }
            if (sFilePath.StartsWith("\\"))
            {
                return new Uri(sFilePath).ToString();
            }

            using (var searcher = new ManagementObjectSearcher("SELECT RemoteName FROM win32_NetworkConnection WHERE LocalName = '" + EscapeWqlValue(sFilePath.Substring(0, 2)) + "'"))
            using (var results = searcher.Get())
            foreach (ManagementObject queryObj in results)
            {
                    string remoteName = queryObj["RemoteName"] as string;

                    return new Uri(remoteName + sFilePath.Substring(2)).ToString();
                }

            return sFilePath;
        }
        #endregion Methods

        #region Properties
        public static string MyDocuments
        {
            get
            {
                // The result is cached in _myDocuments, so settings and folder checks run only
                // while no value has been found; the setter replaces the cache.
                if (String.IsNullOrEmpty(_myDocuments))
                {
                    CheckSettings();
                    _myDocuments = Properties.Settings.Default.MyDocuments;
                    if (String.IsNullOrEmpty(_myDocuments) || !Directory.Exists(_myDocuments))
                    {                        
                        // The folder last chosen through the setter comes next, while it exists.
                        _myDocuments = Properties.Settings.Default.MyDocuments2;
                        if (!String.IsNullOrEmpty(_myDocuments) && Directory.Exists(_myDocuments))
                            return _myDocuments;
                        // As a last resort it uses the Personal folder if that already contains
                        // the folder LibraryRoot is built under, otherwise the user profile
                        // folder.
                        _myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        if (!Directory.Exists(Path.Combine(_myDocuments, @"Code OnTime")))
                        {
                            _myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                            MyDocumentsName = "[User]";
                        }
                        else
                        {
                            MyDocumentsName = "[Documents]";
                        }
                    }
                }
                return _myDocuments;
            }
            set
            {
                // Only MyDocuments2 is written, so on a fresh resolution an existing folder named
                // in MyDocuments still wins over a value set here.
                _myDocuments = value;
                // Saves to MyDocuments2, which the getter reads when the MyDocuments setting names no folder.
                Properties.Settings.Default.MyDocuments2 = value;
                Properties.Settings.Default.Save();
            }
        }
        /// <summary>
        /// Created once, when the type is first used.
        /// </summary>
        public static LibraryManager Current
        {
            get
            {
                return _current;
            }
        }

        public bool IsInstalled
        {
            get
            {
                return Directory.Exists(Path.Combine(LibraryRoot, @"_System"));
            }
        }

        /// <summary>
        /// Reading this, and so IsInstalled, resolves MyDocuments first if it is not cached yet.
        /// </summary>
        public string LibraryRoot
        {
            get
            {
                return Path.Combine(MyDocuments, @"Code OnTime\Library");
            }
        }
        #endregion Properties

        #region Fields

        static string _myDocuments;
        static LibraryManager _current = new LibraryManager();
        #endregion Fields
    }

    /// <summary>
    /// Keys stay ordered by the default string comparer.
    /// </summary>
    public class WorkItemArguments : System.Collections.Generic.SortedDictionary<string, Object>
    {
    }

}
