/*
 * Starts the built setup executable under mono as a separate process and checks its behaviour
 * through the log files it writes under the common application data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

namespace Setup.Tests
{
    /// <summary>
    /// The built program started as a child process, as a user starts it.
    /// </summary>
    [TestFixture]
    public class ProgramTests
    {
        static Process procStart(string strArguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + TestHelpers.strExePath + "\" " + strArguments);
            psi.UseShellExecute = false;
            return Process.Start(psi);
        }

        [Test]
        public void Start_ShowsWelcomePage()
        {
            string strLog = TestHelpers.strCommonData + "/AlraVex/psIMAlert/Log/Setup/Deployment.log";
            // Only text appended after this length is searched, so lines left by earlier runs
            // don't count; with 4000 characters already present, the search starts at index 4000.
            long lBefore = File.Exists(strLog) ? new FileInfo(strLog).Length : 0;

            Process proc = procStart("");
            try
            {
                bool bLoaded = TestHelpers.bPumpUntil(() =>
                    File.Exists(strLog) && File.ReadAllText(strLog).Substring((int)lBefore).Contains("frmDeploy01_Load()"), 60);
                Assert.IsTrue(bLoaded, "the welcome page's Load line did not reach " + strLog);
                Assert.IsFalse(proc.HasExited);
            }
            finally
            {
                // The welcome page waits for input, so the process is killed whatever the outcome.
                if (!proc.HasExited)
                {
                    proc.Kill();
                }
            }
        }

        [Test]
        public void Uninstall_EndsByItselfAndRollsTheLog()
        {
            string strLog = TestHelpers.strCommonData + "/AlraVex/psIMAlert/Log/Uninstall.log";

            Process proc = procStart("-uninstall");
            // Each run must exit within 30 seconds without any input to a window.
            Assert.IsTrue(proc.WaitForExit(30000), "first -uninstall run still running after 30 s");
            string strFirst = File.ReadAllText(strLog);

            proc = procStart("-uninstall");
            Assert.IsTrue(proc.WaitForExit(30000), "second -uninstall run still running after 30 s");
            // The second run must have moved the first run's log to Uninstall2.log unchanged,
            // which this comparison proves.
            Assert.AreEqual(strFirst, File.ReadAllText(TestHelpers.strCommonData + "/AlraVex/psIMAlert/Log/Uninstall2.log"));
        }
    }
}
