/*
 * Lays out an infected IIS tree inside a fresh working folder and checks what
 * clsIISremoveVirus.FixIisDllsVirus leaves behind. It also checks what the job logs to Form1's
 * only TextBox, both when the job is called directly and when it is started from the form's
 * button. The tests expect modules to be pruned from two config files and an infected library to
 * be overwritten with a clean one. They also expect the log line "Starting service..." to appear
 * even when a copy fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VirusCheck.Tests
{
    public class RemoveIisVirusTests
    {
        private const string Inetsrv = @"C:\Windows\System32\inetsrv";
        /// <summary>
        /// A second config at this literal path. Its iis64 entry must also go, while
        /// StaticFileModule stays.
        /// </summary>
        private const string LiteralAppHost = @"C:\Windows\System32\inetsrv\Config\applicationHost.config";

        private static void LayOutInfectedServer()
        {
            Server.NewWorkingFolder();
            // The expected result drops every entry except RewriteModule. globalModules [iis64,
            // UriSocksModule, RewriteModule] and modules [HttpCgiModule, RewriteModule, iis32]
            // must both end as [RewriteModule].
            Server.WriteAppHost("<add name=\"iis64\" /><add name=\"UriSocksModule\" /><add name=\"RewriteModule\" />",
                                "<add name=\"HttpCgiModule\" /><add name=\"RewriteModule\" /><add name=\"iis32\" />");
            Directory.CreateDirectory(Inetsrv);
            // The contents differ so that the test can tell whether iis64.dll was replaced by
            // custerr.dll's bytes. iis32.dll and iissocks.dll are never laid out and must not be
            // created.
            File.WriteAllText(Path.Combine(Inetsrv, "custerr.dll"), "clean");
            File.WriteAllText(Path.Combine(Inetsrv, "iis64.dll"), "infected");
            File.WriteAllText(LiteralAppHost, "<configuration><system.webServer><globalModules>" +
                "<add name=\"iis64\" /><add name=\"StaticFileModule\" /></globalModules></system.webServer></configuration>");
        }

        [Fact]
        public void RemovesTheModulesAndOverwritesTheInfectedLibraries()
        {
            LayOutInfectedServer();

            clsIISremoveVirus.FixIisDllsVirus();

            Assert.Equal(new[] { "RewriteModule" }, Server.ModuleNames(Server.AppHostPath, "globalModules"));
            Assert.Equal(new[] { "RewriteModule" }, Server.ModuleNames(Server.AppHostPath, "modules"));
            Assert.Equal("clean", File.ReadAllText(Path.Combine(Inetsrv, "iis64.dll")));
            Assert.False(File.Exists(Path.Combine(Inetsrv, "iis32.dll")));
            Assert.False(File.Exists(Path.Combine(Inetsrv, "iissocks.dll")));
            Assert.Equal(new[] { "StaticFileModule" }, Server.ModuleNames(LiteralAppHost, "globalModules"));
        }

        [Fact]
        public void TheServiceIsStartedAgainWhenALibraryCannotBeOverwritten()
        {
            LayOutInfectedServer();
            using (Form1 form = new Form1())
            using (File.Open(Path.Combine(Inetsrv, "iis64.dll"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // The form is shown so that the job's log has an open TextBox to reach.
                form.Show();

                clsIISremoveVirus.FixIisDllsVirus();

                Assert.Contains("Starting service...", form.Controls.OfType<TextBox>().Single().Text);
            }
        }

        [Fact]
        public void TheWindowsButtonRunsTheJobAndShowsItsLog()
        {
            LayOutInfectedServer();
            using (Form1 form = new Form1())
            {
                form.Show();
                TextBox log = form.Controls.OfType<TextBox>().Single();

                form.Controls.OfType<Button>().Single(b => b.Text == "Remove IIS virus").PerformClick();
                Stopwatch waited = Stopwatch.StartNew();
                // DoEvents lets the form process pending messages, including any log updates,
                // while the test waits. After 30 seconds the loop stops, and the assertion reports
                // what was missing.
                while (!log.Text.Contains("Starting service...") && waited.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }

                Assert.Contains("Starting service...", log.Text);
                Assert.Equal(new[] { "RewriteModule" }, Server.ModuleNames(Server.AppHostPath, "globalModules"));
            }
        }
    }
}
