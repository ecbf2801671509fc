/*
 * Tests how LibraryManager resolves the documents folder, when it counts the library as installed,
 * and how it recognises network paths. The resolved folder is cached in a static field. Assigning
 * null to MyDocuments drops the cache, and Resolve uses this to force a fresh resolution after
 * each setting change. The tests change shared static and settings state, so each one restores the
 * previous folder in finally.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using VelsaLia.UI;
using Xunit;

namespace VelsaLia.Tests
{
    public class LibraryManagerTests
    {
        /// <summary>
        /// RunClassConstructor runs a static constructor at most once per type, so this only moves
        /// Ui's folder choice before any test rather than after a test has set its own folder.
        /// </summary>
        static LibraryManagerTests()
        {
            // Ui chooses the documents folder.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Ui).TypeHandle);
        }

        internal static SettingsBase Settings
        {
            get { return Properties.Settings.Default; }
        }

        /// <summary>
        /// Writes the MyDocuments setting, drops the cached folder, and returns what the next read
        /// resolves from that setting.
        /// </summary>
        private static string Resolve(string setting)
        {
            // Setting the folder to null makes the next read resolve it again.
            Settings["MyDocuments"] = setting;
            LibraryManager.MyDocuments = null;
            return LibraryManager.MyDocuments;
        }

        [Fact]
        public void DocumentsFolderResolvesFromSettingThenDocumentsThenProfile()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            string chosen = Path.Combine(Path.GetTempPath(), "docs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(chosen);
            string product = DocumentTests.ProductFolder;
            string aside = product + ".aside";
            try
            {
                // A setting that names an existing folder is used as given.
                Assert.Equal(chosen, Resolve(chosen));

                Directory.CreateDirectory(product);
                // %NOWHERE% leads to no folder. While the product folder exists, resolution falls
                // to the Personal folder, which is named [Documents].
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Resolve("%NOWHERE%"));
                Assert.Equal("[Documents]", LibraryManager.MyDocumentsName);

                // With the product folder moved aside, the Personal folder is no longer chosen.
                // Resolution falls back to the user profile, named [User].
                Directory.Move(product, aside);
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Resolve("%NOWHERE%"));
                Assert.Equal("[User]", LibraryManager.MyDocumentsName);

                // The folder chosen through the setter is used again after a restart.
                LibraryManager.MyDocuments = chosen;
                // Clearing the private cache by reflection, instead of assigning null, keeps the
                // setting that the setter wrote, as after a restart. The read that follows must
                // therefore come from that stored setting.
                typeof(LibraryManager).GetField("_myDocuments", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                Assert.Equal(chosen, LibraryManager.MyDocuments);
            }
            finally
            {
                // Moves the product folder back if the test stopped after moving it aside.
                if (Directory.Exists(aside))
                    Directory.Move(aside, product);
                Settings["MyDocuments"] = "";
                LibraryManager.MyDocuments = home;
            }
            // The setter in finally stored home, and this shows it keeps its folder in
            // MyDocuments2 rather than MyDocuments.
            Assert.Equal(home, (string)Settings["MyDocuments2"]);
        }

        [Fact]
        public void LibraryIsInstalledWhenItHoldsSystem()
        {
            string home = LibraryManager.MyDocuments;
            // A new, nonexistent documents folder means the library cannot already be installed
            // there.
            LibraryManager.MyDocuments = Path.Combine(Path.GetTempPath(), "docs-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.False(LibraryManager.Current.IsInstalled);
                // Creating a _System folder under LibraryRoot is enough to make IsInstalled true.
                // Backslashes become / so the path works on Unix.
                Directory.CreateDirectory(Path.Combine(LibraryManager.Current.LibraryRoot.Replace('\\', '/'), "_System"));
                Assert.True(LibraryManager.Current.IsInstalled);
            }
            finally
            {
                LibraryManager.MyDocuments = home;
            }
        }

        [Fact]
        public void NetworkFoldersAreUncPathsAndMappedDrives()
        {
            // An empty string and an http address count as network folders, while drive paths and
            // the temp folder do not.
            Assert.True(LibraryManager.IsNetworkFolder(@"\\server\share"));
            Assert.True(LibraryManager.IsNetworkFolder(string.Empty));
            Assert.True(LibraryManager.IsNetworkFolder("http://server/x"));
            Assert.False(LibraryManager.IsNetworkFolder(@"C:\x"));
            Assert.False(LibraryManager.IsNetworkFolder(@"D:\x"));
            Assert.False(LibraryManager.IsNetworkFolder(Path.GetTempPath()));
            Assert.Equal("file://server/share/x", LibraryManager.GetUniversalName(@"\\server\share\x"));
            Assert.Equal(Path.GetTempPath(), LibraryManager.GetUniversalName(Path.GetTempPath()));
        }
    }
}
