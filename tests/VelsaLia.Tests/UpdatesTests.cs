using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VelsaLia.SupportSite;
using Xunit;

namespace VelsaLia.Tests
{
    public class UpdatesTests
    {
        [Fact]
        public void CheckForUpdatesAnswersTheFoldersAndTheirReleases()
        {
            // A unique folder, so parallel or repeated runs do not share releases.
            string releases = Path.Combine(Path.GetTempPath(), "releases-" + Guid.NewGuid().ToString("N"));
            foreach (string release in new[] { "Data Aquarium/8.9.2.0", "Data Aquarium/8.10.0.0", "_System/1.0" })
                Directory.CreateDirectory(Path.Combine(releases, release));
            string bin = Path.GetDirectoryName(typeof(UpdatesTests).Assembly.Location);
            string repo = bin;
            // Walks up from the output folder until it reaches the folder that contains stubs.
            while (!Directory.Exists(Path.Combine(repo, "stubs")))
                repo = Path.GetDirectoryName(repo);
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "AspNetHost.exe --port 8091 --root \"" + Path.Combine(repo, "stubs", "UpdateService") + "\"")
            { UseShellExecute = false, WorkingDirectory = bin, RedirectStandardOutput = true };
            // Lets the host resolve assemblies from the test's output folder.
            start.EnvironmentVariables["MONO_PATH"] = bin;
            start.EnvironmentVariables["UPDATES_RELEASES"] = releases;
            using (Process host = Process.Start(start))
            {
                try
                {
                    // Calls are made only after the host is listening.
                    Servers.WaitForPort(8091);
                    // The program's App.config gives this address; the runner reads its own.
                    LibraryManagerTests.Settings["VelsaLia_SupportSite_Updates"] = "http://localhost:8091/updates.asmx";
                    FolderInfo[] folders = new Updates().CheckForUpdates("code");
                    Assert.Equal(new[] { "Data Aquarium 8.10.0.0", "_System 1.0" },
                        folders.Select(f => f.Name + " " + f.Release).ToArray());
                }
                finally
                {
                    host.Kill();
                    host.WaitForExit();
                }
            }
        }
    }
}
