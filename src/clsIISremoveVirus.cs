/*
 * Removes a fixed set of named module entries from the IIS application host configuration and then
 * repairs files on disk while the W3SVC service is stopped. The globalModules section is cleaned
 * first and the modules section second, each through its own ServerManager commit. Next, the
 * service is stopped and waited on. In each inetsrv folder, any existing iis64.dll, iis32.dll or
 * iissocks.dll is overwritten with that folder's custerr.dll. The iis64 and iis32 entries are then
 * stripped from each applicationHost.config file as raw XML, and the service is started again.
 * Progress and errors go to Form1.WriteLog.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using System.Management;
using System.Collections.Generic;
using System.ServiceProcess;


namespace VirusCheck
{
    class clsIISremoveVirus
    {
        /// <summary>
        /// Any exception outside the two service blocks ends the remaining steps and is logged in
        /// full; once the stop block has run, the start block runs all the same.
        /// </summary>
        public static void FixIisDllsVirus()
        {
            try
            {
                // Removals in the loop change only this manager's in-memory copy, and nothing
                // reaches disk until CommitChanges.
                using (ServerManager manager = new ServerManager())
                {
                    Configuration config = manager.GetApplicationHostConfiguration();
                    ConfigurationSection globalModulesSection = config.GetSection("system.webServer/globalModules");
                    var coll = globalModulesSection.GetCollection();
                    string[] namesToRemove = { "iis32", "iis64", "UriSocksModule", "HttpCgiModule", "HttpFastCgiModule" };
                    foreach (string name in namesToRemove)
                    {
                        // FirstOrDefault finds just the first entry with the name, so a second
                        // entry with the same name survives this pass.
                        ConfigurationElement element = coll.FirstOrDefault(x => (string)x["name"] == name);
                        if (element != null) coll.Remove(element);
                    }
                    manager.CommitChanges();
                }

                // A new ServerManager is created so this pass loads the configuration as it stands
                // after the first commit.
                using (ServerManager manager = new ServerManager())
                {
                    Configuration config = manager.GetApplicationHostConfiguration();
                    ConfigurationSection modulesSection = config.GetSection("system.webServer/modules");
                    var coll = modulesSection.GetCollection();
                    string[] namesToRemove = { "iis32", "iis64", "UriSocksModule", "HttpCgiModule", "HttpFastCgiModule" };
                    foreach (string name in namesToRemove)
                    {
                        ConfigurationElement element = coll.FirstOrDefault(x => (string)x["name"] == name);
                        if (element != null) coll.Remove(element);
                    }
                    manager.CommitChanges();
                }

                string serviceName = "W3SVC";
                // This inner try keeps a failed stop from aborting the run: only the message is
                // logged, and the file steps below still run.
                try
                {
                    using (ServiceController service = new ServiceController(serviceName))
                    {
                        if (service.Status != ServiceControllerStatus.Stopped)
                        {
                            Form1.WriteLog("Stopping service...");
                            service.Stop();
                            // WaitForStatus has no timeout, so this call blocks until the service
                            // reports Stopped before any file is touched.
                            service.WaitForStatus(ServiceControllerStatus.Stopped);
                            Form1.WriteLog("Service stopped successfully.");
                        }
                        else
                        {
                            Form1.WriteLog("Service is already stopped.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Form1.WriteLog("Error: " + ex.Message);
                }

                try
                {
                    string[] inetsrvPaths = { @"C:\Windows\System32\inetsrv", @"C:\Windows\SysWOW64\inetsrv" };
                    foreach (string inetsrvPath in inetsrvPaths)
                    {
                        string custerr = Path.Combine(inetsrvPath, "custerr.dll");
                        // A folder without custerr.dll is skipped as a whole, leaving all three
                        // target files in it unchanged.
                        if (!File.Exists(custerr)) continue;
                        string[] names = { "iis64.dll", "iis32.dll", "iissocks.dll" };
                        foreach (string name in names)
                        {
                            string target = Path.Combine(inetsrvPath, name);
                            // Files are only replaced, never created: a name absent from the
                            // folder is passed over.
                            if (File.Exists(target)) File.Copy(custerr, target, true);
                        }
                    }
                    string[] configPaths = {
        @"C:\Windows\System32\inetsrv\Config\applicationHost.config",
        @"C:\Windows\SysWOW64\inetsrv\Config\applicationHost.config"
    };

                    foreach (string configPath in configPaths)
                    {
                        // Editing the file as XML reaches both the System32 and SysWOW64 copies,
                        // not only the one that ServerManager opened.
                        if (!File.Exists(configPath)) continue;
                        XDocument xml = XDocument.Load(configPath);
                        XElement globalModules = xml.Descendants("system.webServer")
                                                    .Elements("globalModules")
                                                    .FirstOrDefault();
                        // Only the first globalModules found under a system.webServer element is
                        // edited, and a file without one is not saved.
                        if (globalModules == null) continue;
                        // Remove on the query deletes every matching add element, duplicates
                        // included, unlike the single-match removal in the ServerManager passes.
                        globalModules.Elements("add")
                                     .Where(x => (string)x.Attribute("name") == "iis64" || (string)x.Attribute("name") == "iis32")
                                     .Remove();
                        xml.Save(configPath);
                    }
                }
                finally
                {
                    try
                    {
                        // Start is called without checking the current status or waiting, so an
                        // already running service raises an exception, which is logged by message
                        // only.
                        using (ServiceController service = new ServiceController(serviceName))
                        {
                            Form1.WriteLog("Starting service...");
                            service.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        Form1.WriteLog("Error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the inner handlers, this logs the full exception text, including the
                // stack trace.
                Form1.WriteLog(ex.ToString());

            }
        }
    }
}
