using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// Every test enters a working folder of its own, and the current folder is the process's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VirusCheck.Tests
{
    // Under Mono on Linux the working folder stands for the server's Windows folder.
    static class Server
    {
        public const string AppHostPath = "System32/inetsrv/config/applicationHost.config";

        public static string NewWorkingFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "viruscheck-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            return folder;
        }

        public static void WriteAppHost(string globalModules, string modules = "", string sites = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppHostPath));
            File.WriteAllText(AppHostPath, "<configuration><system.applicationHost><sites>" + sites +
                "</sites></system.applicationHost><system.webServer><globalModules>" + globalModules +
                "</globalModules><modules>" + modules + "</modules></system.webServer></configuration>");
        }

        public static IEnumerable<string> ModuleNames(string configPath, string section) =>
            XDocument.Load(configPath).Descendants(section).Elements("add").Select(e => (string)e.Attribute("name"));
    }
}
