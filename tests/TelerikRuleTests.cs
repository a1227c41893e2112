/*
 * Writes sites into applicationHost.config, calls clsURLRewrite.addTelerikRule and inspects each
 * site's web.config. The expected rule is named TelerikRequestBlockingRule1 and answers with a 403
 * CustomResponse when the condition pattern "*type=rau*" matches. Nothing may be written while
 * RewriteModule is missing from globalModules.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace VirusCheck.Tests
{
    public class TelerikRuleTests
    {
        /// <summary>
        /// Each site gets one root application whose root virtual directory maps to physicalPath.
        /// This is the only folder the rule can go into.
        /// </summary>
        private static string Site(string name, string physicalPath) =>
            $"<site name=\"{name}\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"{physicalPath}\" /></application></site>";

        [Fact]
        public void EverySiteWithAFolderGetsOneRule()
        {
            string root = Server.NewWorkingFolder();
            // The sites cover four cases. "old" already has a rule of the same name beside another
            // rule. "new" has no web.config. "outbound" has a rewrite section without rules.
            // "gone" has no folder at all.
            Server.WriteAppHost("<add name=\"RewriteModule\" />",
                                sites: Site("Old", root + "/old") + Site("New", root + "/new") + Site("Gone", root + "/gone") +
                                       Site("Outbound", root + "/outbound"));
            Directory.CreateDirectory("old");
            Directory.CreateDirectory("new");
            Directory.CreateDirectory("outbound");
            File.WriteAllText("outbound/web.config", "<configuration><system.webServer><rewrite><outboundRules /></rewrite></system.webServer></configuration>");
            File.WriteAllText("old/web.config", "<configuration><system.webServer><rewrite><rules><rule name=\"Other\" />" +
                "<rule name=\"TelerikRequestBlockingRule1\"><match url=\"old\" /></rule></rules></rewrite></system.webServer></configuration>");

            clsURLRewrite.addTelerikRule();

            foreach (string site in new[] { "old", "new", "outbound" })
            {
                // Single fails if the old rule was kept alongside the new one or the rule was
                // added twice.
                XElement rule = XDocument.Load(site + "/web.config").Descendants("rule")
                                         .Single(r => (string)r.Attribute("name") == "TelerikRequestBlockingRule1");
                Assert.Equal("CustomResponse", (string)rule.Element("action").Attribute("type"));
                Assert.Equal("403", (string)rule.Element("action").Attribute("statusCode"));
                Assert.Equal("*type=rau*", (string)rule.Element("conditions").Element("add").Attribute("pattern"));
            }
            Assert.Contains(XDocument.Load("old/web.config").Descendants("rule"), r => (string)r.Attribute("name") == "Other");
            // Only the existing web.config in old is expected to get exactly one web.config.*.bak
            // backup beside it.
            Assert.Single(Directory.GetFiles("old", "web.config.*.bak"));
            // A site whose physical folder is missing must be skipped, not created.
            Assert.False(Directory.Exists("gone"));
        }

        [Fact]
        public void NothingIsWrittenWhileRewriteModuleIsMissing()
        {
            string root = Server.NewWorkingFolder();
            // Only StaticFileModule is listed here, so the call must leave the site folder without
            // a web.config.
            Server.WriteAppHost("<add name=\"StaticFileModule\" />", sites: Site("New", root + "/new"));
            Directory.CreateDirectory("new");

            clsURLRewrite.addTelerikRule();

            Assert.False(File.Exists("new/web.config"));
        }
    }
}
