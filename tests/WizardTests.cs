/*
 * Runs the wizard's pages inside the test process against registry keys, files and fake tools that
 * each test sets up and removes. A WinForms timer ticking inside their message loop answers the
 * modal pages. The tests wait for the install page by pumping messages until its worker reports an
 * end. SetUp and TearDown clear the cached server executable and the keys the tests write, so one
 * test's outcome does not leak into the next.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using Setup_psIMAlert_1_0_Std_x64_ENU;

namespace Setup.Tests
{
    /// <summary>
    /// The wizard's pages, opened in this process as the welcome page opens them. No test reaches
    /// a path that calls Environment.Exit.
    /// </summary>
    [TestFixture]
    public class WizardTests
    {
        // ProgramDeploy.strProduceCode
        const string strProductCode = "{CE68D362-C3A8-4BEC-BE64-F92C9E6215D9}";
        /// <summary>
        /// CollectionAssert.Contains matches whole strings, so each of these must equal the page's
        /// finding exactly, spacing and punctuation included.
        /// </summary>
        const string strNoServer = "Local server does not have Microsoft Lync Server or OCS installed.";
        const string strNoPowershell = "Powershell is not installed.";
        const string strNoStandardEdition = "Local host does not have OCS 2007 R2 Standard Edition .";
        const string strNoUcma = "'Microsoft Unified Communications Managed API' is not installed.";
        const string strNoCoreComponents = "Microsoft Lync Server 2010, Core Components' are not installed.";
        /// <summary>
        /// Built with "/" for the Unix paths the tests run on; the success test creates the
        /// configuration tool under it.
        /// </summary>
        static readonly string strVendorDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "/Northwind Software";

        /// <summary>
        /// Per-test folder for built server executables and for the fake msiexec's marker file.
        /// </summary>
        string strTempDir;

        [SetUp]
        public void SetUp()
        {
            strTempDir = TestHelpers.strNewTempDir();
            TestHelpers.vForgetRtcSrvExe();
        }

        [TearDown]
        public void TearDown()
        {
            // DeleteSubKeyTree is called with false, so keys a test never created cause no error.
            TestHelpers.vDeleteKey(TestHelpers.strRtcSrvKey);
            TestHelpers.vDeleteKey(TestHelpers.strPowerShellKey);
            TestHelpers.vDeleteKey(TestHelpers.strUninstallKey + strProductCode);
            Directory.Delete(strTempDir, true);
            TestHelpers.vForgetRtcSrvExe();
        }

        /// <summary>
        /// Clears the cached executable first, so each call looks at the registry as it is now. It
        /// then reads the findings from the static table once Show has returned, so the checks must
        /// have run by then.
        /// </summary>
        static List<string> lstFindings()
        {
            TestHelpers.vForgetRtcSrvExe();
            using (frmDeploy0B frm = new frmDeploy0B())
            {
                frm.Show();
                List<string> lst = new List<string>();
                foreach (DataRow dr in frmDeploy0B.dtExceptions.Rows)
                {
                    lst.Add((string)dr["Exception"]);
                }
                frm.Close();
                return lst;
            }
        }

        /// <summary>
        /// Shows the install page and waits for the last step of vFinished: the failure line, or the
        /// full bar. Mono's Invoke at times runs vFinished on the install thread itself, so an
        /// earlier step can show while the rest is still to come.
        /// </summary>
        static frmDeploy0D frmInstall()
        {
            frmDeploy0D frm = new frmDeploy0D();
            frm.Show();
            // Either the failure label shows or the bar reaches 100 within 60 seconds; otherwise
            // the assert fails.
            Assert.IsTrue(TestHelpers.bPumpUntil(() =>
                TestHelpers.ctl<Label>(frm, "label3").Visible || TestHelpers.ctl<ProgressBar>(frm, "pbInstalling").Value == 100, 60),
                "install thread did not finish");
            return frm;
        }

        /// <summary>
        /// While a page runs modally, hands each open form to bAnswer every 200 ms; bAnswer returns
        /// true when it answered one.
        /// </summary>
        static Timer tmrAnswer(Func<Form, bool> bAnswer)
        {
            // A WinForms timer ticks on the UI thread, and a modal page's message loop dispatches
            // those ticks, so the answer arrives while ShowDialog is still waiting.
            Timer tmr = new Timer();
            tmr.Interval = 200;
            tmr.Tick += delegate
            {
                foreach (Form frmOpen in Application.OpenForms)
                {
                    // Only visible forms are offered, which skips the hidden welcome page. At most
                    // one form is answered per tick.
                    if (frmOpen.Visible && bAnswer(frmOpen))
                    {
                        return;
                    }
                }
            };
            tmr.Start();
            return tmr;
        }

        [Test]
        public void Welcome_NextOpensPrerequisitesAndNonOkEndsWizard()
        {
            // Starts at -1 so the Greater check fails when the prerequisite page was never seen.
            int iRows = -1;
            frmDeploy01 frm = new frmDeploy01();
            frm.Show();
            using (tmrAnswer(frmOpen =>
            {
                if (!(frmOpen is frmDeploy0B)) return false;
                iRows = TestHelpers.ctl<DataGridView>(frmOpen, "dgvStatus").Rows.Count;
                frmOpen.DialogResult = DialogResult.Cancel;
                return true;
            }))
            {
                // PerformClick runs btnNext_Click to the end, through every modal page, before the
                // timer is disposed.
                TestHelpers.ctl<Button>(frm, "btnNext").PerformClick();
            }

            Assert.Greater(iRows, 0, "prerequisite page with its findings was not shown");
            // Cancel is not OK, so the welcome page closes itself, which disposes a form opened
            // with Show.
            Assert.IsTrue(frm.IsDisposed, "the wizard did not end");
        }

        [Test]
        public void Welcome_BackOnLicenceShowsWelcomeAgain()
        {
            bool bLicenceShown = false;
            frmDeploy01 frm = new frmDeploy01();
            frm.Show();
            using (tmrAnswer(frmOpen =>
            {
                if (frmOpen is frmDeploy0B) frmOpen.DialogResult = DialogResult.OK;
                else if (frmOpen is frmDeploy0C) { bLicenceShown = true; frmOpen.DialogResult = DialogResult.Abort; }
                else return false;
                return true;
            }))
            {
                TestHelpers.ctl<Button>(frm, "btnNext").PerformClick();
            }

            Assert.IsTrue(bLicenceShown, "licence page was not shown after prerequisites closed with OK");
            // Abort on the licence page makes the welcome page show itself again instead of
            // closing.
            Assert.IsTrue(frm.Visible && !frm.IsDisposed, "welcome page not shown again");
            frm.Close();
        }

        [Test]
        public void Prerequisites_ListMissingServerAndPowershellThenOcsStandardEdition()
        {
            // With no server service and no shell key both are missing, and the edition check
            // reports nothing without a server.
            List<string> lst = lstFindings();
            CollectionAssert.Contains(lst, strNoServer);
            CollectionAssert.Contains(lst, strNoPowershell);
            CollectionAssert.DoesNotContain(lst, strNoStandardEdition);

            // Two keys replace those two findings with the edition one. The first is a quoted
            // ImagePath to an executable built with the older server's product name; the second is
            // a shell key whose ApplicationBase is the fakes folder.
            TestHelpers.vSetKey(TestHelpers.strRtcSrvKey, "ImagePath", "\"" + TestHelpers.strBuildExe(strTempDir, "Office Communications Server 2007 R2") + "\"");
            TestHelpers.vSetKey(TestHelpers.strPowerShellKey, "RuntimeVersion", "v2.0.50727", "ApplicationBase", TestHelpers.strFakesPath);
            lst = lstFindings();
            CollectionAssert.DoesNotContain(lst, strNoServer);
            CollectionAssert.DoesNotContain(lst, strNoPowershell);
            CollectionAssert.Contains(lst, strNoStandardEdition);
        }

        [Test]
        public void Prerequisites_LyncNeedsUcmaAndCoreComponents()
        {
            // This ImagePath is unquoted, so the two tests cover both forms. This product name
            // brings in the two component checks instead of the edition check.
            TestHelpers.vSetKey(TestHelpers.strRtcSrvKey, "ImagePath", TestHelpers.strBuildExe(strTempDir, "Microsoft Lync Server 2010"));
            List<string> lst = lstFindings();
            CollectionAssert.Contains(lst, strNoUcma);
            CollectionAssert.Contains(lst, strNoCoreComponents);
            CollectionAssert.DoesNotContain(lst, strNoStandardEdition);

            // Plain subkey names are enough, as these entries only supply DisplayName values. The
            // finally block removes them even when an assert fails.
            TestHelpers.vSetKey(TestHelpers.strUninstallKey + "TestUcma", "DisplayName", "Microsoft Unified Communications Managed API 4.0, Runtime");
            TestHelpers.vSetKey(TestHelpers.strUninstallKey + "TestCoreComponents", "DisplayName", "Microsoft Lync Server 2010, Core Components");
            try
            {
                lst = lstFindings();
                CollectionAssert.DoesNotContain(lst, strNoUcma);
                CollectionAssert.DoesNotContain(lst, strNoCoreComponents);
            }
            finally
            {
                TestHelpers.vDeleteKey(TestHelpers.strUninstallKey + "TestUcma");
                TestHelpers.vDeleteKey(TestHelpers.strUninstallKey + "TestCoreComponents");
            }
        }

        [Test]
        public void Licence_NextNeedsAcceptanceAndBackAborts()
        {
            frmDeploy0C frm = new frmDeploy0C();
            frm.Show();
            // The page is not modal, so Close with OK but no acceptance must be cancelled, leaving
            // the form alive.
            frm.DialogResult = DialogResult.OK;
            frm.Close();
            Assert.IsFalse(frm.IsDisposed, "closed with OK before the terms were accepted");
            TestHelpers.ctl<RadioButton>(frm, "optAccept").Checked = true;
            frm.DialogResult = DialogResult.OK;
            frm.Close();
            Assert.IsTrue(frm.IsDisposed, "accepted terms did not let the page close");

            frm = new frmDeploy0C();
            frm.Show();
            // Back sets Abort and closes the page; the welcome page turns that result into showing
            // itself again.
            TestHelpers.ctl<Button>(frm, "btnBack").PerformClick();
            Assert.AreEqual(DialogResult.Abort, frm.DialogResult);
            Assert.IsTrue(frm.IsDisposed);
        }

        [Test]
        public void Licence_ShowsLicenseRtfFromWorkingDirectory()
        {
            // The page takes the file from the current directory, so the test writes it there and
            // deletes it in finally.
            string strPath = Path.Combine(Environment.CurrentDirectory, "license.rtf");
            File.WriteAllText(strPath, @"{\rtf1\ansi Terms from the test file.\par}");
            try
            {
                using (frmDeploy0C frm = new frmDeploy0C())
                {
                    frm.Show();
                    string strText = TestHelpers.ctl<RichTextBox>(frm, "richTextBox1").Text;
                    StringAssert.Contains("Terms from the test file.", strText);
                    // The page's text must come from the file alone, not from terms carrying that
                    // heading.
                    StringAssert.DoesNotContain("SOFTWARE LICENSE TERMS", strText);
                }
            }
            finally
            {
                File.Delete(strPath);
            }
        }

        [Test]
        public void Install_FailureShowsViewLogAndMessage()
        {
            // Nothing is set up, so the install ends in failure: the log button and message show
            // and Next stays hidden.
            using (frmDeploy0D frm = frmInstall())
            {
                Assert.IsTrue(TestHelpers.ctl<Button>(frm, "btnViewLog").Visible);
                Assert.IsTrue(TestHelpers.ctl<Label>(frm, "label3").Visible);
                Assert.IsFalse(TestHelpers.ctl<Button>(frm, "btnNext").Visible);
            }
        }

        [Test]
        public void Install_SuccessShowsNext()
        {
            // The folder is deleted afterwards only if this test created it, leaving an existing
            // one in place.
            bool bMadeDir = !Directory.Exists(strVendorDir);
            string strTool = strVendorDir + "/psIMAlert/Configure-psIMAlert-1-0-Std-x64-ENU.exe";
            Directory.CreateDirectory(strVendorDir + "/psIMAlert");
            // An empty file is enough: the page is shown directly, so nothing here starts the
            // tool.
            File.WriteAllText(strTool, "");
            try
            {
                using (frmDeploy0D frm = frmInstall())
                {
                    Button btnNext = TestHelpers.ctl<Button>(frm, "btnNext");
                    Assert.IsTrue(btnNext.Visible && btnNext.Enabled);
                    Assert.AreEqual(100, TestHelpers.ctl<ProgressBar>(frm, "pbInstalling").Value);
                }
            }
            finally
            {
                File.Delete(strTool);
                if (bMadeDir)
                {
                    Directory.Delete(strVendorDir, true);
                }
            }
        }

        [Test]
        public void Install_EarlierVersionIsRemovedAfterUpgrade()
        {
            // An Uninstall entry under the product code with version 0.9.1 makes the page find an
            // earlier version and ask about upgrading.
            TestHelpers.vSetKey(TestHelpers.strUninstallKey + strProductCode, "DisplayName", "psIMAlert", "DisplayVersion", "0.9.1");
            string strCurrent = null, strThis = null;
            Timer tmr = tmrAnswer(frmOpen =>
            {
                frmUpgradeSoftware frmUpgrade = frmOpen as frmUpgradeSoftware;
                if (frmUpgrade == null) return false;
                strCurrent = frmUpgrade.txtCurrentVersion.Text;
                strThis = frmUpgrade.txtThisVersion.Text;
                // Upgrade returns OK, so the page goes on to remove 0.9.1 and then install.
                TestHelpers.ctl<Button>(frmUpgrade, "btnUpgrade").PerformClick();
                return true;
            });
            // The fake msiexec's removal takes two seconds; the page keeps running meanwhile.
            string strPath = Environment.GetEnvironmentVariable("PATH");
            // ":" is the Unix PATH separator; putting the fakes folder first makes its msiexec the
            // one found.
            Environment.SetEnvironmentVariable("PATH", TestHelpers.strFakesPath + ":" + strPath);
            Environment.SetEnvironmentVariable("MSIEXEC_TEST_DIR", strTempDir);
            bool bSeenRemoving = false;
            Timer tmrRemoving = new Timer();
            tmrRemoving.Interval = 50;
            // Checked every 50 ms on the UI thread, so seeing the marker proves that thread kept
            // pumping while the removal ran.
            tmrRemoving.Tick += delegate { bSeenRemoving |= File.Exists(Path.Combine(strTempDir, "removing")); };
            tmrRemoving.Start();
            using (frmDeploy0D frm = frmInstall())
            {
                // Timers and PATH are put back before the asserts, so a failing assert below
                // leaves neither behind.
                tmr.Dispose();
                tmrRemoving.Dispose();
                Environment.SetEnvironmentVariable("PATH", strPath);
                Assert.IsTrue(bSeenRemoving, "the page did not run while the earlier version was removed");
                Assert.AreEqual("0.9.1", strCurrent);
                // The upgrade dialog must show the registered version and this build's own product
                // version.
                Assert.AreEqual(Application.ProductVersion, strThis);
                Assert.IsTrue(TestHelpers.ctl<ProgressBar>(frm, "pbUninstall").Visible);
                Assert.IsTrue(TestHelpers.ctl<Label>(frm, "lbRemoveSoftware").Visible);
                Assert.IsTrue(TestHelpers.ctl<ProgressBar>(frm, "pbInstalling").Visible);
            }
        }
    }
}
