using System;
using System.Data;
using System.IO;
using NUnit.Framework;
using Setup_psIMAlert_1_0_Std_x64_ENU;

namespace Setup.Tests
{
    [TestFixture]
    public class TraceTests
    {
        [Test]
        public void Flush_WritesQueuedLinesAndIndexesFailuresAndExceptions()
        {
            string strDir = TestHelpers.strNewTempDir();
            string strSavedLog = CTrace.strLogFName;
            try
            {
                CTrace.strLogFName = strDir + "/Trace.log";
                File.WriteAllText(CTrace.strLogFName, "earlier line\n");
                CTrace.bLogging = true;
                CTrace.vLogMaster("Test", "plain line");
                CTrace.vLogMaster("Test", "Failed to open the thing");
                CTrace.vLogMaster("Test", "Exception. More information");
                CTrace.vLogMasterFlushToDisk();

                string strText = File.ReadAllText(CTrace.strLogFName);
                int iFailed = strText.LastIndexOf('\n', strText.IndexOf("Failed to open the thing")) + 1;
                int iException = strText.LastIndexOf('\n', strText.IndexOf("Exception. More information")) + 1;
                StringAssert.Contains(" Test plain line", strText);
                CollectionAssert.AreEqual(new[] { iFailed.ToString() }, File.ReadAllLines(CTrace.strLogFName + ":FailedTo"));
                CollectionAssert.AreEqual(new[] { iException.ToString() }, File.ReadAllLines(CTrace.strLogFName + ":Exception"));
            }
            finally
            {
                CTrace.bLogging = false;
                CTrace.strLogFName = strSavedLog;
                Directory.Delete(strDir, true);
            }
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
                CollectionAssert.AreEqual(new object[] { "Test Product", "Test Product", "2.3.4", "20261201", @"C:\Test\" }, new ArraySegment<object>(drs[0].ItemArray, 1, 5));
            }
            finally
            {
                TestHelpers.vDeleteKey(TestHelpers.strUninstallKey + strId);
            }
        }
    }
}
