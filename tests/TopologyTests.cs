using System;
using System.IO;
using NUnit.Framework;
using Setup_psIMAlert_1_0_Std_x64_ENU;

namespace Setup.Tests
{
    /// <summary>
    /// CTopology.CreateInstance().Fetch(), as the install page runs it, against the fakes of
    /// LCSCMD.EXE and Powershell.exe in tests/fakes.
    /// </summary>
    [TestFixture]
    public class TopologyTests
    {
        const string strLcsCmdKey = @"SOFTWARE\Microsoft\Real-Time Communications\{731D444F-1242-4659-B4F1-68A22D79D20E}";
        string strRoot;
        string strTopology;
        bool bMadeRoot;

        [SetUp]
        public void SetUp()
        {
            strRoot = TestHelpers.strCommonData + "/Fabrikam Works";
            strTopology = strRoot + "/psIMAlert/Topology.xml";
            bMadeRoot = !Directory.Exists(strRoot);
            // The export tools write into this log folder; they don't create it.
            Directory.CreateDirectory(strRoot + "/psIMAlert/log");
            TestHelpers.vForgetRtcSrvExe();
        }

        [TearDown]
        public void TearDown()
        {
            TestHelpers.vDeleteKey(TestHelpers.strRtcKey);
            TestHelpers.vDeleteKey(strLcsCmdKey);
            TestHelpers.vDeleteKey(TestHelpers.strPowerShellKey);
            if (bMadeRoot)
            {
                Directory.Delete(strRoot, true);
            }
            else
            {
                File.Delete(strTopology);
                foreach (string strExport in Directory.GetFiles(strRoot + "/psIMAlert/log", "Topology-*.xml"))
                {
                    File.Delete(strExport);
                }
            }
        }

        [Test]
        public void Fetch_LcsExportsParsesAndSaves()
        {
            TestHelpers.vSetKey(TestHelpers.strRtcKey, "Server", "Test", "Type", "Standard", "Version", "2.0.6362.0");
            TestHelpers.vSetKey(strLcsCmdKey, "InstallDir", TestHelpers.strFakesPath + "/");
            CTopology.strDefaultSipDomain = null;

            CTopology.CreateInstance().Fetch();

            Assert.AreEqual("sip.example.test", CTopology.strDefaultSipDomain);
            StringAssert.Contains("MSFT_SIPDomainData", File.ReadAllText(strTopology));
        }

        [Test]
        public void Fetch_LyncExportsThroughPowershellAndSaves()
        {
            TestHelpers.vSetKey(TestHelpers.strRtcKey, "Server", "Test", "Type", "Standard", "Version", "4.0.7577.0");
            TestHelpers.vSetKey(TestHelpers.strPowerShellKey, "RuntimeVersion", "v2.0.50727", "ApplicationBase", TestHelpers.strFakesPath);

            CTopology topology = CTopology.CreateInstance();
            topology.Fetch();

            Assert.IsInstanceOf<CTopologyLync>(topology);
            StringAssert.Contains("test-lync-topology", File.ReadAllText(strTopology));
        }
    }
}
