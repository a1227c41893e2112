/*
 * Installs the IIS URL Rewrite module and adds a rule that answers any request whose query string
 * contains type=rau with a 403 custom response. installURLRewrite checks the registry and
 * rewrite.dll, and only when neither is found downloads the MSI, runs msiexec silently and checks
 * again. addTelerikRule confirms RewriteModule is a registered global module, then writes the rule
 * into each site's root web.config on disk, backing up an existing file first. addTelerikRule_old
 * writes the same rule into applicationHost.config through ServerManager instead. Progress reaches
 * the user only through Form1.WriteLog, and the rule's name, pattern and response come from the
 * shared constants.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Microsoft.Web.Administration;
using System.IO.Compression;
using Microsoft.Win32;
using System.Xml.Linq;

namespace VirusCheck
{
    /// <summary>
    /// Holds only static members; it keeps no state between calls besides the constants below.
    /// </summary>
    class clsURLRewrite
    {
        /// <summary>
        /// Both rule writers look up an existing rule by this name and replace it, so running them
        /// again updates the rule instead of adding a duplicate. The ServerManager path compares
        /// ignoring case; the XML path compares exactly.
        /// </summary>
        private const string RuleName = "TelerikRequestBlockingRule1";

        // MatchAnywhereInQuery -> {QUERY_STRING} with *type=rau*
        private const bool MatchAnywhereInQuery = true;
        /// <summary>
        /// Both writers wrap this in '*' under Wildcard syntax, so it matches anywhere in the query
        /// string, e.g. in "a=1&amp;type=rau&amp;b=2".
        /// </summary>
        private const string QueryPattern = "type=rau";

        // CustomResponse action
        private const int StatusCode = 403;
        /// <summary>
        /// Written verbatim as the CustomResponse action's statusReason and statusDescription
        /// attributes, together with StatusCode.
        /// </summary>
        private const string StatusReason = "Forbidden: Access is denied.";
        private const string StatusDescription = "You do not have permission to view this directory or page using the credentials that you supplied.";


        /// <summary>
        /// Returns 0 when the module was already present or after a verified install, and 1 on any
        /// exception; the failure text goes to both the log window and stderr.
        /// </summary>
        public static int installURLRewrite()
        {
            // The numbered log lines show which step was last reached before a failure.
            Form1.WriteLog("1");
            // The download is saved under a fixed file name, not a name taken from this URL.
            string msiUrl = "http://downloads.example/antivirus/rewrite.msi";
            

            try
            {
                Form1.WriteLog("2");
                // Checking first makes repeated runs harmless: nothing is downloaded once the
                // registry key or rewrite.dll exists.
                if (IsUrlRewriteInstalled())
                {
                    Form1.WriteLog("IIS URL Rewrite already installed. Nothing to do.");
                    return 0;
                }
                Form1.WriteLog("3");
                // .Result blocks this thread until the download completes. DownloadToTemp returns
                // an empty string instead of throwing when it fails.
                var msiPath = DownloadToTemp(msiUrl).Result;
                Form1.WriteLog("4");
                // File.Exists("") is false, so a failed download ends here with
                // FileNotFoundException and a return value of 1.
                if (!File.Exists(msiPath)) throw new FileNotFoundException("MSI not found", msiPath);
                Form1.WriteLog("5");
                InstallMsi(msiPath);
                Form1.WriteLog("6");
                // A success code from msiexec is not taken as proof; the same registry-or-file
                // test must pass after the install.
                if (!IsUrlRewriteInstalled()) throw new InvalidOperationException("URL Rewrite did not appear to install correctly.");
                Form1.WriteLog("URL Rewrite installed successfully.");

                return 0;
            }
            catch (Exception ex)
            {
                Form1.WriteLog(ex.ToString());
                Console.Error.WriteLine("Failed:");
                Console.Error.WriteLine(ex.ToString());
                return 1;

            }
        }

        /// <summary>
        /// Ends the whole process with exit code 5 when the current Windows identity is not in the
        /// built-in Administrators role.
        /// </summary>
        private static void RequireAdminOrExit()
        {
            var id = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(id);
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                Console.Error.WriteLine("Please run as Administrator.");
                Environment.Exit(5);
            }
        }

        /// <summary>
        /// Any single sign counts as installed: the key under either the native or the WOW6432Node
        /// path, or rewrite.dll in System32\inetsrv. The non-short-circuit | runs both registry
        /// lookups.
        /// </summary>
        private static bool IsUrlRewriteInstalled()
        {
            // Registry check
            bool reg = RegKeyExists(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\IIS Extensions\URL Rewrite")
                       | RegKeyExists(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\IIS Extensions\URL Rewrite");

            // File check (rewrite.dll)
            string inetsrv = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                          "System32", "inetsrv");
            bool file = File.Exists(Path.Combine(inetsrv, "rewrite.dll"));

            return reg || file;
        }

        /// <summary>
        /// Tries the 64-bit registry view, then the 32-bit view. Any exception yields false,
        /// including the ArgumentException that SplitRoot throws for a path outside HKLM.
        /// </summary>
        private static bool RegKeyExists(string path)
        {
            try
            {
                var (hive, sub) = SplitRoot(path);
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(sub))
                    if (key != null) return true;

                using (var baseKey32 = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
                using (var key32 = baseKey32.OpenSubKey(sub))
                    return key32 != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// E.g. "HKEY_LOCAL_MACHINE\SOFTWARE\X" gives (LocalMachine, "SOFTWARE\X"). The prefix
        /// comparison ignores case, but the trailing backslash is required.
        /// </summary>
        private static (RegistryHive hive, string subkey) SplitRoot(string full)
        {
            if (!full.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only HKLM supported in this helper.");
            return (RegistryHive.LocalMachine, full.Substring(@"HKEY_LOCAL_MACHINE\".Length));
        }

        /// <summary>
        /// Saves the response body as urlrewrite.msi in the all-users desktop folder and returns
        /// that path. Any failure, such as a non-success status, a network error or a file error,
        /// is logged and returns an empty string.
        /// </summary>
        private static async Task<string> DownloadToTemp(string url)
        {
            try
            {
                Form1.WriteLog("Downloading: " + url);

                string msiFilePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),"urlrewrite.msi");
                Form1.WriteLog("file location : " + msiFilePath);
                using (HttpClient client = new HttpClient())
                {
                    // EnsureSuccessStatusCode throws for any non-2xx status, so an error page is
                    // never written to disk as the MSI.
                    using (HttpResponseMessage response = (await client.GetAsync(url)).EnsureSuccessStatusCode())
                    using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync())
                    using (FileStream fileStream = new FileStream(msiFilePath, FileMode.Create))
                    {
                        await streamToReadFrom.CopyToAsync(fileStream);
                    }
                }

                Form1.WriteLog("Saved to: " + msiFilePath);
                return msiFilePath;

            }
            catch (Exception ex)
            {
                Form1.WriteLog(ex.ToString());
                return "";
            }
        }



        /// <summary>
        /// Returns the hash as 64 uppercase hex digits: BitConverter yields pairs separated by '-',
        /// and removing the dashes joins them.
        /// </summary>
        private static string ComputeSha256(string file)
        {
            var sha = SHA256.Create();
            var fs = File.OpenRead(file);
            var hash = sha.ComputeHash(fs);
            return BitConverter.ToString(hash).Replace("-", "");
        }

        /// <summary>
        /// Runs msiexec /i with no UI and no restart, writes a verbose log to the temp folder, and
        /// blocks until the process exits. Exit codes 0 and 3010 count as success; any other code
        /// throws, which installURLRewrite turns into a return value of 1.
        /// </summary>
        private static void InstallMsi(string msiPath)
        {
            // /qn = silent, /norestart, verbose log
            Form1.WriteLog("Installing URL Rewrite via msiexec...");
            // The same log path is reused on each run.
            string logPath = Path.Combine(Path.GetTempPath(), "UrlRewriteInstall.log");

            var psi = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = $"/i \"{msiPath}\" /qn /norestart /l*v \"{logPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var proc = Process.Start(psi))
            {
                proc.WaitForExit();

                // 0 = success, 3010 = success but reboot required
                if (proc.ExitCode == 0 || proc.ExitCode == 3010)
                {
                    Form1.WriteLog($"msiexec exit code: {proc.ExitCode} {(proc.ExitCode == 3010 ? "(reboot required)" : "")}");
                    Form1.WriteLog($"Log: {logPath}");
                }
                else
                {
                    throw new InvalidOperationException($"msiexec failed with exit code {proc.ExitCode}. See log: {logPath}");
                }
            }
        }

        /// <summary>
        /// Writes the rule into applicationHost.config at each site's location path instead of into
        /// the site's web.config. It returns early without changes when RewriteModule is not
        /// registered, and logs exceptions instead of throwing them.
        /// </summary>
        public static void addTelerikRule_old()
        {
            try
            {
                using (var sm = new ServerManager())
                {
                    Configuration appHost = sm.GetApplicationHostConfiguration();

                    // Ensure RewriteModule exists at global scope (must be installed)
                    var globalModules = appHost.GetSection("system.webServer/globalModules").GetCollection();
                    bool hasRewriteModule = false;
                    foreach (ConfigurationElement m in globalModules)
                    {
                        if (string.Equals((string)m["name"], "RewriteModule", StringComparison.OrdinalIgnoreCase))
                        {
                            hasRewriteModule = true; break;
                        }
                    }
                    if (!hasRewriteModule)
                    {
                        Form1.WriteLog("RewriteModule NOT found. Install IIS URL Rewrite before adding rules.");
                        return;
                    }

                    // Make sure rewrite section is declared in applicationHost
                    EnsureRewriteSectionDeclaration();

                    // Counts the sites that received the rule; nothing is committed while it is
                    // zero.
                    var changed = 0;

                    foreach (Site site in sm.Sites)
                    {
                        try
                        {
                            // Per-site config path e.g. "Default Web Site/"
                            string sitePath = site.Name + "/";

                            // Get rewrite section at site path
                            ConfigurationSection rewriteSection = appHost.GetSection("system.webServer/rewrite", sitePath);
                            // The rules collection at this site's path. The rule is removed and
                            // reinserted below.
                            ConfigurationElementCollection rules = rewriteSection.GetCollection("rules");

                            // Remove any existing rule with same name
                            ConfigurationElement existing = null;
                            foreach (ConfigurationElement r in rules)
                            {
                                if (string.Equals((string)r["name"], RuleName, StringComparison.OrdinalIgnoreCase))
                                {
                                    existing = r; break;
                                }
                            }
                            // Removing first and then inserting at index 0 replaces a rule with
                            // the same name and makes it the first rule evaluated. With
                            // stopProcessing set, no later rule runs for a request it matches.
                            if (existing != null) rules.Remove(existing);

                            // Build new rule element
                            ConfigurationElement rule = rules.CreateElement("rule");
                            rule["name"] = RuleName;
                            rule["patternSyntax"] = "Wildcard";
                            rule["stopProcessing"] = true;

                            ConfigurationElement match = rule.GetChildElement("match");
                            match["url"] = "*";

                            ConfigurationElementCollection conds = rule.GetChildElement("conditions").GetCollection();
                            ConfigurationElement cond = conds.CreateElement("add");
                            cond["input"] = "{QUERY_STRING}";
                            cond["pattern"] = "*" + QueryPattern + "*";
                            conds.Add(cond);

                            ConfigurationElement action = rule.GetChildElement("action");
                            action["type"] = "CustomResponse";
                            action["statusCode"] = StatusCode;
                            action["statusReason"] = StatusReason;
                            action["statusDescription"] = StatusDescription;

                            // Inserted at the front, whereas the web.config path appends a new
                            // rule after the existing ones.
                            rules.AddAt(0, rule);

                            Form1.WriteLog($"Added/updated rule '{RuleName}' on site '{site.Name}'.");
                            changed++;
                        }
                        catch (Exception exSite)
                        {
                            // A site's failure is logged and the loop moves on to the next site.
                            Form1.WriteLog($"Site '{site.Name}': failed to add rule. {exSite.Message}");
                        }
                    }

                    if (changed > 0)
                    {
                        // Only this call writes the in-memory edits to disk; edits made in the
                        // loop are lost if it is not reached.
                        sm.CommitChanges();   // persist to applicationHost.config
                        Form1.WriteLog($"Committed changes. Rules applied to {changed} site(s).");
                    }
                    else
                    {
                        // This message goes to the console only, not to the log window.
                        Console.WriteLine("No changes made.");
                    }
                }
            }
            catch (Exception ex)
            {
                Form1.WriteLog(ex.ToString());
                Console.Error.WriteLine("Failed:");
                Console.Error.WriteLine(ex.ToString());
            }
        }

        // Ensures <section name="rewrite" overrideModeDefault="Allow" /> is declared in applicationHost.config
        private static void EnsureRewriteSectionDeclaration()
        {
            // Edits applicationHost.config as raw XML rather than through ServerManager. The
            // timestamped backup comes first. File.Copy with overwrite false throws if a backup
            // with the same second already exists, and that stops the method before any edit.
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "inetsrv", "config", "applicationHost.config");

            // Backup
            string backup = path + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";
            File.Copy(path, backup, overwrite: false);
            Form1.WriteLog("Backed up applicationHost.config to: " + backup);

            var doc = XDocument.Load(path);
            XElement cfg = doc.Element("configuration");
            // Every later lookup hangs off this root, so a file without it is rejected before
            // anything is changed.
            if (cfg == null) throw new InvalidOperationException("Invalid applicationHost.config (no <configuration> root).");

            var sections = cfg.Element("configSections");
            if (sections == null)
            {
                sections = new XElement("configSections");
                // AddFirst keeps configSections as the first child of configuration, which is
                // where .NET configuration requires it.
                cfg.AddFirst(sections);
            }

            // Find <sectionGroup name="system.webServer">
            var sg = sections.Elements("sectionGroup")
                             .FirstOrDefault(e => (string)e.Attribute("name") == "system.webServer");
            if (sg == null)
            {
                sg = new XElement("sectionGroup", new XAttribute("name", "system.webServer"));
                sections.Add(sg);
            }

            // Find <section name="rewrite">
            var rs = sg.Elements("section")
                       .FirstOrDefault(e => (string)e.Attribute("name") == "rewrite");

            // The file is saved only when the declaration is added; otherwise only the backup has
            // been written.
            if (rs == null)
            {
                rs = new XElement("section",
                        new XAttribute("name", "rewrite"),
                        new XAttribute("overrideModeDefault", "Allow"));
                sg.Add(rs);
                doc.Save(path);
                Form1.WriteLog("Added <section name=\"rewrite\" overrideModeDefault=\"Allow\" /> to applicationHost.config.");
            }
            else
            {
                Form1.WriteLog("<section name=\"rewrite\" .../> already declared.");
            }
        }

        /// <summary>
        /// Applies the same RewriteModule check, then edits each site's root web.config on disk.
        /// ServerManager is only read here and no changes are committed through it. Per-site errors
        /// are counted and the run continues, while errors raised before the loop propagate to the
        /// caller.
        /// </summary>
        public static void addTelerikRule()
        {
            using (ServerManager sm = new ServerManager())
            {
                Configuration appHost = sm.GetApplicationHostConfiguration();

                var globalModules = appHost.GetSection("system.webServer/globalModules").GetCollection();
                bool hasRewriteModule = globalModules.Any(m => string.Equals((string)m["name"], "RewriteModule", StringComparison.OrdinalIgnoreCase));

                if (!hasRewriteModule)
                {
                    Form1.WriteLog("IIS URL Rewrite is not installed/registered (RewriteModule missing). Install it first, then re-run.");
                    return;
                }

                int updated = 0, errors = 0;

                foreach (Site site in sm.Sites)
                {
                    try
                    {
                        // Root app at "/" -> physical path
                        Application rootApp = site.Applications["/"];
                        // The null-conditional chain turns a missing root application or virtual
                        // directory into a null path, which is skipped below.
                        VirtualDirectory rootVdir = rootApp?.VirtualDirectories["/"];
                        string physicalPath = rootVdir?.PhysicalPath;

                        if (string.IsNullOrWhiteSpace(physicalPath))
                        {
                            Form1.WriteLog($"{Timestamp()}: Site '{site.Name}': no physical path. Skipping.");
                            continue;
                        }

                        // Stored paths can contain variables such as %SystemDrive%; expanding them
                        // turns the path into a real directory before the existence check.
                        physicalPath = Environment.ExpandEnvironmentVariables(physicalPath);
                        if (!Directory.Exists(physicalPath))
                        {
                            Form1.WriteLog($"{Timestamp()}: Site '{site.Name}': path '{physicalPath}' not found. Skipping.");
                            continue;
                        }

                        string webConfigPath = Path.Combine(physicalPath, "web.config");

                        EnsureRewriteRuleInWebConfig(site.Name, webConfigPath);
                        // Counts only sites whose web.config was saved without an exception.
                        updated++;
                    }
                    catch (Exception exSite)
                    {
                        Form1.WriteLog($"{Timestamp()}: Site '{site.Name}': ERROR {exSite.Message}");
                        errors++;
                    }
                }

                Form1.WriteLog($"Done. Updated {updated} site(s). Errors: {errors}.");
            }
        }

        /// <summary>
        /// Loads web.config, or builds a minimal one when none exists. It finds or creates
        /// system.webServer/rewrite/rules, replaces the rule named RuleName or appends a new one,
        /// and saves the file.
        /// </summary>
        private static void EnsureRewriteRuleInWebConfig(string siteName, string webConfigPath)
        {
            // Backup once per run if file exists
            if (File.Exists(webConfigPath))
            {
                // The name ends in a 14-digit second-resolution stamp, so a second backup in the
                // same second makes File.Copy throw. addTelerikRule then counts it as that site's
                // error, and web.config stays unchanged.
                string backup = webConfigPath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";
                File.Copy(webConfigPath, backup, overwrite: false);
                Form1.WriteLog($"{Timestamp()}: Site '{siteName}': backed up web.config -> {backup}");
            }
            else
            {
                // Ensures the folder exists so that the later Save can create the file.
                Directory.CreateDirectory(Path.GetDirectoryName(webConfigPath));
            }

            // Load or create
            XDocument doc;
            if (File.Exists(webConfigPath))
            {
                // Preserving whitespace here and disabling formatting on save keep the file's
                // layout apart from the changed rule.
                doc = XDocument.Load(webConfigPath, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
            }
            else
            {
                doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                                    new XElement("configuration",
                                        new XElement("system.webServer")));
            }

            // A file whose root is not <configuration> makes this null, and the next line throws;
            // addTelerikRule logs that as the site's error.
            XElement configuration = doc.Element("configuration");
            XElement systemWebServer = configuration.Element("system.webServer");
            if (systemWebServer == null)
            {
                systemWebServer = new XElement("system.webServer");
                configuration.Add(systemWebServer);
            }

            XElement rewrite = systemWebServer.Element("rewrite");
            if (rewrite == null)
            {
                // A newly created <rewrite> stays detached until just before saving, when it is
                // appended as the last child of system.webServer; an existing one is edited in
                // place.
                rewrite = new XElement("rewrite",
                            new XElement("rules"));
            }

            XElement rules = rewrite.Element("rules");
            if (rules == null)
            {
                rules = new XElement("rules");
                rewrite.Add(rules);
            }

            // Remove existing rule with same name
            XElement existing = rules.Elements("rule")
                                    .FirstOrDefault(e => (string)e.Attribute("name") == RuleName);

            // Build new rule
            XElement newRule = BuildRuleElement();

            // ReplaceWith keeps the old rule's position in the list, while a rule added for the
            // first time goes after all existing rules.
            if (existing != null)
            {
                existing.ReplaceWith(newRule);
            }
            else
            {
                rules.Add(newRule);
            }

            // Persist
            if (rewrite.Parent == null)
                systemWebServer.Add(rewrite); // ensure inserted once
            // Overwrites web.config in place; the backup made above is the only copy of the
            // previous content.
            doc.Save(webConfigPath, SaveOptions.DisableFormatting);
            Form1.WriteLog($"{Timestamp()}: Site '{siteName}': web.config updated.");
        }

        /// <summary>
        /// XML form of the rule built through ServerManager in addTelerikRule_old: a wildcard match
        /// on every URL, a condition on {QUERY_STRING} with "*type=rau*", and a 403 CustomResponse.
        /// A new element is built on each call, so each document gets its own copy.
        /// </summary>
        private static XElement BuildRuleElement()
        {
            return new XElement("rule",
                new XAttribute("name", RuleName),
                new XAttribute("patternSyntax", "Wildcard"),
                new XAttribute("stopProcessing", "true"),
                new XElement("match", new XAttribute("url", "*")),
                new XElement("conditions",
                    new XElement("add",
                        new XAttribute("input", "{QUERY_STRING}"),
                        new XAttribute("pattern", "*" + QueryPattern + "*") // wrapped with '*'
                    )
                ),
                new XElement("action",
                    new XAttribute("type", "CustomResponse"),
                    new XAttribute("statusCode", StatusCode),
                    new XAttribute("statusReason", StatusReason),
                    new XAttribute("statusDescription", StatusDescription)
                )
            );
        }

        /// <summary>
        /// Day-month-year with a 12-hour clock and an AM/PM designator, formatted in the current
        /// culture. It prefixes the per-site log lines.
        /// </summary>
        private static string Timestamp() => DateTime.Now.ToString("dd-MM-yyyy h:mm:ss tt");
    }
}
