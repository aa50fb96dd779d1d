/*
 * Runs a 64-bit setup program: it logs the runtime environment, sets up log and data folders, then
 * shows the deployment form. Main writes machine, disk, domain, existing-version and registry
 * details through vLog, which hands each line to CTrace.vLogMaster. It then installs the
 * process-wide exception handlers, creates the log and data folders under the common application
 * data folder and grants Everyone rights on them. Next it points CTrace at a log file and either
 * logs an uninstall and returns or runs frmDeploy01. An unhandled exception is written to a
 * MasterException log, and the process exits with code 500.
 */
namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    using System;
    using System.Security.AccessControl;
    using System.Windows.Forms;
    using System.Security.Principal;
    using System.Security.Permissions;
    using System.Threading;
    using System.IO;
    using Microsoft.Win32;
    using System.Reflection;
    

    static class ProgramDeploy
    {
        /// <summary>
        /// Forms the folder and file names of every log and data path built below, for example the
        /// last-resort log name SetupLastResort-psIMAlert.log.
        /// </summary>
        public static string strApplicationName = "psIMAlert";
        public static string strProduceCode = "{CE68D362-C3A8-4BEC-BE64-F92C9E6215D9}";
        public static string strFileNameKeyAssembly = "psIMAlert.dll";

        public static int iTop2;
        public static int iLeft2;

        /// <summary>
        /// Passes one line to CTrace.vLogMaster under a fixed tag and discards any exception, so
        /// logging can never throw into its callers, including the exception handlers.
        /// </summary>
        private static void vLog(string s)
        {
            try
            {
                CTrace.vLogMaster("Setup10Stdx64Enu", s);
            }
            catch { }
        }

       /*****************************************************************
        * 
        * Master Exception Handling section
        * 
        *****************************************************************/
        public static void vMasterApplicationExceptionHandler(Object sender, UnhandledExceptionEventArgs args)
        {
            // Stays 0 unless Environment.Exit itself throws, in which case it becomes 500 for the
            // exit log line.
            int rc = 0;
            string strMethodName = "vMasterApplicationExceptionHandler";
            vLog(strMethodName + "() Entry.");

            Exception e = (Exception)args.ExceptionObject;
            // That call normally ends the process itself, so the code below runs only if it could
            // not write its log file or could not exit.
            vHandleMasterApplicationException(e);

            // The master log is flushed before exiting so that buffered trace lines are not lost.
            vLog(strMethodName + "() About to Shutdown application due to master exception.");
            try
            {
                CTrace.vLogMasterFlushToDisk();
                // Environment.Exit does not return. The catch runs only if the exit throws, and it
                // then jumps straight to the final log line.
                Environment.Exit(500);
            }
            catch (Exception ex)
            {
                vLog(strMethodName + "() Failed to Shutdown application due to master exception.. Exception. More information: " + ex.Message);
                rc = 500;
                goto CLEANUP;
            }
            vLog(strMethodName + "() Shutdown application due to master exception. - done.");

        CLEANUP:

            vLog(strMethodName + "()  Exit. Outcome: " + rc);
        }

        /// <summary>
        /// Catches exceptions on the Windows Forms UI thread that CatchException mode routes here.
        /// If vHandleMasterApplicationException fails before it exits, this returns and the message
        /// loop goes on running.
        /// </summary>
        public static void vApplicationThreadExceptionHandler(Object sender, ThreadExceptionEventArgs args)
        {
            // Only reported in the exit log line.
            const int rc = 0;
            string strMethodName = "vApplicationThreadExceptionHandler";
            vLog(strMethodName + "() Entry.");

            Exception e = args.Exception;
            vHandleMasterApplicationException(e);

            vLog(strMethodName + "() Shutdown application due to master exception. - done.");

            vLog(strMethodName + "() Exit. Outcome: " + rc);
        }

        /*****************************************************************
        * 
        * Function for writing details to a file on disk of a general user-accessible location in the event the logging code catches fire while logging without us knowing.
        * 
        *****************************************************************/
        public static void vLastResortStartupLogging(string str1)
        {
            // Does not go through CTrace, so it still works if CTrace failed. It reads TEMP from
            // the machine environment, not the user's. If that variable is unset, Path.Combine
            // throws, and the catch drops the text silently. AppendAllText creates the file on
            // first use and adds no line break.
            try
            {
                File.AppendAllText(Path.Combine(System.Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine), "SetupLastResort-" + strApplicationName + ".log"), str1);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Writes the exception, its inner exception, its source and its stack trace to a
        /// MasterException log, then flushes CTrace and exits with code 500. If the file cannot be
        /// opened or written, it logs through vLog and returns with rc 500 or 501 instead of
        /// exiting.
        /// </summary>
        public static void vHandleMasterApplicationException(Exception objEx)
        {
            int rc = 0;
            string strMethodName = "vHandleMasterApplicationException";
            vLog(strMethodName + "() Entry.");
            vLog(strMethodName + "() About to handle master application exception.");

            // Stays null if the folder or file step fails, but that path jumps to CLEANUP before
            // any write.
            StreamWriter sw = null;
            // Ensure folder exists to establish log file
            try
            {
                // This is the same Log\Setup folder that Main uses for its setup logs.
                string strPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\AlraVex\\" + strApplicationName + "\\Log\\Setup";

                if (!Directory.Exists(strPath))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(strPath);
                }

                string strFname = strPath + "\\MasterException-" + strApplicationName + ".log";
                // AppendText creates the file if it is absent and otherwise appends, so earlier
                // master exceptions stay in the file.
                sw = File.AppendText(strFname);
           }
            catch (Exception e)
            {
                vLog(strMethodName + "() Failed to establish master exception log file. Exception. More information: " + e);
                rc = 500;
                goto CLEANUP;
            }

            // Write out exception logging
            try
            {
                // Each part starts with the local time to five fractional seconds and the current
                // thread's hash code, so entries from different threads can be told apart.
                sw.Write(System.DateTime.Now.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " Exception:" + System.Threading.Thread.CurrentThread.GetHashCode() + "Exception:" + objEx);
                if (objEx.InnerException != null)
                {
                    sw.Write(System.DateTime.Now.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + System.Threading.Thread.CurrentThread.GetHashCode() + "Inner Exception. More information: " + objEx.InnerException);
                }

                if (objEx.Source != null)
                {
                    sw.Write(System.DateTime.Now.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + System.Threading.Thread.CurrentThread.GetHashCode() + "  Exception source: " + objEx.Source);
                }

                if (objEx.StackTrace != null)
                {
                    sw.Write(System.DateTime.Now.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + System.Threading.Thread.CurrentThread.GetHashCode() + " Exception StackTrace: " + objEx.StackTrace);
                }
                // Close flushes the buffered text to the file before the process exits below.
                sw.Close();
            }
            catch (Exception e)
            {
                vLog(strMethodName + "() Failed to handle master application exception. Exception. More informatin: " + e.Message);
                rc = 501;
                // The writer is closed here too, so a failed write does not keep the file open.
                try { sw.Close(); } catch (Exception) { }
                goto CLEANUP;
            }

            vLog(strMethodName + "() handle master application exception - done.");

            vLog(strMethodName + "() About to Shutdown application due to master exception..");
            // Reached only after a successful write. Environment.Exit(500) ends the process here,
            // so CLEANUP follows only if the exit throws.
            try
            {
                CTrace.vLogMasterFlushToDisk();
                Environment.Exit(500);
            }
            catch (Exception ex)
            {
                vLog(strMethodName + "() Failed to Shutdown application due to master exception.. Exception. More information: " + ex.Message);
                rc = 500;
            }

        CLEANUP:
            vLog(strMethodName + "() Exit. Outcome: " + rc);
        }

       /// <summary>
       /// Under code access security, this demands the right to control the application domain
       /// before the body runs. If the demand fails, a SecurityException reaches the caller.
       /// </summary>
       [SecurityPermission(SecurityAction.Demand,
                          Flags = SecurityPermissionFlag.ControlAppDomain)]
        public static void SetupMasterApplicationExceptionHandlers()
        {
            string strMethodName = "SetupMasterApplicationExceptionHandlers";

            try
            {
                AppDomain currentDomain = AppDomain.CurrentDomain;
                // Covers exceptions on any thread that nothing else catches.
                currentDomain.UnhandledException += new UnhandledExceptionEventHandler(vMasterApplicationExceptionHandler);
                Application.ThreadException += new ThreadExceptionEventHandler(vApplicationThreadExceptionHandler);
                // CatchException sends UI-thread exceptions to ThreadException instead of the
                // runtime's default dialog or termination.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            }
            catch (Exception e)
            {
                vLog(strMethodName + "() Failed to setup master application exception handler. Exception. More informatin: " + e.Message);
                // The failure is logged and rethrown, so Main's log-setup catch records it through
                // the last-resort file and skips the folder setup that follows.
                throw;
            }

        }
        
        
       /*****************************************************************
        * 
        * End Master Exception Handling section
        * 
        *****************************************************************/

       private static void Application_Idle(object sender, EventArgs e)
       {
           // Set the first time the message loop goes idle, and never cleared in this class.
           // Public bIdle lets other code see that the form's loop has started.
           bIdle = true;
       }

       public static bool bIdle = false;
       /// <summary>
       /// Both are filled in Main before the command-line and logging steps that build file names
       /// from them.
       /// </summary>
       private static string _strLogPath = null;
       private static string _strSetupLogPath = null;

       /// <summary>
       /// The main entry point for the application.
       /// </summary>
       [STAThread]
       static void Main()
       {
            // Both calls must come before any window is created. SetCompatibleTextRenderingDefault
            // throws after the first control exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Idle += new EventHandler(Application_Idle);


            // Turned on before the first vLog call below, so the environment lines are recorded.
            CTrace.bLogging = true;

           // Log runtime environment
           try
            {
                string strAppName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                string strAppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                vLog("Main()  " + strAppName + " Version: " + strAppVersion);
                string strImageRuntimeVersion = System.Reflection.Assembly.GetExecutingAssembly().ImageRuntimeVersion;
                vLog("Main()   .Net Runtime Version: " + strImageRuntimeVersion);

               // A pointer is 8 bytes only in a 64-bit process.
               bool bIs64bitProcess = IntPtr.Size == 8;  
               vLog("Main()       Is 64bit process: " + bIs64bitProcess); 
                


               vLog("Main()             USERDOMAIN: " + System.Environment.UserDomainName);
               vLog("Main()               USERNAME: " + System.Environment.UserName);
               vLog("Main()            LOGONSERVER: " + System.Environment.GetEnvironmentVariable("LOGONSERVER"));
               vLog("Main()            MACHINENAME: " + System.Environment.MachineName);
               vLog("Main()       OS VERSION (RAW): " + System.Environment.OSVersion);
               vLog("Main()  OS VERSION (Friendly): " + CDiagnostics.strGetOS());
               vLog("Main()          Programs Path: " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
               vLog("Main()            System Path: " + System.Environment.GetEnvironmentVariable("windir"));

               string strDiskFormat;
               CDiagnostics.hrGetDriveFormatProgramsPath(out strDiskFormat);
               vLog("Main()      Prog Path Dsk Fmt: " + strDiskFormat);

               long lProgFreeSpace;
               CDiagnostics.hrGetFreeDiskSpaceProgramsPath(out lProgFreeSpace);
               vLog("Main()   Prog Path Free Space: " + lProgFreeSpace);

               vLog("Main()  Volumes (Disk Drives)");
               foreach (string strDrive in Environment.GetLogicalDrives())
               {
                   // display the drive letter
                   vLog("Main()           Logical Disk: " + strDrive);
                   DriveInfo d = new DriveInfo(strDrive);

                   vLog("Main()              Disk Type: " + d.DriveType);

                   // Only fixed drives that are ready are asked for size, free space and label.
                   // Those properties throw on a drive that is not ready, and an exception here
                   // would skip all the logging that follows in this block.
                   if (d.DriveType == DriveType.Fixed &&
                        d.IsReady == true)
                   {
                       long lSize = d.TotalSize;
                       vLog("Main() Disk Size (bytes) . . : " + lSize);

                       long lFreeSpace = d.AvailableFreeSpace;
                       vLog("Main() Disk Freespace (bytes): " + lFreeSpace);
                       vLog("Main() Disk Label  . . . . . : " + d.VolumeLabel);
                   }
               }

               // This inner catch keeps a failing domain query from skipping the
               // installation-version and registry logging below.
               try
               {
                   string strDomainName;
                   CActiveDirectory.hrGetDomainOfComputer(out strDomainName);
                   vLog("Main()   Computer's AD Domain: " + strDomainName);

                   CActiveDirectory.hrGetRootDomain(out strDomainName);
                   vLog("Main()         AD Root Domain: " + strDomainName);

                   CActiveDirectory.hrGetRootDomain(out strDomainName);
                   vLog("Main()              AD Forest: " + strDomainName);

                   CActiveDirectory.hrGetDomains(out strDomainName);
                   vLog("Main()             AD Domains: " + strDomainName);
               }
               catch (Exception e)
               {
                   vLog("Main() Failed to log all AD details. Exception. " + e);
               }

               // Version of existing installation
                try
                {
                    string strPath = "\\AlraVex\\psIMAlerts";
                    string strFname = "PSIMAlert.dll";
                    string strFnameCompletePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + strPath + "\\" + strFname;

                    // If no earlier installation exists, nothing is logged.
                    if (System.IO.File.Exists(strFnameCompletePath))
                    {
                        System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(strFnameCompletePath);
                        vLog("Main() Existing " + strApplicationName + " Ver: " + fvi.FileVersion);
                    }
                }
                catch (Exception e)
                {
                    vLog("Main() Failed to log verion of existing installation. Exception. " + e);
                }


                // Version of Office Communications Server / Lync Server 
                string strServerRoleType = null;
                try
                {
                    // If the key is absent, OpenSubKey returns null. The first GetValue call then
                    // throws, and the catch below logs the failure.
                    using (RegistryKey regSubKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Real-Time Communications\{A593FD00-64F1-4288-A6F4-E699ED9DCA35}"))
                    {
                        // A missing value makes GetValue return null, so ToString throws and the
                        // remaining values are not logged.
                        string strRole = regSubKey.GetValue("Server").ToString();
                        vLog("Main()        RTC Server Role: " + strRole);

                        strServerRoleType = regSubKey.GetValue("Type").ToString();
                        vLog("Main()        RTC Server Type: " + strServerRoleType);
                               

                        string strVersion = regSubKey.GetValue("Version").ToString();                        
                        string strProductAsFriendlyString = "Unknown";
                        // Chooses the label by the first three characters of Version. For example,
                        // "4.0.7577.0" gives "4.0", and any prefix not listed keeps "Unknown". A
                        // Version shorter than three characters throws and is logged by the catch.
                        switch (strVersion.Substring(0, 3))
                        {
                            case "2.0": // 2005
                                strProductAsFriendlyString = "Live Communications Server 2005";
                                break;
                            case "3.0": // 2007
                                strProductAsFriendlyString = "Office Communications Server 2007";
                                break;
                            case "3.5": // 2007 R2
                                strProductAsFriendlyString = "Office Communications Server 2007 R2 ";
                                break;
                            case "4.0": // 2010
                                strProductAsFriendlyString = "Lync Server 2010";
                                break;
                        }
                        vLog("Main()     RTC Server Version: " + strVersion + " (" + strProductAsFriendlyString + ")");
                    }
                }
                catch (Exception e)
                {
                    vLog("Main() Failed to log server's RTC roles from registry. Exception. " + e);
                }
            }
            catch (Exception e)
            {
                vLog("Main() Log runtime environment exception. " + e);
            }

           // Log setup
           try
            {
                // Installed only here, after the environment logging, so exceptions thrown before
                // this point are not caught by the master handlers.
                SetupMasterApplicationExceptionHandlers();

                string strLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\AlraVex\\" + strApplicationName + "\\Log\\Setup";
                // The file name is set before the folder is known to exist, so
                // CTrace.vLoadLocalRegistry and later vLog calls already see SetupExe.log.
                CTrace.strLogFName = strLogFolder + "\\SetupExe.log";
                vLog("Main()          Log File Path: " + CTrace.strLogFName);

                CTrace.vLoadLocalRegistry();

               if (!Directory.Exists(strLogFolder))
               {
                   try
                   {
                       Directory.CreateDirectory(strLogFolder);
                   }
                   catch (Exception e)
                   {
                       // Written to the TEMP fallback as well as to vLog, because the log folder
                       // itself could not be made.
                       vLastResortStartupLogging("Main() Unable to create folder." + strLogFolder + " Exception: " + e);
                       vLog("Main() Unable to create folder." + strLogFolder + " Exception: " + e);
                   }
               }


               // Log folder permission
               try
               {
                   DirectoryInfo directoryInfo = new DirectoryInfo(strLogFolder);
                   DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
                   // Reads only explicit rules, not inherited ones, with identities as account
                   // names. If the folder could not be created, this throws into the catch below.
                   AuthorizationRuleCollection directoryACL = directorySecurity.GetAccessRules(true, false, System.Type.GetType("System.Security.Principal.NTAccount"));
                   bool bSetEveryoneFolderPermission = false;
                   foreach (FileSystemAccessRule ace in directoryACL)
                   {
                       // Translating to a SID lets the world SID match even where the Everyone
                       // account has a localized name.
                       SecurityIdentifier securityIdentfier = (SecurityIdentifier)ace.IdentityReference.Translate(typeof(SecurityIdentifier));
                       if (ace.IdentityReference.Value == "Everyone" || securityIdentfier.IsWellKnown(WellKnownSidType.WorldSid))
                       {
                           bSetEveryoneFolderPermission = true;
                           // The comparison includes Synchronize, which .NET adds to every Allow
                           // rule it builds, so a rule added by this code matches on the next run.
                           // Any other explicit Everyone entry is only warned about and left
                           // unchanged.
                           if (ace.FileSystemRights != (FileSystemRights.ReadAndExecute | FileSystemRights.Write | FileSystemRights.Synchronize) ||
                               ace.InheritanceFlags != System.Security.AccessControl.InheritanceFlags.ContainerInherit)
                           {
                               vLog("Main() Warning: EVERYONE permission is not set to READ and WRITE on the folders of the log file path.");
                           }
                       }
                   }
                   // A rule is added only when no explicit Everyone entry exists, so running setup
                   // again does not add duplicates.
                   if (!bSetEveryoneFolderPermission)
                   {
                       vLog("Main() About to set WRITE permission for EVERYONE on LogPath.");

                       // Add the FileSystemAccessRule to the security settings. Everyone may read the
                       // folders and add files and folders to them; files inherit nothing from this
                       // rule, so what others wrote cannot be changed.
                       SecurityIdentifier sidEveryone = new SecurityIdentifier(WellKnownSidType.WorldSid, null );
                       FileSystemAccessRule accessRule = new FileSystemAccessRule(sidEveryone, FileSystemRights.ReadAndExecute | FileSystemRights.Write, 
                               System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                               PropagationFlags.None, AccessControlType.Allow);
                       directorySecurity.AddAccessRule(accessRule);

                       // The change takes effect only when the updated security is written back to
                       // the folder.
                       directoryInfo.SetAccessControl(directorySecurity);
                       vLog("Main() Set WRITE permission for EVERYONE on LogPath - done.");
                   }
               }
               catch (Exception e)
               {
                   vLog("Main() Failed to set permission on log folder. Exception: " + e);
               }


           }         
            catch (Exception e)
            {
                vLastResortStartupLogging("Main() Failed to setup loging. Exception: " + e);
                vLog("Main() Failed to setup loging. Exception: " + e);
            }
           
           // Ensure ProgramData folder exists
           try
           {
               // The log folder created above already lies inside this folder, and CreateDirectory
               // makes parents, so this folder usually exists by now.
               string strDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\AlraVex\\" + strApplicationName;
               try
               {
                   if (!Directory.Exists(strDataFolder))
                   {
                       Directory.CreateDirectory(strDataFolder);
                   }
               }
               catch (Exception e)
               {
                   vLastResortStartupLogging("Main() Unable to create folder." + strDataFolder + " Exception: " + e);
                   vLog("Main() Unable to create folder." + strDataFolder + " Exception: " + e);
               }

               // ProgramData folder permission
               DirectoryInfo directoryInfo = new DirectoryInfo(strDataFolder);
               DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
               AuthorizationRuleCollection directoryACL = directorySecurity.GetAccessRules(true, false, System.Type.GetType("System.Security.Principal.NTAccount"));
               bool bSetEveryoneFolderPermission = false;
               foreach (FileSystemAccessRule ace in directoryACL)
               {
                   // Unlike the log-folder check, this one matches by account name only.
                   if (ace.IdentityReference.Value == "Everyone")
                   {
                       bSetEveryoneFolderPermission = true;
                       if (ace.FileSystemRights != (FileSystemRights.ReadAndExecute | FileSystemRights.Write | FileSystemRights.Synchronize) ||
                           ace.InheritanceFlags != System.Security.AccessControl.InheritanceFlags.ContainerInherit)
                       {
                           vLog("Main() Warning: EVERYONE permission is not set to READ and WRITE on the folders.");
                       }
                   }
               }
               if (!bSetEveryoneFolderPermission)
               {
                   vLog("Main() About to set WRITE permission for EVERYONE on ProgramData path.");

                   // Add the FileSystemAccessRule to the security settings. Everyone may read the
                   // folders and add files and folders to them; files inherit nothing from this
                   // rule, so what others wrote cannot be changed.
                   SecurityIdentifier sidEveryone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                   FileSystemAccessRule accessRule = new FileSystemAccessRule(sidEveryone, FileSystemRights.ReadAndExecute | FileSystemRights.Write,
                           System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                           PropagationFlags.None, AccessControlType.Allow);
                   directorySecurity.AddAccessRule(accessRule);
                   // Writes the added rule back to the folder, the same way as for the log folder.
                   directoryInfo.SetAccessControl(directorySecurity);
                   vLog("Main() Set WRITE permission for EVERYONE on ProgramData - done.");
               }

           }
           catch (Exception e)
           {
               vLog("MainFailed to setup ProgramData path. Exception. " + e);
           }



           // Ensure logging path existing
           try
            {
                // These paths match the folders created above. _strLogPath holds the uninstall
                // log, and _strSetupLogPath holds the deployment log.
                string strRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\AlraVex\\" + strApplicationName;
                _strLogPath = strRoot + "\\Log";

                _strSetupLogPath = _strLogPath + "\\Setup";
           }         
            catch (Exception)
            {
            }

           // Logging 
           try
           {
               // Arguments, 
               string[] args = Environment.GetCommandLineArgs();
               // GetCommandLineArgs includes the program path as its first element, so that path
               // is logged as an argument too.
               foreach(string s in args)
               {
                   vLog("Main()               Argument: " + s);
                   // Matching ignores case and surrounding spaces, so " -Uninstall" also selects
                   // this branch.
                   if (s.Trim().ToLower() == "-uninstall")
                   {
                       CTrace.bRollOverLogsOnInit = true;
                       // Uninstall logs go to the Log folder, not Log\Setup. The file name and
                       // roll-over flag must be set before hrInit.
                       CTrace.strLogFName = _strLogPath + "\\Uninstall.log";
                       CTrace.hrInit();
                       CTrace.vLogMasterFlushToDisk();
                       CTrace.hrShutdown();
                       // Returns before any form is shown and before the final flush and shutdown
                       // at the end of Main.
                       return;
                   }
               }
           }
           catch (Exception e)
           {
               vLog("Main() Failed to parse command line arguments. Exception." + e);
           }
           
           try
            {
                // The file name and roll-over flag are set before hrInit. Here the flush comes
                // before hrInit, the reverse of the uninstall branch.
                CTrace.strLogFName = _strSetupLogPath + "\\Deployment.log";
                CTrace.bRollOverLogsOnInit = false;
                CTrace.vLogMasterFlushToDisk();
                CTrace.hrInit(); 
           }         
            catch (Exception e)
            {
                // If CTrace fails to start, the error goes only to the TEMP fallback, and setup
                // continues to the form.
                vLastResortStartupLogging("Main() Failed to start logging. Exception on start. " + e);
            }

           // Run program
            try
            {
                frmDeploy01 frmInstallSvr = new frmDeploy01();
                // Application.Run blocks until the form closes. Exceptions in the form's event
                // handlers go to the ThreadException handler, so this catch sees mainly failures
                // from building the form or starting the loop.
                Application.Run(frmInstallSvr);


           }         
            catch (Exception e)
            {
                vLog("Main() Failed to run main form. Exception. " + e); 
            }

            // Runs after the form closes on the normal setup path. It does not run after an
            // uninstall return or after a master-exception exit.
            CTrace.vLogMasterFlushToDisk();
            CTrace.hrShutdown();
       }
    }
}
