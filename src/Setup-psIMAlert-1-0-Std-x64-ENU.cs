/*
 * Buffers trace entries in memory while a worker thread appends them to a log file every four
 * seconds. For each flush it records the byte offsets of flagged lines and milestones and hands
 * them to CNTFSSTream.hrAppendNTFSStream. The same namespace also resolves DNS SRV records and
 * keeps a two-column lookup table. Callers queue entries through vLogMaster or vLogMilestone under
 * objLock, and vLogMasterFlushToDisk drains that shared list into one string, clears it, and
 * writes the string outside the lock. hrInit must run first: it can rotate old logs, then starts
 * the flush thread and a registry polling thread, and hrShutdown stops the flush thread after one
 * last flush. Most failures inside the logger are caught, and many are written to vLastResortLog,
 * a separate file in the machine TEMP folder.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Threading;

namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    /// <summary>
    /// One queued log record, built by vLogMaster or vLogMilestone and turned into a text line by
    /// vLogMasterFlushToDisk.
    /// </summary>
    class CLogEntry
    {
        /// <summary>
        /// Set from DateTime.Now when the entry is queued; the flush converts it with ToLocalTime
        /// and prints it as day/month/year with five fractional-second digits.
        /// </summary>
        public DateTime dt;
        /// <summary>
        /// Milestone entries are queued even while bLogging is false, and their offsets are grouped
        /// by strMilestoneName at flush time.
        /// </summary>
        public bool bMilestone;
        public String strMilestoneName;
        /// <summary>
        /// Hash code of the queuing Thread object, printed after the timestamp to tell threads
        /// apart.
        /// </summary>
        public int iThread;
        public String strModule;
        public String strFunction;
        public String strDescription;
    }

    public static class CTrace
    {
        /// <summary>
        /// Used only to build the per-user and machine registry key paths in vLoadLocalRegistry.
        /// </summary>
        public static String strApplicationName = "psIMAlert";
        //Filename to log to. Include local drive and directories.
        public static String strLogFName = @"C:\psIMAlert.log";
        //True to allow application to generate log entries. Its real value comes from a registry setting "LoggingEnabled", which
        //defaults as false. This variable will be dynamically changed based on a watch thread that monitors the registry key.

        private static readonly object objLock = new Object();
        /// <summary>
        /// Shared queue of CLogEntry objects; every read or write of it in this class happens under
        /// objLock, and each successful flush empties it after building its text.
        /// </summary>
        private static ArrayList alLogEntries = new ArrayList();
        public static bool bLogging = false;
        /// <summary>
        /// When true, vLogMaster flushes after each entry instead of waiting for the four-second
        /// loop.
        /// </summary>
        public static bool bRealTimeLogging = false;
        /// <summary>
        /// The flush worker; non-null means hrInit already started it, so later hrInit calls return
        /// 0 at once. It is a foreground thread, so it keeps the process alive until hrShutdown
        /// sets bShutDownLogging.
        /// </summary>
        private static Thread t = null;
        private static bool bShutDownLogging = false;
        /// <summary>
        /// Read only by hrInit, so it has to be set before hrInit runs for old logs to be rotated.
        /// </summary>
        public static bool bRollOverLogsOnInit = false;

        const int KEY_QUERY_VALUE = 0x0001;
        const int KEY_SET_VALUE = 0x0002;
        const int KEY_CREATE_SUB_KEY = 0x0004;
        const int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        const int KEY_NOTIFY = 0x0010;
        const int KEY_CREATE_LINK = 0x0020;

        const int KEY_WOW64_32KEY = 0x0200;
        const int KEY_WOW64_64KEY = 0x0100;
        const int KEY_WOW64_RES = 0x0300;

        private static Hashtable htModulesOfInterest = new Hashtable();
        private static Hashtable htFunctionOfInterest = new Hashtable();

        /// <summary>
        /// Rebuilt at each flush and set to null after use; only vLogMasterFlushToDisk touches it,
        /// under objLock.
        /// </summary>
        private static StringBuilder sbLog = new StringBuilder();
        /// <summary>
        /// vRegistryChange waits on this for up to 30 seconds, so a Set makes it reread the
        /// registry at once; being auto-reset, one Set releases one wait.
        /// </summary>
        public static AutoResetEvent evtRegChange = new AutoResetEvent(false);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern Int32 RegOpenKeyEx(
        IntPtr hKey,
        string subKey,
        Int32 ulOptions,
        Int32 samDesired,
        out IntPtr hkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
        IntPtr hKey,
        bool watchSubtree,
        int dwNotifyFilter,
        IntPtr hEvent,
        bool fAsynchronous);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hlocal);

        const int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int FormatMessage(
            int flags, IntPtr unused1, int error, int unused2, ref IntPtr result, int size, IntPtr unused3);

        /// <summary>
        /// Body of the background thread started by hrInit. It rereads the machine setting on each
        /// wake and loops forever, and any exception, including a value Boolean.Parse rejects, is
        /// swallowed so the loop goes on.
        /// </summary>
        private static void vRegistryChange()
        {
            while (true)
            {
                try
                {
                    CTrace.evtRegChange.WaitOne(30000);
                    // OpenSubKey asks for read access only, so a standard user can read the
                    // setting too. When the key or the value is missing, bLogging keeps its
                    // current state.
                    using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Eltera\ShadowBuddy"))
                    {
                        object o = (rk != null) ? rk.GetValue("LoggingEnabled") : null;
                        if (o != null)
                        {
                            // Boolean.Parse accepts "True" or "False" in any case, with
                            // surrounding whitespace; a DWORD such as 1 becomes "1" and throws,
                            // leaving bLogging as it was.
                            bLogging = Boolean.Parse(o.ToString());
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Turns a Win32 error code into the system's message text, or returns null when
        /// FormatMessage produces zero characters, for example for an unknown code.
        /// </summary>
        public static string GetLastErrorFriendlyName(int hr)
        {
            string strName = null;
            IntPtr hresult = IntPtr.Zero;
            // With ALLOCATE_BUFFER the system allocates the text and writes its address into
            // hresult, which is why hresult is passed by ref and the size is 0.
            if (FormatMessage(FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_IGNORE_INSERTS | FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, hr, 0, ref hresult, 0, IntPtr.Zero) > 0)
            {
                try
                {
                    strName = Marshal.PtrToStringAuto(hresult);
                }
                finally
                {
                    // Under ALLOCATE_BUFFER the buffer belongs to the caller; freeing it in
                    // finally keeps it from leaking if the string conversion throws.
                    LocalFree(hresult);
                }
            }
            return strName;
        }

        /// <summary>
        /// Renames generation iGen-1 to iGen; for example, with directory D:\logs, base "x",
        /// extension ".log" and iGen 5 it moves D:\logs\x4.log to D:\logs\x5.log. A missing source
        /// is skipped, and a failure such as an existing target is only written to the last-resort
        /// log.
        /// </summary>
        private static void vLogRoll(string strPath, string strBaseFileName, string strExt, int iGen)
        {
            string strFunctionName = "vLogRoll";
            int iDestinationGen = iGen;
            int iSourceGen = iGen - 1;
            try
            {
                string strOldFName = strPath + "\\" + strBaseFileName + iSourceGen + strExt;
                string strNewFName = strPath + "\\" + strBaseFileName + iDestinationGen + strExt;
                // Every roll step is noted in the last-resort log, whether or not the source file
                // exists.
                CTrace.vLastResortLog("Trace", strFunctionName + "() Log roll. OldFName: " + strOldFName + " New FileName: " + strNewFName);
                if (System.IO.File.Exists(strOldFName))
                {
                    System.IO.File.Move(strOldFName, strNewFName);
                }
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("Trace", strFunctionName + "() Exception. Log roll. More information: " + e.Message);
            }
        }

        /// <summary>
        /// Sets bLogging and bRealTimeLogging through four independent reads; a later successful
        /// read overrides an earlier one, and a failing read keeps the value left by the reads
        /// before it.
        /// </summary>
        public static void vLoadLocalRegistry()
        {

            try
            {
                // Throws when the per-user key is missing, as OpenSubKey then returns null, or
                // when the value is absent or not a boolean; the catch only logs.
                CTrace.bLogging = Boolean.Parse(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\AlraVex\" + CTrace.strApplicationName).GetValue("Logging").ToString());
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("vLoadLocalRegistry", "Failed to read log enable setting. Exception. More inforamtion: " + e.Message);
            }
            try
            {
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\AlraVex\" + CTrace.strApplicationName))
                {
                    if (rk != null)
                    {
                        object objResult = rk.GetValue("LoggingRealtime");
                        if (objResult != null)
                        {
                            // TryParse writes false into bRealTimeLogging when the stored text is
                            // not a boolean.
                            Boolean.TryParse(objResult.ToString(), out bRealTimeLogging);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("vLoadLocalRegistry", "Failed to read real time log  setting. Exception. More inforamtion: " + e.Message);
            }
            try
            {
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\AlraVex\" + CTrace.strApplicationName))
                {
                    if (rk != null)
                    {
                        object objResult = rk.GetValue("Logging");
                        if (objResult != null)
                        {
                            // Rereads the same per-user value as the first block; an unparsable
                            // value sets bLogging to false here, whereas the first block left it
                            // unchanged.
                            Boolean.TryParse(objResult.ToString(), out bLogging);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("vLoadLocalRegistry", "Failed to read registry. Exception. More inforamtion: " + e.Message);
            }
            try
            {
                // The machine-wide value, when present and parsable, overrides the per-user
                // real-time setting read above.
                CTrace.bRealTimeLogging = Boolean.Parse(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\AlraVex\" + CTrace.strApplicationName).GetValue("LoggingRealtime").ToString());
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("vLoadLocalRegistry", "Failed to read registry. Exception. More inforamtion: " + e.Message);
            }
        }

        /// <summary>
        /// Returns 0 on success or when already started, 500 when rotation fails and no thread is
        /// started, and 501 when a thread cannot start; the registry watcher is started only after
        /// the flush thread.
        /// </summary>
        public static Int32 hrInit()
        {
            Int32 hr = 0;
            string strFunctionName = "hrInit";
            if (t != null)
            {
                return 0;
            }
            // Rotation runs before the flush thread is started.
            if (bRollOverLogsOnInit)
            {
                try
                {
                    string strLogFileExtension = Path.GetExtension(CTrace.strLogFName);
                    string strFileDirectory = Path.GetDirectoryName(CTrace.strLogFName);
                    //Make sure directory exists
                    Directory.CreateDirectory(strFileDirectory);

                    // Highest kept generation; the file with generation 9 is deleted first so
                    // generation 8 can take its name.
                    int iMaximumRolledLogs = 9;
                    string strBaseFileName = Path.GetFileNameWithoutExtension(CTrace.strLogFName);
                    //Delete last file
                    if (System.IO.File.Exists(strFileDirectory + "\\" + strBaseFileName + iMaximumRolledLogs + strLogFileExtension))
                    {
                        System.IO.File.Delete(strFileDirectory + "\\" + strBaseFileName + iMaximumRolledLogs + strLogFileExtension);
                    }
                    // The post-decrement passes 9, 8, 7, 6, 5, 4 and 3 in turn, so the renames go
                    // 8 to 9, 7 to 8, down to 2 to 3, each freeing the name the next step needs;
                    // iMaximumRolledLogs ends at 2.
                    vLogRoll(strFileDirectory, strBaseFileName, strLogFileExtension, iMaximumRolledLogs--);
                    vLogRoll(strFileDirectory, strBaseFileName, strLogFileExtension, iMaximumRolledLogs--);
                    vLogRoll(strFileDirectory, strBaseFileName, strLogFileExtension, iMaximumRolledLogs--);
                    vLogRoll(strFileDirectory, strBaseFileName, strLogFileExtension, iMaximumRolledLogs--);
                    vLogRoll(strFileDirectory, strBaseFileName, strLogFileExtension, iMaximumRolledLogs--);
                    vLogRoll(strFileDirectory, strBaseFileName, strLogFileExtension, iMaximumRolledLogs--);
                    vLogRoll(strFileDirectory, strBaseFileName, strLogFileExtension, iMaximumRolledLogs--);

                    CTrace.vLastResortLog("Trace", strFunctionName + "() Log roll. OldFName: " + CTrace.strLogFName + " New FileName: " + strFileDirectory + "\\" + strBaseFileName + "2" + strLogFileExtension);
                    //Do Actual file roll
                    if (System.IO.File.Exists(CTrace.strLogFName))
                    {
                        // The current log becomes the base name plus 2, the name freed by the last
                        // roll step above.
                        System.IO.File.Move(CTrace.strLogFName, strFileDirectory + "\\" + strBaseFileName + "2" + strLogFileExtension);
                    }
                }
                catch (Exception e)
                {
                    // On failure no thread is started and t stays null, so a later hrInit call
                    // tries again.
                    CTrace.vLastResortLog(strFunctionName, " Failed to Roll log files over. Exception. More information: " + e.Message);
                    hr = 500;
                    return hr;
                }
            }

            try
            {
                // The flush thread loops in vLogMasterToDisk until hrShutdown sets the stop flag.
                ThreadStart ts = new ThreadStart(CTrace.vLogMasterToDisk);
                t = new Thread(ts);
                t.Start();
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("Trace", strFunctionName + "() Failed to setup for logging. Exception. More informatin: " + e.Message);
                hr = 501;
                return hr;
            }
            try
            {
                ThreadStart tsReg = new ThreadStart(CTrace.vRegistryChange);
                Thread tReg = new Thread(tsReg);
                // Background, so the endless registry loop does not keep the process alive.
                tReg.IsBackground = true;
                tReg.Start();
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("Trace", strFunctionName + "() Failed to setup for change to enable logging. Exception. More informatin: " + e.Message);
                // The flush thread is already running at this point, so queued entries still reach
                // disk even though 501 is returned.
                hr = 501;
            }
            return hr;
        }

        /// <summary>
        /// Sets the stop flag and waits for the flush thread's final flush. It always returns 0,
        /// also when hrInit never ran and Join on a null t throws into the empty catch.
        /// </summary>
        public static Int32 hrShutdown()
        {
            Int32 hr = 0;
            try
            {
                bShutDownLogging = true;
                // The worker may be in its four-second sleep, so this can block for up to about
                // four seconds plus the final flush.
                t.Join();
            }
            catch (Exception)
            {
            }
            return hr;
        }

        /// <summary>
        /// Queues a milestone entry regardless of bLogging and bRealTimeLogging; it reaches disk at
        /// the next flush, where its line offset is grouped under its milestone name.
        /// </summary>
        public static void vLogMilestone(String strModule, String strMilestoneName, String strDetails)
        {
            lock (objLock)
            {
                try
                {
                    CLogEntry le = new CLogEntry();
                    le.iThread = System.Threading.Thread.CurrentThread.GetHashCode();
                    le.dt = DateTime.Now;
                    le.bMilestone = true;
                    le.strMilestoneName = strMilestoneName;
                    le.strModule = strModule;
                    le.strDescription = strDetails;
                    alLogEntries.Add(le);
                }
                catch (Exception e)
                {
                    vLastResortLog("vLogMaster", "Exception. more information:" + e.Message);
                }
            }
        }


        /// <summary>
        /// Drops the entry when bLogging is false, checked before taking the lock; otherwise it
        /// queues the entry, and in real-time mode flushes at once on the caller's thread.
        /// </summary>
        public static void vLogMaster(String strModule, String s1)
        {
            if (bLogging == false)
            {
                return;
            }
            lock (objLock)
            {
                try
                {
                    CLogEntry le = new CLogEntry();
                    le.iThread = System.Threading.Thread.CurrentThread.GetHashCode();
                    le.dt = DateTime.Now;
                    le.strModule = strModule;
                    le.strDescription = s1;
                    alLogEntries.Add(le);
                }
                catch (Exception e)
                {
                    vLastResortLog("vLogMaster", "Exception. more information:" + e.Message);
                }
            }
            if (bRealTimeLogging)
            {
                // Called after objLock is released; the flush takes the lock again for its build
                // step.
                vLogMasterFlushToDisk();
            }
        }
        /// <summary>
        /// Appends directly to a file in the machine-level TEMP folder, with its own timestamp and
        /// thread hash, bypassing the queue; every failure is ignored so any catch block can call
        /// it.
        /// </summary>
        private static void vLastResortLog(String strFunction, String s1)
        {
            try
            {
                string strPath = System.Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) + "\\GARVIRIO_Error.log";
                StreamWriter sw = File.AppendText(strPath);
                sw.WriteLine(DateTime.Now.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + strFunction + " "
                    + System.Threading.Thread.CurrentThread.GetHashCode() + " " + s1);
                sw.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flushes, sleeps four seconds and repeats until bShutDownLogging is set; an exception
        /// from one pass is logged and the loop continues.
        /// </summary>
        public static void vLogMasterToDisk()
        {
            while (bShutDownLogging == false)
            {
                try
                {
                    vLogMasterFlushToDisk();
                    Thread.Sleep(4000);
                }
                catch (Exception e)
                {
                    vLastResortLog("vLogMasterToDisk", "Exception. More information: " + e.Message);
                }
            }
            // Entries queued during the last sleep are written before the thread ends.
            vLogMasterFlushToDisk();
        }

        // One flush at a time: the file length read below and the append that follows it are
        // never interleaved with another thread's flush, so the offsets stay right.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void vLogMasterFlushToDisk()
        {
            // Stays empty if building the text fails, so the append below writes nothing and the
            // entries left in the queue wait for the next flush.
            string strWorkString = "";
            ArrayList alStreamOffSetsFailedTo = new ArrayList();
            ArrayList alStreamOffSetsException = new ArrayList();
            Hashtable htStreamOffSetsMilestone = new Hashtable();
            // Building the text and clearing the queue happen under one lock, so an entry added
            // meanwhile is neither lost nor written twice.
            lock (objLock)
            {
                try
                {
                    String strLogDir = Path.GetDirectoryName(strLogFName);
                    if (Directory.Exists(strLogDir) == false)
                    {
                        Directory.CreateDirectory(strLogDir);
                    }
                }
                catch (Exception)
                { }
                try
                {
                    Int64 iPreviousLengthOfLog = 0;
                    if (System.IO.File.Exists(strLogFName))
                    {
                        iPreviousLengthOfLog = new FileInfo(strLogFName).Length;
                    }

                    // Each offset computed below is taken before the current entry's own line is
                    // appended, so it marks where that line will start.
                    sbLog = new StringBuilder();
                    foreach (CLogEntry le in alLogEntries)
                    {
                        // A milestone's text line holds only module and description; its name
                        // survives just as the key of the offset table.
                        if (le.bMilestone)
                        {
                            //Setup book for this event
                            if (htStreamOffSetsMilestone.ContainsKey(le.strMilestoneName))
                            {
                                ArrayList al = (ArrayList)htStreamOffSetsMilestone[le.strMilestoneName];
                                // Each offset is where this entry's line starts: the file length
                                // before this flush plus the UTF-8 bytes already built, as
                                // File.AppendText writes UTF-8. For example, with a 1000-byte
                                // file and a first line of 60 bytes, the second entry's offset
                                // is 1060.
                                al.Add(iPreviousLengthOfLog + Encoding.UTF8.GetByteCount(sbLog.ToString()));
                                htStreamOffSetsMilestone[le.strMilestoneName] = al;
                            }
                            else
                            {
                                ArrayList al = new ArrayList();
                                al.Add(iPreviousLengthOfLog + Encoding.UTF8.GetByteCount(sbLog.ToString()));
                                htStreamOffSetsMilestone.Add(le.strMilestoneName, al);
                            }
                        }
                        // Lines whose description contains "Failed to" or "Exception" (a
                        // case-sensitive match) have their offsets collected for separate labels,
                        // and one line can land in both lists.
                        if (le.strDescription.Contains("Failed to"))
                        {
                            try
                            {
                                alStreamOffSetsFailedTo.Add(iPreviousLengthOfLog + Encoding.UTF8.GetByteCount(sbLog.ToString()));
                            }
                            catch (Exception e)
                            {
                                vLastResortLog("vLogMasterFlushToDisk", le.dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + le.iThread + " " + le.strModule + " #1" + e.Message);
                            }
                        }
                        if (le.strDescription.Contains("Exception"))
                        {
                            try
                            {
                                alStreamOffSetsException.Add(iPreviousLengthOfLog + Encoding.UTF8.GetByteCount(sbLog.ToString()));
                            }
                            catch (Exception e)
                            {
                                vLastResortLog("vLogMasterFlushToDisk", le.dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + le.iThread + " " + le.strModule + " #2" + e.Message);
                            }
                        }

                        // Line format: local timestamp, thread hash, module, description, then the
                        // platform newline.
                        sbLog.Append(le.dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + le.iThread + " " + le.strModule + " " + le.strDescription + System.Environment.NewLine);
                    }
                    strWorkString = sbLog.ToString();
                    sbLog = null;
                    // Cleared only after the whole text is built, so an exception earlier in the
                    // loop leaves the queue intact.
                    alLogEntries.Clear();
                }
                catch (Exception e)
                {
                    vLastResortLog("vLogMasterFlushToDisk", "Build string. Exception. more information:" + e.Message);
                }
            }
            try
            {
                // File.AppendText creates the file if it is missing; the write runs outside
                // objLock so other threads can keep queuing.
                StreamWriter fs = File.AppendText(strLogFName);
                fs.Write(strWorkString);
                fs.Close();
            }
            catch (Exception e)
            {
                vLastResortLog("vLogMasterFlushToDisk", "Write to file. Exception. More information:" + e.Message);
            }
            try
            {
                // Each collected offset goes to CNTFSSTream.hrAppendNTFSStream with the log path
                // and a fixed label; the returned values are not checked.
                foreach(Int64 i in alStreamOffSetsFailedTo)
                {
                    CNTFSSTream.hrAppendNTFSStream(strLogFName, "FailedTo", i);
                }
                foreach(Int64 i in alStreamOffSetsException)
                {
                    CNTFSSTream.hrAppendNTFSStream(strLogFName, "Exception", i);
                }
            }
            catch(Exception e)
            {
                  vLastResortLog("vLogMasterFlushToDisk", "Write error index streams. Exception. more information:" + e.Message);
            }
            try
            {
                // One label per milestone name, "Milestone-" plus the name, receiving that name's
                // offsets in queue order.
                foreach(String s in htStreamOffSetsMilestone.Keys)
                {
                    ArrayList al = (ArrayList)htStreamOffSetsMilestone[s];
                    foreach(Int64 i in al)
                    {
                        CNTFSSTream.hrAppendNTFSStream(strLogFName,"Milestone-" + s, i);
                    }
                }
            }
            catch(Exception e)
            {
                  vLastResortLog("vLogMasterFlushToDisk", "Write milestone index streams. Exception. more information:" + e.Message);
            }
        }
    }

    /// <summary>
    /// Looks up DNS SRV records through the Windows DNS API and copies them into managed SRVRecord
    /// values.
    /// </summary>
    public class CDNSResolver
    {
        /// <summary>
        /// Managed copy of one SRV answer; Resolve fills every field except pName.
        /// </summary>
        public struct SRVRecord
        {
            public string pName;
            public int flags;
            public int dwTtl;
            public string strTargetName;
            public Int16 wPriority;
            public Int16 wWeight;
            public Int16 wPort;
        }

        /// <summary>
        /// Passed as-is to DnsQuery_W; Resolve uses DNS_QUERY_BYPASS_CACHE alone.
        /// </summary>
        private enum QueryOptions
        {
            DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 0x1,
            DNS_QUERY_BYPASS_CACHE = 0x8,
            DNS_QUERY_DONT_RESET_TTL_VALUES = 0x00100000,
            DNS_QUERY_NO_HOSTS_FILE = 0x40,
            DNS_QUERY_NO_LOCAL_NAME = 0x20,
            DNS_QUERY_NO_NETBT = 0x80,
            DNS_QUERY_NO_RECURSION = 0x4,
            DNS_QUERY_NO_WIRE_QUERY = 0x10,
            DNS_QUERY_RESERVED = unchecked((int)0xff000000),
            DNS_QUERY_RETURN_MESSAGE = 0x200,
            DNS_QUERY_STANDARD = 0x0,
            DNS_QUERY_TREAT_AS_FQDN = 0x1000,
            DNS_QUERY_USE_TCP_ONLY = 0x2,
            DNS_QUERY_WIRE_ONLY = 0x100
        }

        private enum QueryTypes
        {
            DNS_TYPE_MX = 0x000f,    //15
            DNS_TYPE_SRV = 0x0021    //33
        }

        /// <summary>
        /// VBByRefStr passes the name by reference as a wide string; the result arrives as a linked
        /// record list in ppQueryResults, which the caller must free.
        /// </summary>
        [DllImport("dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern int DnsQuery([MarshalAs(UnmanagedType.VBByRefStr)]ref string pszName, QueryTypes wType,
            QueryOptions options, int aipServers, ref IntPtr ppQueryResults, int pReserved);

        [DllImport("dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void DnsRecordListFree(IntPtr pRecordList, int FreeType);

        /// <summary>
        /// Sends messages through CTrace.vLogMaster under a fixed module label, so they are dropped
        /// while bLogging is false.
        /// </summary>
        private static void vLog(String strDescription)
        {
            try
            {
                CTrace.vLogMaster("frmIMDiag", strDescription);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Laid out like the DNS_RECORD header followed by SRV data, so PtrToStructure can read one
        /// node of the returned list, and pNext links to the next node.
        /// </summary>
        private struct winSRVRecord
        {
            public IntPtr pNext;
            public string pName;
            public short wType;
            public short wDataLength;
            public int flags;
            public int dwTtl;
            public int dwReserved;
            /// <summary>
            /// In the SRV data this is the first field, the pointer to the target host name.
            /// </summary>
            public IntPtr pNameExchange;
            public Int16 wPriority;
            public Int16 wWeight;
            public Int16 wPort;
            public Int16 Pad; // to keep boundary alignment
        }

        private struct winMXRecord
        {
            public IntPtr pNext;
            public string pName;
            public short wType;
            public short wDataLength;
            public int flags;
            public int dwTtl;
            public int dwReserved;
            public IntPtr pNameExchange;
            public short wPreference;
            public short Pad; // to keep boundary aligned
        }



        /// <summary>
        /// Returns an empty list when the query fails or throws; errors are only logged, and answer
        /// nodes of other types are skipped.
        /// </summary>
        public static System.Collections.Generic.List<SRVRecord> Resolve(String strQuery)
        {
            System.Collections.Generic.List<SRVRecord> srvRecords = new System.Collections.Generic.List<SRVRecord>();
            try
            {
                IntPtr dnsRecordListHandle = IntPtr.Zero;
                IntPtr recordPtrWalker = IntPtr.Zero;
                // The cache is bypassed, so each call asks the DNS servers again.
                int dnsStatus = DnsQuery(ref strQuery,
                                         QueryTypes.DNS_TYPE_SRV,
                                         QueryOptions.DNS_QUERY_BYPASS_CACHE,
                                         0,
                                         ref dnsRecordListHandle,
                                         0);
                if (dnsStatus != 0)
                {
                    // A nonzero status, such as for a name that does not exist, becomes a
                    // Win32Exception so the catch logs its message and the empty list is returned.
                    throw new Win32Exception(dnsStatus);
                }
                winSRVRecord rec;
                recordPtrWalker = dnsRecordListHandle;
                while (!(recordPtrWalker).Equals(IntPtr.Zero))
                {
                    // Each node is copied into a managed struct before its fields are read; pNext
                    // from that copy advances the walk until it is zero.
                    rec = (winSRVRecord)Marshal.PtrToStructure(recordPtrWalker, typeof(winSRVRecord));
                    // Other record types in the answer, such as aliases, are skipped.
                    if (rec.wType == (short)QueryTypes.DNS_TYPE_SRV)
                    {
                        String strName = Marshal.PtrToStringAuto(rec.pNameExchange);
                        SRVRecord sr = new SRVRecord();
                        sr.dwTtl = rec.dwTtl;
                        sr.flags = rec.flags;
                        sr.strTargetName = strName;
                        sr.wPort = rec.wPort;
                        sr.wPriority = rec.wPriority;
                        sr.wWeight = rec.wWeight;
                        srvRecords.Add(sr);
                    }
                    recordPtrWalker = rec.pNext; //go to next record
                }
                // Frees the whole list after the walk; the strings already copied by
                // PtrToStringAuto remain valid.
                DnsRecordListFree(dnsRecordListHandle, 0);
            }
            catch (Exception e)
            {
                vLog("Resolve () Exception: " + e);
            }
            return srvRecords;
        }
    }


    /// <summary>
    /// Stores string pairs and finds either side from the other; the names given to the constructor
    /// only pick the lookup direction.
    /// </summary>
    public class CTwoWayPairs
    {
        private System.Data.DataTable dtData = new System.Data.DataTable();
        private string _strFirstColumnName;
        private string _strSecondColumnName;
        /// <summary>
        /// The internal columns are always named One and Two; the caller's names are kept only for
        /// Get to compare against.
        /// </summary>
        public CTwoWayPairs(string strFirstColumnName, string strSecondColumnName)
        {
            dtData.Columns.Add("One");
            dtData.Columns.Add("Two");
            _strFirstColumnName = strFirstColumnName;
            _strSecondColumnName = strSecondColumnName;
        }

        /// <summary>
        /// Duplicate pairs are allowed; Get then returns the first matching row.
        /// </summary>
        public void Add(string strValue1, string strValue2)
        {
            dtData.Rows.Add(strValue1, strValue2);
        }

        /// <summary>
        /// strColumn names the side to return. With names "id" and "color" and the pair "1" and
        /// "red", Get("id", "red") searches column Two and returns "1", while Get("color", "1")
        /// searches column One and returns "red". Any strColumn other than the first name takes the
        /// second path, and no match returns null.
        /// </summary>
        public string Get(string strColumn, string strValue)
        {
            try
            {
                // Single quotes are doubled because the value sits inside a quoted DataTable
                // filter expression; a null value builds the same filter as an empty string.
                string strEscapedValue = strValue == null ? null : strValue.Replace("'", "''");
                if (_strFirstColumnName == strColumn)
                {
                    // Indexing [0] on an empty match array throws, and the catch turns that into a
                    // null result.
                    return dtData.Select("Two='" + strEscapedValue + "'")[0][0].ToString();
                }
                else
                {
                    return dtData.Select("One='" + strEscapedValue + "'")[0][1].ToString();
                }
            }
            catch (Exception)
            {
            }
            return null;
        }        
    }
}
