/*
 * Discovers the communications-server topology for the local machine and records it for the rest
 * of the setup program. CreateInstance picks a subclass from the detected server version. Each
 * subclass's Fetch runs an external tool to export the topology as XML under the common
 * application data folder, then copies that text to a fixed Topology.xml path. Only the OCS path
 * parses the export, filling the shared static fields (default SIP domain, this machine's pool
 * FQDN and back-end database path, Standard Edition flag) and the instance's member list.
 * Exceptions inside Fetch are logged and swallowed, so on failure those fields keep their previous
 * values.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Xml;
using System.Data.Odbc;
using System.DirectoryServices;

namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    /// <summary>
    /// Abstract base that holds the topology results as static fields, so every instance and every
    /// caller sees the same values whichever subclass filled them.
    /// </summary>
    public abstract class CTopology
    {
        /// <summary>
        /// Starts false and vParse only ever ORs into it, so a pool matching this machine's FQDN
        /// sets it and later pools cannot clear it.
        /// </summary>
        public        static bool   bIsStandardEdition = false;

        /// <summary>
        /// Any exception from the trace layer is swallowed, so a logging failure never breaks
        /// topology discovery.
        /// </summary>
        private static void vLog(string s1)
        {
            try { CTrace.vLogMaster("Topology", s1); }
            catch {}
        }
        
        /// <summary>
        /// Unlike Fetch, this throws to the caller: Lync Server 2010 gives CTopologyLync, LCS gives
        /// CTopologyOcs, and any other RtcVersion value raises an exception.
        /// </summary>
        public static CTopology CreateInstance()
        {
            if (CDiagnostics.RtcVersion == CDiagnostics.RtcServerVersion.LyncServer2010) return new CTopologyLync();
            else
            if (CDiagnostics.RtcVersion == CDiagnostics.RtcServerVersion.LCS) return new CTopologyOcs();

            throw new Exception("Unsupported version");
        }
        /// <summary>
        /// Static, so these values outlive the instance that set them; vParse assigns the pool
        /// FQDN, SQL instance and default SIP domain.
        /// </summary>
        public        static  object                     objTopology             = null;
        public        static  string                     strThisPoolFqdn         = null;
        public        static  string                     strThisPoolSqlServerInstance = null;
        public        static  CTopologyLync              obTopologyLync          = null;
        public        static  CTopologyOcs               obTopologyOcs           = null;
        public        static  string                     strDefaultSipDomain     = null;
        public        static  string[]                   aServersInThisPool      = null;
                
        /// <summary>
        /// The base implementation raises and catches its own exception, so calling it only writes
        /// a log line; each subclass overrides it.
        /// </summary>
        public virtual void Fetch ()
        {
            try
            {                
                throw new Exception ("Unknown verion.");
            }
            catch (Exception exp)
            {
                vLog ("Fetch() Failed to get topology. Exception. " + exp);
            }
        }

        /// <summary>
        /// Builds the local machine's FQDN from the host name and the IP domain name, lowercased,
        /// or returns null after logging if either lookup throws.
        /// </summary>
        public static string strGetLoacalMachineFqdn()
        {
            try
            {
                // Get an object with information about this machine's IP properties
                string strDomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                // Format: machine.domain
                string strHostName = Dns.GetHostName();

                // Initialize
                string strHostFQDN = null;

                // Check we're not already an FQDN
                if (!strHostName.Contains(strDomainName))
                {
                    // Example: host "srv01" with domain "corp.example" gives "srv01.corp.example";
                    // a host name that already contains the domain text is used unchanged.
                    strHostFQDN = strHostName + "." + strDomainName;
                }
                else
                {
                    strHostFQDN = strHostName;
                }

                // Normalize
                strHostFQDN = strHostFQDN.ToLower();
                // Lowercasing here lets vParse compare it directly with lowercased pool member
                // names.
                return strHostFQDN;
            }
            catch (Exception exp)
            {
                vLog("strGetLoacalMachineFqdn() Failed to get name of local host. Exception. More information:" + exp);
            }
            // A null result makes vParse's ToLower call throw, so its outer catch logs and no pool
            // fields are set.
            return null;
        }
    }//end class

    /// <summary>
    /// OCS 2007 R2 variant: exports the configuration with LCSCMD.EXE, parses it, then stores a
    /// copy.
    /// </summary>
    public class CTopologyOcs : CTopology
    {
        private static void vLog(string s1)
        {
            try { CTrace.vLogMaster("TopologyOcs", s1); }
            catch { }
        }
        
        /// <summary>
        /// Order matters: parse needs strXml from the export, and save writes that same text.
        /// </summary>
        public override void Fetch()
        {
            // If the export fails, strXml stays null, vParse fails to load it and logs, and vSave
            // skips writing.
            vGetTopology();
            vParse();
            vSave();
        }
        /// <summary>
        /// Raw export text, the only state handed from vGetTopology to vParse and vSave.
        /// </summary>
        private        string                     strXml;
        /// <summary>
        /// Instance field, unlike the static results: pool member names in their exported casing,
        /// left null when no pool lists this machine.
        /// </summary>
        public         string[]                   aThisPoolMembers;
        /// <summary>
        /// Finds LCSCMD.EXE first under Common Program Files, then from the registry InstallDir,
        /// runs it to export the configuration, and loads the resulting file into strXml.
        /// </summary>
        private void vGetTopology()
        {
            try
            {
                string strLcsCmdDirPath = null;
                string strLcsCmdFilePath = null;

                // Try and find this via CommonProgramFiles folder
                strLcsCmdDirPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + @"\Microsoft Office Communications Server 2007 R2\";

                // Sanity check
                if (Directory.Exists(strLcsCmdDirPath) && File.Exists(strLcsCmdDirPath + "LCSCMD.EXE"))
                    strLcsCmdFilePath = strLcsCmdDirPath + "LCSCMD.EXE";
                
                // We did not find it...
                if (strLcsCmdFilePath == null)
                {
                    // Look up the install folder in the registry
                    using (Microsoft.Win32.RegistryKey oReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Real-Time Communications\{731D444F-1242-4659-B4F1-68A22D79D20E}"))
                    {
                        // The value is joined directly to "LCSCMD.EXE", so the existence check
                        // passes only if InstallDir ends with a backslash; a missing key or value
                        // throws and the outer catch logs it.
                        strLcsCmdDirPath = oReg.GetValue("InstallDir").ToString();
                        vLog("vGetToplogy() {731D444F-1242-4659-B4F1-68A22D79D20E} InstallDir: " + strLcsCmdDirPath);
                    }
                    // Sanity check
                    if (Directory.Exists(strLcsCmdDirPath) && File.Exists(strLcsCmdDirPath + "LCSCMD.EXE"))
                        strLcsCmdFilePath = strLcsCmdDirPath + "LCSCMD.EXE";
                }
                
                // Is the data ready yet?
                if (strLcsCmdFilePath != null)
                {

                    // Show versions
                    vLog("vGetToplogy() LCSCMD.EXE            Path: " + strLcsCmdFilePath);
                    // Creation time, size and version details of the tool are logged purely for
                    // diagnosing export differences between installations.
                    FileInfo oFileInfo = new FileInfo(strLcsCmdFilePath);
                    vLog("vGetToplogy() LCSCMD.EXE   Creation Time:" + oFileInfo.CreationTime);
                    vLog("vGetToplogy() LCSCMD.EXE            Size:" + oFileInfo.Length);

                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(strLcsCmdFilePath);
                    vLog("vGetToplogy() LCSCMD.EXE    File Version:" + fileVersionInfo.FileVersion);
                    vLog("vGetToplogy() LCSCMD.EXE Product Version:" + fileVersionInfo.ProductVersion);
                    vLog("vGetToplogy() LCSCMD.EXE       File Desc:" + fileVersionInfo.FileDescription);

                    try
                    {
                        // Try in the log folder
                        string strXmlPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Fabrikam Works\psIMAlert\log\Topology-Ocs-" + DateTime.Now.ToString("yyyyMMddhhmmss") + ".xml";


                        // Create String to Write to XML file
                        string strSetup = "/config /action:export /level:global,pool,machine \"/configfile:" + strXmlPath + "\" /xml:true ";

                        // Start the full process
                        ProcessStartInfo processStartInfo = new ProcessStartInfo();
                        Process          process          = new Process();

                        processStartInfo.Arguments = strSetup;
                        processStartInfo.FileName = strLcsCmdFilePath;
                        // The tool runs from its own folder as working directory.
                        processStartInfo.WorkingDirectory = Path.GetDirectoryName(strLcsCmdFilePath);

                        process.EnableRaisingEvents = true;
                        process.StartInfo = processStartInfo;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.StartInfo.UseShellExecute = false;

                        // Redirect StdOut and StdErr so they can be logged
                        process.StartInfo.RedirectStandardOutput = true;
                        // Both streams are read while the process runs, StdErr in the background,
                        // so a full pipe never blocks it; they are logged for diagnosis. The exit
                        // code is logged but never acted on.
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.UseShellExecute = false;
    
                        process.Start();
                        vLog("vGetToplogy() Process Id: " + process.Id);
                        // Started before the blocking StdOut read, so both pipes drain
                        // concurrently.
                        System.Threading.Tasks.Task<string> tStdErr = process.StandardError.ReadToEndAsync();
                        string Output = process.StandardOutput.ReadToEnd();
                        // Waiting after the reads means the exit code and output are complete
                        // before logging.
                        process.WaitForExit();

                        //Show results
                        //Log the process exit stuff..
                        vLog("vGetToplogy() LCSCMD.EXE Outcome: " + process.ExitCode);
                        vLog("vGetToplogy() LCSCMD.EXE StdOut: " + Output);
                        vLog("vGetToplogy() LCSCMD.EXE StdErr: " + tStdErr.Result);
                        process.Close();

                        // If the tool did not create the file, this throws, the inner catch logs
                        // only the message, and strXml stays null.
                        strXml = File.ReadAllText(strXmlPath);
                    }
                    catch (Exception exp)
                    {
                        vLog("vGetToplogy() Failed to laynch LCSCMD for export of topology to xml file. Exception. More information: " + exp.Message);
                    }    
                }
                else
                vLog("vGetToplogy() Failed to export topology to XML file. Path to LCSCMD.EXE not found.");
            }
            catch (Exception exp)
            {
                vLog("vGetToplogy() Failed to export topology to XML file. Master exception. More information: " + exp);
            }
        }

        /// <summary>
        /// Loads strXml, reads the global level's MSFT_SIPDomainData and MSFT_SIPPoolSetting
        /// instances, and fills the static results for the pool that lists this machine. Each
        /// instance has its own try, so one with a missing property is logged and skipped; a
        /// missing global level or class aborts the rest through the outer catch.
        /// </summary>
        private void vParse()
        {
            try
            {                
                // Fully Qualified Domain Name
                string strLoacalMachineFqdn = strGetLoacalMachineFqdn();
                // Lowercased again so member comparison is case-insensitive whatever the helper
                // returned.
                strLoacalMachineFqdn        = strLoacalMachineFqdn.ToLower();
                
                vLog ("vParse() Local Machine Fqdn:" + strLoacalMachineFqdn);

                // Open XML
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(strXml);
                // All later lookups are relative to this global level node.
                XmlNode xmlGlobal = xml.SelectSingleNode("/configData/level[@name='global']");

                XmlNode xmlMSFT_SIPDomainData = xmlGlobal.SelectSingleNode("classes/class[@name='MSFT_SIPDomainData']");
                XmlNodeList aDomains = xmlMSFT_SIPDomainData.SelectNodes("instances/instance");
                foreach (XmlElement domain in aDomains)
                {
                    try
                    {
                        string DomainInstanceID = domain.SelectSingleNode("property[@name='InstanceID']").InnerText;
                        string DomainAddress = domain.SelectSingleNode("property[@name='Address']").InnerText;
                        string Authoritative = domain.SelectSingleNode("property[@name='Authoritative']").InnerText;
                        string DefaultDomain = domain.SelectSingleNode("property[@name='DefaultDomain']").InnerText;

                        vLog("vParse() Domain InstanceID: " + DomainInstanceID);
                        vLog("vParse()    Domain Address: " + DomainAddress);
                        vLog("vParse()  Is Authoritative: " + Authoritative);
                        vLog("vParse() Is Default Domain: " + DefaultDomain);

                        // Compared case-insensitively; if several domains are marked default, the
                        // last one read wins.
                        if (DefaultDomain.ToLower() == "true")
                        {
                            strDefaultSipDomain = DomainAddress;
                        }
                    }
                    catch (Exception exp)
                    {
                        vLog("vParse() Failed to parse domain. Exception. More information: " + exp);
                    }
                }
                        
                // Each pool instance is checked against this machine; a machine listed in several
                // pools ends with the values of the last one.
                XmlNode xmlMSFT_SIPPoolSetting = xmlGlobal.SelectSingleNode("classes/class[@name='MSFT_SIPPoolSetting']");
                XmlNodeList aPoolInstances = xmlMSFT_SIPPoolSetting.SelectNodes("instances/instance");
                foreach (XmlElement poolInstance in aPoolInstances)
                {
                    try
                    {
                        string PoolInstanceID       = poolInstance.SelectSingleNode("property[@name='InstanceID']").InnerText;
                        string PoolDisplayName      = poolInstance.SelectSingleNode("property[@name='PoolDisplayName']").InnerText;
                        string PoolDN               = poolInstance.SelectSingleNode("property[@name='PoolDN']").InnerText;
                        string PoolFQDN             = poolInstance.SelectSingleNode("property[@name='PoolFQDN']").InnerText;
                        string PoolBackEndDBPath    = poolInstance.SelectSingleNode("property[@name='BackEndDBPath']").InnerText;
                        string PoolDomainFQDN       = poolInstance.SelectSingleNode("property[@name='DomainFQDN']").InnerText;
                        
                        vLog ("vParse()    PoolInstanceID: " + PoolInstanceID);
                        vLog ("vParse()   PoolDisplayName: " + PoolDisplayName);
                        vLog ("vParse()            PoolDN: " + PoolDN);
                        vLog ("vParse()          PoolFQDN: " + PoolFQDN);
                        vLog ("vParse() PoolBackEndDBPath: " + PoolBackEndDBPath);
                        vLog ("vParse()    PoolDomainFQDN: " + PoolDomainFQDN);

                        // Is this the pool for this machine?  If so, keep its members
                        XmlNodeList aMembersList = poolInstance.SelectSingleNode("property[@name='PoolMemberList']").ChildNodes;
                        bool bIsTheMachineForThisPool = false;
                        StringCollection strMembers = new StringCollection();
                        foreach (XmlElement objPoolMember in aMembersList)
                        {
                            string PoolMemberFqdn = objPoolMember.InnerText;
                            // The name is stored in its exported casing; only the copy used for
                            // comparison is lowercased.
                            strMembers.Add(PoolMemberFqdn);
                            PoolMemberFqdn = PoolMemberFqdn.ToLower();
                            // Example: member "SRV01.corp.example" lowercases to
                            // "srv01.corp.example", matches the local FQDN, and is logged with a
                            // trailing " *".
                            if (PoolMemberFqdn == strLoacalMachineFqdn)
                            {
                                bIsTheMachineForThisPool = true;
                                vLog("vParse()       Pool Member: " + PoolMemberFqdn + " *");
                            }
                            else
                            {
                                vLog("vParse()       Pool Member: " + PoolMemberFqdn);
                            }
                        }

                        if (bIsTheMachineForThisPool)
                        {
                            // Copies the collected names into an array sized to the exact member
                            // count.
                            aThisPoolMembers = new string[strMembers.Count];
                            strMembers.CopyTo(aThisPoolMembers, 0);

                            // BackEndDBPath is kept as the pool's SQL Server instance for later
                            // database work.
                            strThisPoolSqlServerInstance = PoolBackEndDBPath;
                            strThisPoolFqdn = PoolFQDN;
                        }

                        // A pool whose FQDN is this machine's own name marks a Standard Edition
                        // install. Once a pool has set it, a later pool does not clear it.
                        bIsStandardEdition |= (PoolFQDN.ToLower() == strLoacalMachineFqdn.ToLower());
                    }
                    catch (Exception exp)
                    {
                        vLog("vParse() Failed to parse pool instance. Exception. More information: " + exp);
                    }
                }
                // Not finding the machine is only logged; strThisPoolFqdn and the related fields
                // stay as they were.
                if (strThisPoolFqdn == null)
                {
                    vLog("vParse() Failed to find this machine in any pool.");
                }
            }
            catch (Exception exp)
            {
                vLog("vParse() Failed to parse. Exception. More information: " + exp);
            }
        }
        /// <summary>
        /// Writes strXml to CommonApplicationData\Fabrikam Works\&lt;application
        /// name&gt;\Topology.xml, replacing any earlier copy.
        /// </summary>
        private void vSave()
        {
            try
            {
                // Nothing is written when the export produced no text, so an older Topology.xml is
                // left in place.
                if (strXml != null && strXml.Length > 0)
                {
                    string strPath     = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)    +
                                         "\\" + "Fabrikam Works"                                                         +
                                         "\\" + ProgramDeploy.strApplicationName                                         +
                                         "\\" + "Topology.xml";

                    // WriteAllText does not create folders, so a missing application folder throws
                    // and is logged.
                    File.WriteAllText(strPath, strXml);
                }
            }
            catch (Exception exp)
            {
                vLog("vSave() Failed to save. Exception. " + exp);
            }
        }

    }//end class

    /// <summary>
    /// Lync Server 2010 variant that exports through PowerShell instead of LCSCMD.EXE.
    /// </summary>
    public class CTopologyLync : CTopology
    {
        private static void vLog(string s1)
        {
            try { CTrace.vLogMaster("TopologyLync", s1); }
            catch { }
        }

        /// <summary>
        /// Exports the topology with the Lync PowerShell module into the log folder, then saves it
        /// to the Topology.xml path CTopologyOcs writes. Nothing reads the pool fields for Lync, so
        /// nothing is parsed.
        /// </summary>
        public override void Fetch()
        {
            try
            {
                string strRunTimeVersion;
                FileVersionInfo fviPowershellExe;
                // Without PowerShell the file info is null, and the catch logs the failure.
                CDiagnostics.hrGetPowershellVersion(out strRunTimeVersion, out fviPowershellExe);
                vLog("Fetch() Powershell.exe Path: " + fviPowershellExe.FileName);

                string strXmlPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Fabrikam Works\psIMAlert\log\Topology-Lync-" + DateTime.Now.ToString("yyyyMMddhhmmss") + ".xml";
                // The export path sits in single quotes inside the double-quoted -Command text, so
                // spaces in it stay within one argument; -NoProfile and -NonInteractive keep user
                // profiles and prompts out of the run.
                string strCommand = "-NoProfile -NonInteractive -Command \"Import-Module Lync; Get-CsTopology -AsXml | Out-File '" + strXmlPath + "'\"";

                // Uses the PowerShell executable path reported by the version lookup.
                ProcessStartInfo processStartInfo = new ProcessStartInfo(fviPowershellExe.FileName, strCommand);
                processStartInfo.CreateNoWindow = true;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;

                Process process = Process.Start(processStartInfo);
                vLog("Fetch() Process Id: " + process.Id);
                // StdErr is read in the background while StdOut is read here, so a full pipe
                // never blocks the export.
                System.Threading.Tasks.Task<string> tStdErr = process.StandardError.ReadToEndAsync();
                string strOutput = process.StandardOutput.ReadToEnd();
                // Waiting after the reads means the exit code and output are complete before
                // logging.
                process.WaitForExit();
                vLog("Fetch() Powershell.exe Outcome: " + process.ExitCode);
                vLog("Fetch() Powershell.exe StdOut: " + strOutput);
                vLog("Fetch() Powershell.exe StdErr: " + tStdErr.Result);
                process.Close();

                string strPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                 "\\" + "Fabrikam Works" +
                                 "\\" + ProgramDeploy.strApplicationName +
                                 "\\" + "Topology.xml";
                // If PowerShell did not produce the export file, ReadAllText throws before
                // anything is written, so the previous Topology.xml survives.
                File.WriteAllText(strPath, File.ReadAllText(strXmlPath));
            }
            catch (Exception exp)
            {
                // Every failure in the export or copy ends here and is only logged, leaving
                // callers no signal beyond missing or stale output.
                vLog("Fetch() Failed to export topology to XML file. Exception. More information: " + exp);
            }
        }
    }//end class
}//end namespace
