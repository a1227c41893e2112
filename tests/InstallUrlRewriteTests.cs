/*
 * Runs clsURLRewrite.installURLRewrite against a local download server that
 * stubs/downloadserver.py provides, with the stubs folder also put first on PATH. One
 * DownloadStandIn is shared by the class's tests. It picks a free loopback port, starts python3 on
 * it, points http_proxy there and waits until the port accepts connections. Each test then moves
 * into a fresh working folder and decides what the server can serve by writing or deleting the
 * package file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace VirusCheck.Tests
{
    // The download server's stand-in on 127.0.0.1, reached through http_proxy, and the Windows
    // Installer's stand-in on PATH, both from stubs/.
    public sealed class DownloadStandIn : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form gives a folder name unique to this fixture, so runs never share
        /// served files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "viruscheck-" + Guid.NewGuid().ToString("N"));
        public string Package => Path.Combine(folder, "antivirus", "rewrite.msi");
        private readonly Process server;

        public DownloadStandIn()
        {
            // With a BaseDirectory such as tests/bin/Debug/net48/, climbing four levels lands on
            // the folder that holds tests, so this resolves to its stubs folder.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            // Prepending puts programs in stubs ahead of same-named ones for any process started
            // after this point.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory(Path.GetDirectoryName(Package));
            // Port 0 lets the OS choose a free port. The listener is stopped at once so that
            // python3 can bind the same number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Process.Start(new ProcessStartInfo("python3", $"\"{stubs}/downloadserver.py\" {port} \"{folder}\"") { UseShellExecute = false });
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            // Tries to connect every 100 ms. On the 100th failure the filter is false, so the
            // SocketException escapes and the fixture fails after about ten seconds.
            for (int tries = 1; ; tries++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
        }

        public void Dispose() => server.Kill();
    }

    public class InstallUrlRewriteTests : IClassFixture<DownloadStandIn>
    {
        private readonly DownloadStandIn downloads;

        public InstallUrlRewriteTests(DownloadStandIn downloads) { this.downloads = downloads; }

        [Fact]
        public void InstallsOnceAndThenHasNothingToDo()
        {
            Server.NewWorkingFolder();
            // Any bytes will do here. The server only needs a package file to hand out.
            File.WriteAllBytes(downloads.Package, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 42 });

            Assert.Equal(0, clsURLRewrite.installURLRewrite());
            Assert.True(File.Exists("urlrewrite.msi"));
            Assert.True(File.Exists("System32/inetsrv/rewrite.dll"));

            // With urlrewrite.msi gone but rewrite.dll still present, the second call must return
            // 0 and not download again, which the last assertion checks.
            File.Delete("urlrewrite.msi");
            Assert.Equal(0, clsURLRewrite.installURLRewrite());
            Assert.False(File.Exists("urlrewrite.msi"));
        }

        [Fact]
        public void FailsWhenTheDownloadFindsNoPackage()
        {
            Server.NewWorkingFolder();
            // With no package to serve, the call must return 1 and no library may appear.
            File.Delete(downloads.Package);

            Assert.Equal(1, clsURLRewrite.installURLRewrite());
            Assert.False(File.Exists("System32/inetsrv/rewrite.dll"));
        }
    }
}
