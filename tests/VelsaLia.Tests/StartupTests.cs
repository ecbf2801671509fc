/*
 * Checks the start-up work of the main window: it turns client themes into stylesheets, copies
 * client scripts, zips timestamped backup folders and prunes backups and publish folders. The
 * helpers work on files under ProjectBuilder.Root. At builds paths there and Write creates a file
 * together with its folders. Wait polls until a condition holds, failing after 60 seconds.
 * OpenMainWindow shows and closes the main form on a UI thread. Cleanup plants a marker folder and
 * waits for it to vanish. The tests share that folder tree on disk, so each one first resets or
 * reinstalls the folders it asserts on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using VelsaLia.Generator;
using VelsaLia.UI;
using Xunit;

namespace VelsaLia.Tests
{
    /// <summary>
    /// The start-up work of the main window: client themes and scripts, backup cleanup.
    /// </summary>
    public class StartupTests
    {
        /// <summary>
        /// A fixed timestamp put on files so a later check can tell they were not rewritten, since
        /// any write would move their last-write time.
        /// </summary>
        static readonly DateTime Old = new DateTime(2000, 1, 1);

        /// <summary>
        /// Points the program's documents folder at HOME before any test in this class runs, as Ui
        /// does for its own callers.
        /// </summary>
        static StartupTests()
        {
            LibraryManager.MyDocuments = Environment.GetEnvironmentVariable("HOME");
        }

        static string Root => ProjectBuilder.Root;

        /// <summary>
        /// Prefixes Root to the parts, so At("Library", "_Client") is Path.Combine(Root, "Library",
        /// "_Client").
        /// </summary>
        static string At(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

        /// <summary>A fresh copy of the repo's Library\_Client and an empty Client folder.</summary>
        static void InstallClientLibrary()
        {
            // Both folders are removed so that theme and script output left by an earlier test
            // cannot satisfy this test's assertions.
            foreach (string folder in new[] { At("Client"), At("Library", "_Client") })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            Installed.Copy(Path.Combine(Installed.Repo, "Library", "_Client"), At("Library", "_Client"));
        }

        static string Write(string text, params string[] parts)
        {
            string file = At(parts);
            // Creates any missing parent folders, so a caller can write a deeply nested path in
            // one call.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        static void Wait(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 100 ms; the assertion turns a hang in the background work into a test
            // failure after one minute.
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 60, "the start-up work did not finish");
                Thread.Sleep(100);
            }
        }

        static void OpenMainWindow()
        {
            // Ui.Run runs the form on a single-threaded apartment thread and rethrows any
            // exception it raises.
            Ui.Run(() =>
            {
                MainForm form = (ProjectContext.Current = new ProjectContext()).MainForm;
                form.Show();
                // Processes pending messages once between Show and Close.
                Application.DoEvents();
                form.Close();
            });
        }

        /// <summary>Starts the cleanup and waits for its last step, the publish folders.</summary>
        static void Cleanup()
        {
            // The marker is a publish folder that holds only a web.config, and the cleanup removes
            // such a folder; its removal signals that the cleanup has finished.
            string marker = Path.GetDirectoryName(Write("<configuration/>", "Publish", "Web Site Factory", "marker", "web.config"));
            ProjectBuilderCleanup.Start();
            Wait(() => !Directory.Exists(marker));
        }

        static void Reset(string folder)
        {
            if (Directory.Exists(At(folder)))
                Directory.Delete(At(folder), true);
        }

        /// <summary>
        /// Entries are sorted ordinally, so the assertions do not depend on the order in which the
        /// file system enumerates them.
        /// </summary>
        static string[] Names(params string[] parts) =>
            Directory.GetFileSystemEntries(At(parts)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        [Fact]
        public void MainWindowStartWritesThemesAndScriptsAndZipsBackupsLeavingUnchangedFiles()
        {
            InstallClientLibrary();
            Reset("Backups");
            // A timestamp-named backup folder; the start-up work replaces it with a zip of the
            // same name, and its disappearance marks the end of that work.
            string backup = Path.GetDirectoryName(Write("x", "Backups", "Library", "20240101T100000", "a.txt"));
            OpenMainWindow();
            Wait(() => !Directory.Exists(backup));

            Assert.True(File.Exists(backup + ".zip"));
            string theme = At("Library", "_Client", "Stylesheets", "Light_Gray");
            // The rules come out joined by \r\n, followed by Environment.NewLine after the last
            // one, so only the end of the expected text varies by platform.
            Assert.Equal("body { background: #eeeeee url(ligh-background.png) repeat-x; }\r\n.toolbar { background-image: url('ligh-toolbar.png'); }\r\n" + Environment.NewLine,
                File.ReadAllText(Path.Combine(theme, "Light_Gray.css")));
            // The theme folder holds just its stylesheet and the images that it references.
            Assert.Equal(new[] { "Light_Gray.css", "ligh-background.png", "ligh-toolbar.png" },
                Directory.GetFiles(theme).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(Directory.Exists(At("Client", "Themes")));
            Assert.Equal(File.ReadAllText(At("Library", "_Client", "Scripts", "client.js")), File.ReadAllText(At("Client", "Scripts", "client.js")));

            // A second start rewrites only what changed.
            string[] unchanged = Directory.GetFiles(theme);
            // Backdating both the generated theme files and the client script lets the check after
            // the second start prove that unchanged outputs were left untouched.
            foreach (string file in unchanged.Concat(new[] { At("Client", "Scripts", "client.js") }))
                File.SetLastWriteTime(file, Old);
            Write("var clientTheme = 'Other';", "Library", "_Client", "Scripts", "client.js");
            // A new backup folder gives the second start something to finish, so Wait can tell
            // when its work is done.
            backup = Path.GetDirectoryName(Write("x", "Backups", "Library", "20240101T110000", "a.txt"));
            OpenMainWindow();
            Wait(() => !Directory.Exists(backup));

            Assert.All(unchanged, file => Assert.Equal(Old, File.GetLastWriteTime(file)));
            Assert.Equal("var clientTheme = 'Other';", File.ReadAllText(At("Client", "Scripts", "client.js")));
        }

        [Fact]
        public void ThemeRulesPointAtImagesCopiedIntoTheThemeFolderAndChangedThemesAreRewritten()
        {
            InstallClientLibrary();
            // The image exists, so the first url rule below can be resolved against it.
            Write("1", "Client", "Themes", "img", "dot.png");
            // Four kinds of url: a quoted path to an existing image, a missing file, a rooted path
            // and a data URI.
            Write("a { background: url(\"img/dot.png\"); }\nb { background: url(missing.png); }\n" +
                "c { background: url(/site/x.png); }\nd { background: url(data:image/png;base64,AA); }", "Client", "Themes", "Plain.css");
            ProjectBuilder.GenerateClientFiles();

            string css = At("Library", "_Client", "Stylesheets", "Plain", "Plain.css");
            // Only the existing relative image is renamed to the theme-prefixed name and keeps its
            // quotes; the other three are left as written, and the \n line endings become \r\n.
            Assert.Equal("a { background: url(\"plain-dot.png\"); }\r\nb { background: url(missing.png); }\r\n" +
                "c { background: url(/site/x.png); }\r\nd { background: url(data:image/png;base64,AA); }" + Environment.NewLine, File.ReadAllText(css));
            Assert.Equal("1", File.ReadAllText(At("Library", "_Client", "Stylesheets", "Plain", "plain-dot.png")));

            // The light theme of the Library is written to the same folder.
            Assert.True(File.Exists(At("Library", "_Client", "Stylesheets", "Light_Gray", "Light_Gray.css")));

            // Changing both the image and the stylesheet shows that regeneration copies new
            // content over old outputs, and that single quotes are kept.
            Write("2", "Client", "Themes", "img", "dot.png");
            Write("a { background: url('img/dot.png'); }", "Client", "Themes", "Plain.css");
            ProjectBuilder.GenerateClientFiles();
            Assert.Equal("a { background: url('plain-dot.png'); }" + Environment.NewLine, File.ReadAllText(css));
            Assert.Equal("2", File.ReadAllText(At("Library", "_Client", "Stylesheets", "Plain", "plain-dot.png")));
        }

        [Fact]
        public void BackupsKeepTheMostRecentDaysAndTheLatestHundredArchivesOfADay()
        {
            Reset("Backups");
            // Twelve days with one archive each, 1 to 12 January.
            for (int day = 1; day <= 12; day++)
                Write("", "Backups", "Library", $"202401{day:00}T120000.zip");
            // The minutes and seconds come from i, e.g. i = 61 gives T120101, so all 105 archives
            // of the 13th are distinct and sort by time.
            for (int i = 0; i < 105; i++)
                Write("", "Backups", "Library", $"20240113T12{i / 60:00}{i % 60:00}.zip");
            // A name that is not a timestamp.
            Write("", "Backups", "Library", "manual.zip");
            for (int day = 1; day <= 15; day++)
                Write("", "Backups", "Projects", "Web Site Factory", "Demo", $"202401{day:00}T120000.zip");
            Cleanup();

            string[] library = Names("Backups", "Library");
            // With 13 days present in Library, days 4 to 12 plus the 13th remain: the ten most
            // recent days.
            Assert.Equal(Enumerable.Range(4, 9).Select(day => $"202401{day:00}T120000.zip"),
                library.Where(n => !n.StartsWith("20240113") && n != "manual.zip"));
            // Of the 13th's 105 archives, the five earliest (i = 0 to 4) are removed and the
            // latest 100 are kept.
            Assert.Equal(Enumerable.Range(5, 100).Select(i => $"20240113T12{i / 60:00}{i % 60:00}.zip"),
                library.Where(n => n.StartsWith("20240113")));
            Assert.Contains("manual.zip", library);
            // The project folder has 15 days; days 2 to 15, fourteen in all, remain.
            Assert.Equal(Enumerable.Range(2, 14).Select(day => $"202401{day:00}T120000.zip"),
                Names("Backups", "Projects", "Web Site Factory", "Demo"));
        }

        [Fact]
        public void FoldersAreZippedOnceRegenerableProjectsRemovedAndExceptedFoldersKept()
        {
            Reset("Backups");
            Reset("Publish");
            // A folder with a subfolder; its zip must keep that relative path.
            Write("b", "Backups", "Projects", "Web Site Factory", "Demo", "20240201T090000", "sub", "b.txt");
            // The same timestamp as the zip written next, so the folder is removed and the
            // existing archive is not overwritten.
            Write("new", "Backups", "Projects", "Web Site Factory", "Demo", "20240202T090000", "c.txt");
            Write("old", "Backups", "Projects", "Web Site Factory", "Demo", "20240202T090000.zip");
            // A backed-up site folder holding only a web.config, which the cleanup removes.
            Write("<configuration/>", "Backups", "Projects", "Web Site Factory", "Site", "web.config");
            Write("<configuration/>", "Publish", "Web App Factory", "App", "web.config");
            // A publish folder with a _server subfolder is kept, while its other subfolder, old,
            // is zipped into old.zip.
            Write("s", "Publish", "Web Site Factory", "Other", "_server", "s.txt");
            Write("o", "Publish", "Web Site Factory", "Other", "old", "o.txt");
            Cleanup();

            Assert.Equal(new[] { "20240201T090000.zip", "20240202T090000.zip" }, Names("Backups", "Projects", "Web Site Factory", "Demo"));
            using (ZipFile zip = ZipFile.Read(At("Backups", "Projects", "Web Site Factory", "Demo", "20240201T090000.zip")))
                Assert.Equal(new[] { "sub/b.txt" }, zip.Entries.Where(e => !e.IsDirectory).Select(e => e.FileName));
            Assert.Equal("old", File.ReadAllText(At("Backups", "Projects", "Web Site Factory", "Demo", "20240202T090000.zip")));
            Assert.Equal(new[] { "Demo" }, Names("Backups", "Projects", "Web Site Factory"));
            Assert.Empty(Names("Publish", "Web App Factory"));
            Assert.Equal(new[] { "Other" }, Names("Publish", "Web Site Factory"));
            Assert.Equal(new[] { "_server", "old.zip" }, Names("Publish", "Web Site Factory", "Other"));
        }
    }
}
