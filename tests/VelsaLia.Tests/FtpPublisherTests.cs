/*
 * Tests FTP publishing against a real Python FTP server process that is shared by every test in
 * the class. FtpServer starts the server over a fresh temp folder and blocks through
 * Servers.WaitForPort until the port accepts connections. Each test's constructor empties that
 * folder first, so the remote tree holds only what the test plants. The tests start
 * ProjectContext.PublishToFtp with a JSON manifest and poll the static busy or progress values
 * until the publish ends, then compare the server folder's relative paths. A Trace listener
 * captures the publisher's Trace lines, so a test can react to them or count them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using VelsaLia.UI;
using Xunit;

namespace VelsaLia.Tests
{
    /// <summary>
    /// Debian's pyftpdlib on 127.0.0.1:8092 (passive ports 8093-8099), serving a folder of its own.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// A GUID-named folder gives each fixture its own root, so runs never see each other's
        /// files. It is the server's root, so Remote() reports paths relative to it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
        public const string Url = "ftp://127.0.0.1:8092";
        private readonly Process _process;

        public FtpServer()
        {
            Directory.CreateDirectory(Folder);
            // Binds to loopback only, with control port 8092 and passive data ports 8093-8099. The
            // -w flag grants the write permission that uploads and deletes need.
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p 8092 -r 8093-8099 -w -u user -P secret -d " + Folder)
            { UseShellExecute = false, RedirectStandardError = true });
            // Standard error is redirected and read asynchronously into a handler that drops every
            // line. Leaving a redirected pipe unread could fill its buffer and stall the server
            // when it logs.
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginErrorReadLine();
            // Process.Start returns before the server listens, so a publish started at once could
            // be refused. The constructor therefore waits until the port answers.
            Servers.WaitForPort(8092);
        }

        public void Dispose()
        {
            // WaitForExit after Kill means the process has ended before Dispose returns.
            _process.Kill();
            _process.WaitForExit();
        }
    }

    internal static class Servers
    {
        public static void WaitForPort(int port)
        {
            // Makes up to 100 connection attempts, 100 ms apart, so the wait lasts about 10
            // seconds at most. The first connection that succeeds is closed at once and ends the
            // wait.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // Reached only when all 100 attempts threw SocketException.
            throw new TimeoutException("Nothing listens on port " + port);
        }
    }

    public class FtpPublisherTests : IClassFixture<FtpServer>
    {
        private readonly FtpServer _server;

        public FtpPublisherTests(FtpServer server)
        {
            _server = server;
            // xUnit creates a new test class instance for each test, so this cleanup runs before
            // every test while the server keeps running. Subfolders are deleted recursively first,
            // then the root's files.
            foreach (string d in Directory.GetDirectories(server.Folder))
                Directory.Delete(d, true);
            foreach (string f in Directory.GetFiles(server.Folder))
                File.Delete(f);
        }

        /// <summary>
        /// Stores each WriteLine under a lock, because the publish traces from another thread. It
        /// then calls OnLine on that same thread, so a test can act at the moment a given line
        /// appears. Write is ignored, so only whole lines count.
        /// </summary>
        private class Trace : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public Action<string> OnLine;
            public override void Write(string message) { }
            public override void WriteLine(string message)
            {
                lock (Lines)
                    Lines.Add(message);
                OnLine?.Invoke(message);
            }
        }

        /// <summary>
        /// Builds the local site under the product's Publish folder: index.html plus css/site.css.
        /// The manifests in these tests name files relative to this folder.
        /// </summary>
        private static string PublishFolder(string name)
        {
            string folder = Path.Combine(DocumentTests.ProductFolder, "Publish", name);
            Directory.CreateDirectory(Path.Combine(folder, "css"));
            File.WriteAllText(Path.Combine(folder, "index.html"), "<p/>");
            File.WriteAllText(Path.Combine(folder, "css", "site.css"), "p{}");
            return folder;
        }

        /// <summary>
        /// PublishToFtp returns before the work is done. This helper polls ended every 100 ms for
        /// up to 300 tries, about 30 seconds, and the final assert fails the test if ended never
        /// became true.
        /// </summary>
        private static void Publish(string manifest, string folder, Func<bool> ended)
        {
            DocumentTests.Context().PublishToFtp(FtpServer.Url, "user", "secret", manifest, folder);
            for (int i = 0; i < 300 && !ended(); i++)
                Thread.Sleep(100);
            Assert.True(ended());
        }

        private string[] Remote()
        {
            // Substring(Length + 1) cuts off the root and its separator, for example
            // root/css/site.css becomes css/site.css. Sorting makes the comparison independent of
            // listing order.
            return Directory.GetFileSystemEntries(_server.Folder, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(_server.Folder.Length + 1)).OrderBy(p => p).ToArray();
        }

        [Fact]
        public void ManifestLeavesTheRemoteTreeAsItSays()
        {
            Directory.CreateDirectory(Path.Combine(_server.Folder, "old", "deeper"));
            File.WriteAllText(Path.Combine(_server.Folder, "old", "deeper", "a.txt"), "a");
            File.WriteAllText(Path.Combine(_server.Folder, "old.txt"), "o");
            PublishFolder("site");
            // The clean operation removes old and old.txt first. tmp is created and later deleted,
            // so only css, css/site.css and index.html remain. The manifest's css\\site.css is
            // expected to arrive as css/site.css. Busy turning false marks the end.
            Publish(@"{ size: 9, operations: [
                { op: 'clean' },
                { type: 'directory', op: 'write', path: 'css' },
                { type: 'directory', op: 'write', path: 'tmp' },
                { type: 'file', op: 'write', path: 'index.html', size: 2 },
                { type: 'file', op: 'write', path: 'css\\site.css', size: 2 },
                { type: 'directory', op: 'delete', path: 'tmp' } ] }", "site", () => !ProjectContext.UIBusyStatic);
            Assert.Equal(new[] { "css", "css/site.css", "index.html" }, Remote());
            Assert.Equal("p{}", File.ReadAllText(Path.Combine(_server.Folder, "css", "site.css")));
            Assert.Equal(1f, ProjectContext.UIProgressStatic);
        }

        [Fact]
        public void ClearingBusyStopsThePublish()
        {
            PublishFolder("site");
            Trace trace = new Trace();
            // OnLine runs on the publishing thread, so busy is cleared while index.html is
            // uploading and before the next operation is taken.
            trace.OnLine = line =>
            {
                if (line == "Uploading index.html")
                    ProjectContext.UIBusyStatic = false;
            };
            System.Diagnostics.Trace.Listeners.Add(trace);
            try
            {
                // Worked example: index.html counts size 1 out of the manifest's total size 4, so
                // progress is 1 / 4 = 0.25 once the first upload is counted. That is when ended
                // becomes true.
                Publish(@"{ size: 4, operations: [
                    { type: 'file', op: 'write', path: 'index.html', size: 1 },
                    { type: 'directory', op: 'write', path: 'css' },
                    { type: 'file', op: 'write', path: 'css\\site.css', size: 1 } ] }", "site",
                    () => ProjectContext.UIProgressStatic == 0.25f);
                // The upload under way ends; the next operation would follow at once.
                Thread.Sleep(500);
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(trace);
            }
            // Only index.html arrived. Neither the css folder nor its file was written, and
            // progress never reached 1.
            Assert.Equal(new[] { "index.html" }, Remote());
            Assert.True(ProjectContext.UIProgressStatic < 1);
        }

        [Fact]
        public void FailedUploadIsTriedThreeTimesAndTraced()
        {
            string folder = PublishFolder("site");
            Trace trace = new Trace();
            System.Diagnostics.Trace.Listeners.Add(trace);
            bool uploaded;
            try
            {
                // The root was emptied, so no folder named missing exists and every attempt fails.
                // This URL ends with a slash, unlike the one given to PublishToFtp.
                uploaded = new FTPPublisher(FtpServer.Url + "/", "user", "secret")
                    .UploadFile(Path.Combine(folder, "index.html"), "missing/index.html");
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(trace);
            }
            Assert.False(uploaded);
            // Each of the three attempts traces one Uploading line and one error line, so both
            // counts are 3.
            Assert.Equal(3, trace.Lines.Count(l => l == "Uploading missing/index.html"));
            Assert.Equal(3, trace.Lines.Count(l => l.StartsWith("FTPPublisher.UploadFile File: \"missing/index.html\" Error:")));
        }
    }
}
