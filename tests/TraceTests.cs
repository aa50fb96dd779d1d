/*
 * Points CTrace's log at a fresh temp folder for each test, turns logging on, and checks what a
 * flush writes: the queued lines, and, in the ":FailedTo" and ":Exception" alternate streams, the
 * offset where each matching line starts. It also checks that shutdown writes lines queued late.
 * The last test reads one registry entry back through the installed-products list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using NUnit.Framework;
using Setup_psIMAlert_1_0_Std_x64_ENU;

namespace Setup.Tests
{
    [TestFixture]
    public class TraceTests
    {
        string strDir;
        string strSavedLog;

        /// <summary>Each test logs into Trace.log in a new temp folder.</summary>
        [SetUp]
        public void SetUp()
        {
            strDir = TestHelpers.strNewTempDir();
            // The log path is static, so it is saved here and put back in TearDown. Logging is
            // also turned off there so nothing writes into the deleted folder.
            strSavedLog = CTrace.strLogFName;
            CTrace.strLogFName = strDir + "/Trace.log";
        }

        [TearDown]
        public void TearDown()
        {
            CTrace.bLogging = false;
            CTrace.strLogFName = strSavedLog;
            Directory.Delete(strDir, true);
        }

        [Test]
        public void Flush_WritesQueuedLinesAndIndexesFailuresAndExceptions()
        {
            CTrace.bLogging = true;
            // A line written before the flush shows that offsets count from the start of the file.
            // Here the first queued line starts at 13, after the 13 characters of "earlier line"
            // and its newline.
            File.WriteAllText(CTrace.strLogFName, "earlier line\n");
            CTrace.vLogMaster("Test", "plain line");
            CTrace.vLogMaster("Test", "Failed to open the thing");
            CTrace.vLogMaster("Test", "Exception. More information");
            CTrace.vLogMasterFlushToDisk();

            string strText = File.ReadAllText(CTrace.strLogFName);
            // The character just after the previous newline is the line's start; with no newline
            // before it, -1 + 1 gives 0. Character positions equal byte offsets here only because
            // the text is ASCII.
            int iFailed = strText.LastIndexOf('\n', strText.IndexOf("Failed to open the thing")) + 1;
            int iException = strText.LastIndexOf('\n', strText.IndexOf("Exception. More information")) + 1;
            StringAssert.Contains(" Test plain line", strText);
            CollectionAssert.AreEqual(new[] { iFailed.ToString() }, File.ReadAllLines(CTrace.strLogFName + ":FailedTo"));
            CollectionAssert.AreEqual(new[] { iException.ToString() }, File.ReadAllLines(CTrace.strLogFName + ":Exception"));
        }

        [Test]
        public void Flush_FromSeveralThreadsIndexesEveryLineStart()
        {
            CTrace.bLogging = true;
            ThreadStart ts = delegate
            {
                // Every line is a "Failed to" line, so each line start in the file, 600 in all,
                // must appear in the stream. AreEquivalent ignores order but not duplicates.
                for (int i = 0; i < 300; i++)
                {
                    CTrace.vLogMaster("Test", "Failed to do step " + i);
                    CTrace.vLogMasterFlushToDisk();
                }
            };
            Thread t1 = new Thread(ts), t2 = new Thread(ts);
            t1.Start(); t2.Start(); t1.Join(); t2.Join();

            byte[] ab = File.ReadAllBytes(CTrace.strLogFName);
            List<string> lstStarts = new List<string>();
            for (int i = 0; i < ab.Length; i++)
            {
                if (i == 0 || ab[i - 1] == '\n') lstStarts.Add(i.ToString());
            }
            CollectionAssert.AreEquivalent(lstStarts, File.ReadAllLines(CTrace.strLogFName + ":FailedTo"));
        }

        [Test]
        public void Shutdown_WritesLinesQueuedDuringTheWritersLastSleep()
        {
            CTrace.bLogging = true;
            CTrace.hrInit();
            // The writer has flushed once and sleeps for 4 seconds.
            Thread.Sleep(500);
            // Queued about half a second into the writer's sleep, so only hrShutdown can write it
            // before the assert.
            CTrace.vLogMaster("Test", "last line");
            CTrace.hrShutdown();

            StringAssert.Contains(" Test last line", File.ReadAllText(CTrace.strLogFName));
        }

        [Test]
        public void InstalledProducts_ListsAnUninstallEntry()
        {
            string strId = "{7D3C1B0A-0000-4000-8000-00000000AB01}";
            TestHelpers.vSetKey(TestHelpers.strUninstallKey + strId, "DisplayName", "Test Product", "DisplayVersion", "2.3.4",
                "InstallDate", "20261201", "InstallLocation", @"C:\Test\");
            try
            {
                DataTable dt;
                Assert.AreEqual(0, CDiagnosticsInstalledProducts.hrGetInstalledProducts(out dt));
                DataRow[] drs = dt.Select("ProductId='" + strId + "'");
                Assert.AreEqual(1, drs.Length);
                // Mono's registry keeps key names in lower case.
                StringAssert.AreEqualIgnoringCase(strId, (string)drs[0]["ProductId"]);
                // The segment skips ProductId and compares the other five columns, with
                // DisplayName in both Caption and DisplayName.
                CollectionAssert.AreEqual(new object[] { "Test Product", "Test Product", "2.3.4", "20261201", @"C:\Test\" }, new ArraySegment<object>(drs[0].ItemArray, 1, 5));
            }
            finally
            {
                TestHelpers.vDeleteKey(TestHelpers.strUninstallKey + strId);
            }
        }
    }
}
