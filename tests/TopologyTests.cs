/*
 * Each test writes the server's registry keys, points them at the fake export tools, runs
 * CTopology.CreateInstance().Fetch(), and then checks the parsed results and the saved
 * Topology.xml. SetUp creates the log folder under common application data and clears the cached
 * RtcSrv.exe. TearDown deletes the registry keys, then either the whole folder if this run created
 * it or only the files the tests wrote.
 */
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
        /// <summary>
        /// InstallDir under this key is set to the fakes folder, so Fetch runs the fake LCSCMD.EXE.
        /// </summary>
        const string strLcsCmdKey = @"SOFTWARE\Microsoft\Real-Time Communications\{731D444F-1242-4659-B4F1-68A22D79D20E}";
        string strRoot;
        string strTopology;
        bool bMadeRoot;

        [SetUp]
        public void SetUp()
        {
            strRoot = TestHelpers.strCommonData + "/Fabrikam Works";
            strTopology = strRoot + "/psIMAlert/Topology.xml";
            // This is checked before the folder is created, so TearDown deletes the whole tree
            // only when no earlier data was there.
            bMadeRoot = !Directory.Exists(strRoot);
            // The export tools write into this log folder; they don't create it.
            Directory.CreateDirectory(strRoot + "/psIMAlert/log");
            // Each Fetch then looks up RtcSrv.exe again instead of reusing one found by an earlier
            // test.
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

        // The fakes write more than a pipe holds; a hang in Fetch fails the test here.
        [Test, Timeout(30000)]
        public void Fetch_LcsExportsParsesAndSaves()
        {
            TestHelpers.vSetKey(TestHelpers.strRtcKey, "Server", "Test", "Type", "Standard", "Version", "2.0.6362.0");
            TestHelpers.vSetKey(strLcsCmdKey, "InstallDir", TestHelpers.strFakesPath + "/");
            string strFqdn = CTopology.strGetLoacalMachineFqdn();
            // Child processes inherit this variable, and the assertion below expects this FQDN
            // back as the pool.
            Environment.SetEnvironmentVariable("LCSCMD_TEST_FQDN", strFqdn);
            // These static results are cleared so that the asserts see only what this Fetch sets.
            CTopology.strDefaultSipDomain = null;
            CTopology.strThisPoolFqdn = null;
            CTopology.bIsStandardEdition = false;

            CTopology.CreateInstance().Fetch();

            Assert.AreEqual("sip.example.test", CTopology.strDefaultSipDomain);
            StringAssert.Contains("MSFT_SIPDomainData", File.ReadAllText(strTopology));
            // This machine's pool comes first; the pool after it does not undo Standard Edition.
            Assert.AreEqual(strFqdn, CTopology.strThisPoolFqdn);
            Assert.IsTrue(CTopology.bIsStandardEdition);
        }

        [Test, Timeout(30000)]
        public void Fetch_LyncExportsThroughPowershellAndSaves()
        {
            // With Version 4.0.7577.0, the test expects CreateInstance to return a CTopologyLync.
            TestHelpers.vSetKey(TestHelpers.strRtcKey, "Server", "Test", "Type", "Standard", "Version", "4.0.7577.0");
            // ApplicationBase is set to the fakes folder, so the Powershell.exe found there is the
            // one that runs.
            TestHelpers.vSetKey(TestHelpers.strPowerShellKey, "RuntimeVersion", "v2.0.50727", "ApplicationBase", TestHelpers.strFakesPath);

            CTopology topology = CTopology.CreateInstance();
            topology.Fetch();

            Assert.IsInstanceOf<CTopologyLync>(topology);
            StringAssert.Contains("test-lync-topology", File.ReadAllText(strTopology));
        }
    }
}
