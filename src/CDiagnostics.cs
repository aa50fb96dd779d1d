/*
 * Gathers diagnostics about the local machine for setup: which real-time communications server is
 * installed, the PowerShell version, the current user's rights, DNS SRV targets, the service
 * account, the disk and operating system under Program Files, and an IP address. Most checks read
 * a key under HKEY_LOCAL_MACHINE, close it, and return an int status: 0 for success, 501 when the
 * key cannot be opened, 502 when a value is missing, 503 when the referenced file is absent, and
 * 500 for a caught exception in the server lookup. Results go back through out parameters and
 * every step is logged through vLog. RtcVersion and GetMicrosoftOcsVersion share the cached server
 * executable version info held in a static field.
 */
namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using System.Net.NetworkInformation;
    using System.Security.Principal;

    public static class CDiagnostics
    {
        // static variables
        static string strDefaultSIPDomain = null;
        /// <summary>
        /// Cached version info of the server service executable, filled by hrGetMicrosoftOcsVersion
        /// when RtcVersion or GetMicrosoftOcsVersion runs; once set, GetMicrosoftOcsVersion reuses
        /// it and never reads it again.
        /// </summary>
        static System.Diagnostics.FileVersionInfo fviRtcSvcExe = null;

        /// <summary>
        /// Writes a line under the "Diagnostics" category and discards any exception from tracing,
        /// so logging can never break a diagnostic check.
        /// </summary>
        private static void vLog(string s1)
        {
            try
            {
                CTrace.vLogMaster("Diagnostics", s1);
            }
            catch
            {
            }

        } // vLog()
        
        /// <summary>
        /// The numbers are explicit; None is returned by GetMicrosoftOcsVersion when the executable
        /// lookup fails, and Unknown is the starting value when the registry version prefix matches
        /// no known case.
        /// </summary>
        public enum RtcServerVersion
        {
            OCS2007R2 = 0,
            LyncServer2010 = 1,
            OCS2007 = 2,
            LCS = 3,
            None = 4,
            Unknown =5
        }

        // Answer from the Microsoft RTC Server registry key and, if not present, from the product name of the RtcSrv.exe file.
        public static RtcServerVersion RtcVersion
        {
            // The registry answer wins whenever the key and its three values can be read, even if
            // the version maps to Unknown; the file-based check runs only after an exception, for
            // example a missing key giving a null sk1 or a missing value giving null before
            // ToString.
            get
            {
                string strServerType = null;

                // get values from registry
                try
                {
                    CDiagnostics.RtcServerVersion rsvVersion = CDiagnostics.RtcServerVersion.Unknown;
                    using (RegistryKey sk1 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Real-Time Communications\\{A593FD00-64F1-4288-A6F4-E699ED9DCA35}"))
                    {
                        string strServerRole = sk1.GetValue("Server").ToString();
                        vLog("GetRtcVersion()        RTC Server Role: " + strServerRole);

                        strServerType = sk1.GetValue("Type").ToString();
                        vLog("GetRtcVersion()        RTC Server Type: " + strServerType);

                        string strServerVersion = sk1.GetValue("Version").ToString();
                        string strFriendlyVersion = "Unknown";
                        // Only the first three characters decide the case, e.g. a Version of
                        // "3.5.6907.0" gives "3.5" and OCS2007R2; a value shorter than three
                        // characters throws and drops to the file-based fallback.
                        switch (strServerVersion.Substring(0, 3))
                        {
                            case "2.0":
                                strFriendlyVersion = "Live Communications Server 2005";
                                rsvVersion = CDiagnostics.RtcServerVersion.LCS;
                                break;
                            case "3.0":
                                strFriendlyVersion = "Office Communications Server 2007";
                                rsvVersion = CDiagnostics.RtcServerVersion.OCS2007;
                                break;
                            case "3.5":
                                strFriendlyVersion = "Office Communications Server 2007 R2 ";
                                rsvVersion = CDiagnostics.RtcServerVersion.OCS2007R2;
                                break;
                            case "4.0":
                                strFriendlyVersion = "Lync Server 2010";
                                rsvVersion = CDiagnostics.RtcServerVersion.LyncServer2010;
                                break;
                            default:
                                break;
                        }
                        vLog("GetRtcVersion()     RTC Server Version: " + strServerVersion + " (" + strFriendlyVersion + ")");
                        return rsvVersion;
                    } // using
                }
                catch (Exception exception)
                {
                    vLog("GetRtcVersion() Failed to get RTC version from registry. Exception. " + exception);
                }

                // The precedence of the server target is
                // 1. Lync Server 2010, and 
                // 2. OCS 2007 R2 in place of OCS 2007.
                hrGetMicrosoftOcsVersion(out fviRtcSvcExe);
                // A product name containing "Lync" selects LyncServer2010; anything else,
                // including a failed lookup that left the field null, falls through to OCS2007R2.
                if (fviRtcSvcExe != null && fviRtcSvcExe.ProductName.Contains("Lync"))
                {
                    return CDiagnostics.RtcServerVersion.LyncServer2010;
                }

                // OCS 2007 R2 is the lowest version to support
                return CDiagnostics.RtcServerVersion.OCS2007R2;
            }
        }
        
        /// <summary>
        /// Unlike RtcVersion, this skips the role registry key and uses only the executable's
        /// product name, loading it once and reusing the cached value afterwards.
        /// </summary>
        public static CDiagnostics.RtcServerVersion GetMicrosoftOcsVersion()
        {
            if (fviRtcSvcExe == null)
            {
                int ret = hrGetMicrosoftOcsVersion(out fviRtcSvcExe);
                // Any non-zero status (500 to 503) means no version info could be read, reported
                // as None rather than a default server version.
                if (ret != 0)
                {
                    return CDiagnostics.RtcServerVersion.None;
                }
            }

            if (fviRtcSvcExe.ProductName.Contains("Lync"))
            {
                        return CDiagnostics.RtcServerVersion.LyncServer2010;
            }
            
            return CDiagnostics.RtcServerVersion.OCS2007R2;
        }

        // Get Microsoft Ocs Version from the RTCSRV.EXE file information
        public static int hrGetMicrosoftOcsVersion(out System.Diagnostics.FileVersionInfo fviRtcSvcExe)
        {
            int hr = 0;
            RegistryKey sk1 = null;
            // Cleared first so every early return and the exception path leave the caller with
            // null rather than a stale value.
            fviRtcSvcExe = null;

            try
            {
                // get values from registry
                vLog("hrGetMicrosoftOcsVersion() About to get path to RtcSrv.exe from registry");
                sk1 = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\RtcSrv");

                if (sk1 == null)
                {
                    // Returning here skips the close block below, which is harmless because sk1 is
                    // null.
                    return 501; // Access failure
                }

                // The service's ImagePath value is taken as the full path of the executable; only
                // quotes are stripped, so any arguments after the path would make the File.Exists
                // check fail with 503.
                string strRtcSrvExe = (string)sk1.GetValue("ImagePath");
                if (strRtcSrvExe == null)
                {
                    // The early returns close the key themselves because they leave before the
                    // shared close block at the end.
                    sk1.Close();
                    return 502; // return Not Found
                }

                // Newer OS register the path with double quotes.
                strRtcSrvExe = strRtcSrvExe.Replace("\"", "");

                if (File.Exists(strRtcSrvExe) == false)
                {
                    vLog("hrGetMicrosoftOcsVersion() Failed to find file at the file path from the registy.");
                    sk1.Close();
                    return 503; // file not found
                }

                fviRtcSvcExe = System.Diagnostics.FileVersionInfo.GetVersionInfo(strRtcSrvExe);

                vLog("hrGetMicrosoftOcsVersion() Version: " + fviRtcSvcExe);
            }
            catch (Exception e)
            {
                vLog("hrGetMicrosoftOcsVersion() Exception. More information: " + e);
                // Status 500 marks any exception thrown while reading the key or the file version;
                // the out value may already be null or set depending on where it failed.
                hr = 500;
            }

            try
            {
                // Shared cleanup for the normal and exception paths; a failure while closing is
                // only logged and does not change hr.
                if (sk1 != null)
                {
                    sk1.Close();
                }
            }
            catch (Exception e)
            {
                vLog("hrGetMicrosoftOcsVersion() Exception. More information: " + e.Message);
            }

            return hr;
        } // hrGetMicrosoftOcsVersion()

        /// <summary>
        /// Reads the PowerShell engine key for the runtime version string, then locates
        /// Powershell.exe under the ApplicationBase folder to read its file version; both out
        /// values are null on every early return.
        /// </summary>
        public static int hrGetPowershellVersion(out string strRunTimeVersion, out System.Diagnostics.FileVersionInfo fviPowershellExe)
        {
            int hr = 0;
            RegistryKey sk1 = null;
            fviPowershellExe = null;
            strRunTimeVersion = null;

            try
            {
                // get values from registry
                vLog("hrGetPowershellVersion() About to get path to Powershell path from registry");
                sk1 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine");

                if (sk1 == null)
                {
                    vLog("hrGetPowershellVersion() Fail to open HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine.");
                    return 501; // Access failure
                }

                strRunTimeVersion = (string)sk1.GetValue("RuntimeVersion");
                if (strRunTimeVersion == null)
                {
                    vLog("hrGetPowershellVersion() Fail to get registry value 'RuntimeVersion' from HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine.");
                    sk1.Close();
                    return 502; // return Not Found
                }

                string strPowershellExe = (string)sk1.GetValue("ApplicationBase");
                if (strPowershellExe == null)
                {
                    vLog("hrGetPowershellVersion() Fail to get registry value 'ApplicationBase' from HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine.");
                    sk1.Close();
                    return 502; // return Not Found
                }
                // ApplicationBase is taken as a folder without a trailing separator, e.g.
                // "C:\Windows\System32\WindowsPowerShell\v1.0" becomes "...\v1.0\Powershell.exe".
                strPowershellExe = strPowershellExe + @"\Powershell.exe";

                if (File.Exists(strPowershellExe) == false)
                {
                    vLog("hrGetPowershellVersion() Fail to find file at the file path from the registy.");
                    sk1.Close();
                    return 503; // file not found
                }

                fviPowershellExe = System.Diagnostics.FileVersionInfo.GetVersionInfo(strPowershellExe);

                vLog("hrGetPowershellVersion() Version: " + fviPowershellExe);
            }
            catch (Exception e)
            {
                vLog("hrGetPowershellVersion() Exception. More information: " + e);
            }

            try
            {
                if (sk1 != null)
                {
                    sk1.Close();
                }
            }
            catch (Exception e)
            {
                vLog("hrGetPowershellVersion() Exception. More information: " + e.Message);
            }

            return hr;
        } // hrGetPowershellVersion()

        /// <summary>
        /// Reports whether the current Windows user is in the built-in Administrators group and in
        /// the RTCUniversalGlobalWriteGroup of either the computer's domain or the forest root
        /// domain; the returned hr is the status of the last CActiveDirectory call made.
        /// </summary>
        public static int hrGetPriveleges(out bool bLocalAdmin, out bool bOcsWriteAdmin)
        {
            int hr = 0;

            bLocalAdmin = false;
            bOcsWriteAdmin = false;

            try
            {
                vLog("hrGetPriveleges() About to get Priveleges");

                WindowsIdentity MyIdentity = WindowsIdentity.GetCurrent();
                WindowsPrincipal MyPrincipal = new WindowsPrincipal(MyIdentity);

                // Checking the well-known SID rather than a group name keeps the administrator
                // test independent of the display language of the group name.
                SecurityIdentifier adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                bLocalAdmin = MyPrincipal.IsInRole(adminSid);
                vLog("hrGetPriveleges() Is local administrator: " + bLocalAdmin);

                // AD DNS Domain Membership 
                string strAdDnsDomain = null;
                hr = CActiveDirectory.hrGetDomainOfComputer(out strAdDnsDomain);            

                vLog("hrGetPriveleges() Computer's Active Directory     DNS Domain Name: " + strAdDnsDomain);

                // The role is tested as DOMAIN\group, e.g.
                // "example.com\RTCUniversalGlobalWriteGroup" when the computer's domain is
                // example.com.
                string strAdRole_RTCUniversalGlobalWriteGroup = strAdDnsDomain + @"\RTCUniversalGlobalWriteGroup";
                bOcsWriteAdmin = MyPrincipal.IsInRole(strAdRole_RTCUniversalGlobalWriteGroup);
                vLog("hrGetPriveleges() Is a member of " + strAdRole_RTCUniversalGlobalWriteGroup + ": " + bOcsWriteAdmin);
                // The root domain is tried only when the computer's own domain gave no membership,
                // so a user in the child domain's group never triggers the second lookup.
                if (bOcsWriteAdmin == false)
                {
                    // Check for Root Doamain membership 
                    hr = CActiveDirectory.hrGetRootDomain(out strAdDnsDomain);
                    vLog("hrGetPriveleges() Root Acitve Directory Domain Name: " + strAdDnsDomain);
                    strAdRole_RTCUniversalGlobalWriteGroup = strAdDnsDomain + @"\RTCUniversalGlobalWriteGroup";
                    bOcsWriteAdmin = MyPrincipal.IsInRole(strAdRole_RTCUniversalGlobalWriteGroup);
                    vLog("hrGetPriveleges() Is a member of " + strAdRole_RTCUniversalGlobalWriteGroup + ": " + bOcsWriteAdmin);
                }

                // Print out the AD NET BIOS prefix for user feedback
                string strAdNetbiosDomain = null;
                // After a failed first check strAdDnsDomain holds the root domain, so the NetBIOS
                // name logged is of whichever domain was tested last.
                strAdNetbiosDomain = CActiveDirectory.GetNetbiosDomainName(strAdDnsDomain);
                if (strAdNetbiosDomain != null)
                {
                    // strAdNetbiosDomain can be null when caller is running as local admin rather than a domain member.
                    vLog("hrGetPriveleges() Computer's Active Directory NETBIOS Domain Name: " + strAdNetbiosDomain);
                }
            }
            catch (Exception e)
            {
                vLog("hrGetPriveleges() Exception. More information: " + e);
            }

            vLog("hrGetPriveleges() Get Priveleges - done.");
            return hr;
        } // hrGetPriveleges()

        #region SRV RECORD QUERIES

        /// <summary>
        /// Resolves and logs every SRV record for the service label prepended to the SIP domain; it
        /// returns nothing, and a resolution failure is only logged.
        /// </summary>
        public static void vDnsSrvRecords(string strSuffix, string strDefaultSipDomain)
        {
            try
            {
                // For example a suffix of "_sipinternaltls._tcp" and a domain of "example.com"
                // give the query name "_sipinternaltls._tcp.example.com".
                string strSipDomain = string.Format("{0}.{1}", strSuffix, strDefaultSipDomain);

                vLog("vDnsSrvRecords() DNS SRV Targets for " + strSipDomain);
                List<CDNSResolver.SRVRecord> lSRVRecords = CDNSResolver.Resolve(strSipDomain);
                foreach (CDNSResolver.SRVRecord sSrvRecord in lSRVRecords)
                {
                    vLog("vDnsSrvRecords() TargetName: " + sSrvRecord.strTargetName);
                    vLog("vDnsSrvRecords()       Port: " + sSrvRecord.wPort);
                    vLog("vDnsSrvRecords()   Priority: " + sSrvRecord.wPriority);
                    vLog("vDnsSrvRecords()     Weight: " + sSrvRecord.wWeight);
                
                } // foreach 
            }
            catch (Exception e)
            {
                vLog("vDnsSrvRecords() Failed to log DNS records. Exception. More information: " + e.Message);
            }
        } // vDnsSrvRecords()
        #endregion SRV RECORD QUERIES

        /// <summary>
        /// Reads the ObjectName value of the server service key, which holds the account the
        /// service runs as; status codes follow the same 501 and 502 scheme as the executable
        /// lookup.
        /// </summary>
        public static int hrGetMicrosoftOcsServiceAccount(out string strServiceAccount)
        {
            int hr = 0;
            RegistryKey sk1 = null;
            strServiceAccount = null;

            try
            {
                vLog("hrGetMicrosoftOcsServiceAccount() About to get path to RtcSrv.exe from registry");
                sk1 = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\RtcSrv");

                if (sk1 == null)
                {
                    return 501; // Access failure
                }

                strServiceAccount = (string)sk1.GetValue("ObjectName");
                if (strServiceAccount == null)
                {
                    sk1.Close();
                    return 502; // return Not Found
                }

                vLog("hrGetMicrosoftOcsServiceAccount() MicrosoftOcsServiceAccount: " + strServiceAccount);
            }
            catch (Exception e)
            {
                vLog("hrGetMicrosoftOcsServiceAccount() Exception. More information: " + e);
            }

            try
            {
                if (sk1 != null)
                {
                    sk1.Close();
                }
            }
            catch (Exception e)
            {
                vLog("hrGetMicrosoftOcsServiceAccount() Exception. More information: " + e.Message);
            }

            return hr;
        } // hrGetMicrosoftOcsServiceAccount()

        /// <summary>
        /// Free space is measured on the drive that holds the Program Files folder, because
        /// DriveInfo is built from that folder's path and resolves its root; lFreeSpace stays 0 if
        /// that fails.
        /// </summary>
        public static int hrGetFreeDiskSpaceProgramsPath(out long lFreeSpace)
        {
            int hr = 0;
            lFreeSpace = 0;

            try
            {
                string strPathProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                DriveInfo driveInfo = new DriveInfo(strPathProgramFiles);
                // AvailableFreeSpace counts the bytes open to the current user, which can be less
                // than the drive's total free space when quotas apply.
                lFreeSpace = driveInfo.AvailableFreeSpace;
            }
            catch (Exception e)
            {
                vLog("hrGetFreeDiskSpaceProgramsPath() Exception. More information: " + e);
            }

            return hr;
        } // hrGetFreeDiskSpaceProgramsPath()

        /// <summary>
        /// Uses the same Program Files drive as the free space check and returns its file system
        /// name; strDriveFormat stays null on failure.
        /// </summary>
        public static int hrGetDriveFormatProgramsPath(out string strDriveFormat)
        {
            int hr = 0;
            strDriveFormat = null;

            try
            {
                string strPathProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                DriveInfo driveInfo = new DriveInfo(strPathProgramFiles);
                strDriveFormat = driveInfo.DriveFormat;
            }
            catch (Exception e)
            {
                vLog("hrGetDriveFormatProgramsPath() Exception. More information: " + e);
            }

            return hr;
        } // hrGetDriveFormatProgramsPath()

        /// <summary>
        /// Asks WMI on the local machine for the operating system caption and returns the first
        /// row; null means the query threw or returned no rows.
        /// </summary>
        public static string strGetOS()
        {
            string strThisFunction = "strGetOS";

            try
            {
                // A scope built with no arguments targets the default namespace on the local
                // computer, which holds Win32_OperatingSystem.
                ManagementScope oMs = new ManagementScope();
                oMs.Connect();

                //Get operating system information
                if (oMs != null)
                {
                    ObjectQuery oQuery = new ObjectQuery("select Caption from Win32_OperatingSystem");
                    using (var searcher = new ManagementObjectSearcher(oMs, oQuery))
                    using (ManagementObjectCollection oReturnCollection = searcher.Get())
                    {
                        foreach (ManagementObject oReturn in oReturnCollection)
                        {
                            string strOperatingSystem = (string)oReturn["Caption"]; //example "Microsoft(R) Windows(R) Server 2003, Standard Edition"
                            return strOperatingSystem;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                vLog(strThisFunction + "() Exception " + ex);
            }

            return null;
        } // strGetOS()

        /// <summary>
        /// Returns the first address found, in adapter enumeration order with no filter on type or
        /// address family, so a loopback or IPv6 address can be chosen; an empty string means none
        /// was found.
        /// </summary>
        private static string GetMyIPAddress()
        {
            try
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface adapter in adapters)
                {
                    // The try is per adapter so one adapter that fails to report its properties is
                    // logged and the loop moves on to the next.
                    try
                    {
                        // avoids exceptions on non configured network devices
                        foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                        {
                            string tmpIPAddress = ip.Address.ToString();

                            if (tmpIPAddress.Length > 0)
                            {
                                return tmpIPAddress;
                            }
                        }
                    }
                    catch (Exception e)
                    { 
                        vLog("GetMyIPAddress() Exception.More information: " + e.Message);
                    }
                }

                // The WMI query is reached only when no network interface yielded an address, and
                // it limits itself to adapters with IP enabled.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
                ManagementObjectCollection adapterCollection = searcher.Get();
                foreach(ManagementObject adapter in adapterCollection)
                {
                    String[] ips = (String[])(adapter["IPAddress"]);
                    // The first element of the first adapter's IPAddress array is returned at
                    // once; later adapters are not read.
                    foreach (String ip in ips)
                    {
                        return ip;
                    }
                }

            }
            catch (Exception e)
            {
                vLog("GetMyIPAddress() Exception. More information: " + e.Message);
            }
            return "";
        } // GetMyIPAddress()
    } // CDiagnostics class
}
