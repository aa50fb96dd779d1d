/*
 * Runs the installer's prerequisite checks when this form loads and shows each failed check to the
 * user as a row in a grid. The load handler records every failure as an Exception/Action pair in
 * the static table dtExceptions, which the constructor creates and the load handler empties before
 * any check runs. If no row was added, the handler sets DialogResult to OK and closes the form;
 * otherwise the grid is bound to the table and its height fitted to the rows. If the privilege or
 * disk-space query itself fails, an error box is shown and the process ends, and Finish also ends
 * the process after flushing the trace log. All logging goes through vLog, which forwards to
 * CTrace and swallows any error it raises.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.Security;
using System.Security.Permissions;
using System.Diagnostics;		// For ProcessStartInfo
using System.Reflection;		// For Assembly, etc.
using System.Xml;				// For XmlTextWriter
using System.IO;				// For StreamWriter and Console stream redirect
using System.Security.Principal;
using System.DirectoryServices;
using Microsoft.Win32;		// For accessing registry
using System.Management;



namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    public partial class frmDeploy0B : Form
    {
        /// <summary>
        /// Static, so every instance of the form shares one table; each constructor call replaces
        /// it with a new empty table that has the two string columns the grid displays.
        /// </summary>
        public static System.Data.DataTable dtExceptions;

        public frmDeploy0B()
        {
            InitializeComponent();
            // The column names "Exception" and "Action" must match the indexers used when rows are
            // built and the grid column lookups in the load handler.
            dtExceptions = new System.Data.DataTable();
            dtExceptions.Columns.Add("Exception", typeof(string));
            dtExceptions.Columns.Add("Action", typeof(string));

        }

        /// <summary>
        /// Any exception from the trace call is discarded, so logging can never break a check or a
        /// button handler.
        /// </summary>
        static void vLog(string s1)
        {
            try
            {
                CTrace.vLogMaster("frmDeploy0B", s1);
            }
            catch
            {
                // No global error handler for this module

            }

        }

        /// <summary>
        /// Each check appends at most a few rows and moves on, so one run can report several
        /// problems together; a check wrapped in its own try/catch only logs when it throws, and an
        /// exception elsewhere jumps to the outer catch and skips every later check as well as the
        /// grid setup.
        /// </summary>
        private void frmDeploy0B_Load(object sender, EventArgs e)
        {
            int iErr = 0;

            try
            {
                vLog("frmDeploy0B_Load() Entry.");
                // The table is static and may still hold rows from an earlier load, so it is
                // emptied before the checks run.
                dtExceptions.Rows.Clear();



                // Get the version of Microsoft Lync or Microsoft OCS 
                // installed locally.
                CDiagnostics.RtcServerVersion uiRtcVer = CDiagnostics.RtcServerVersion.None;
                try
                {
                    // If this call throws, uiRtcVer stays None but no row is added, because the
                    // comparison below is skipped; the OCS and Lync checks further down then do
                    // nothing, since neither version matches.
                    uiRtcVer = CDiagnostics.GetMicrosoftOcsVersion();
                    vLog("frmDeploy0B_Load() Local RTC Server Version: " + uiRtcVer);

                    if (uiRtcVer == CDiagnostics.RtcServerVersion.None)
                    {
                        vLog("frmDeploy0B_Load() Neither Microsoft Lync or Microsoft OCS are installed on this host.");
                        DataRow drE = dtExceptions.NewRow();
                        drE["Exception"] = "Local server does not have Microsoft Lync Server or OCS installed.";
                        drE["Action"] = "Move to a server with Lync or OCS (Std Edition) installed or install software locally.";
                        dtExceptions.Rows.Add(drE);
                    }
                }
                catch (Exception exc)
                {
                    vLog("frmDeploy0B_Load() Failed to get version of Lync or OCS installed. Exception: " + exc);
                }

                // Check if user is a local administrator.
                try
                {
                    bool bIsAdmin;
                    bool bIsRtCAdmin;
                    // A nonzero return means the privilege query itself failed, which ends setup;
                    // a zero return with false flags only adds rows for the user to act on.
                    iErr = CDiagnostics.hrGetPriveleges(out bIsAdmin, out bIsRtCAdmin);
                    if (iErr != 0)
                    {
                        MessageBox.Show("INTERNAL ERROR. Permissions check failed. Failed to determine if local administrator.", "Setup - psIMAlerts", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Environment.Exit ends the process here, so the surrounding catch does
                        // not handle this path.
                        System.Environment.Exit(501);
                    }
                    if (!bIsAdmin)
                    {
                        DataRow drE = dtExceptions.NewRow();
                        drE["Exception"] = "Current user is not a local administrator.";
                        drE["Action"] = "Log out and back on as a local administrator and RTC Administator.";
                        dtExceptions.Rows.Add(drE);
                    }
                    // Both flags are checked separately, so a user who is neither gets two rows
                    // that share the same Action text.
                    if (!bIsRtCAdmin)
                    {
                        DataRow drE = dtExceptions.NewRow();
                        drE["Exception"] = "Current user is not an RTC administrator.";
                        drE["Action"] = "Log out and back on as a local administrator and RTC Administator.";
                        dtExceptions.Rows.Add(drE);
                    }
                }
                catch (Exception exc)
                {
                    vLog("frmDeploy0B_Load() Failed to check if local administrator. Exception: " + exc);
                }


                // For OCS 2007 R2 host, check if Std Edition. We will allow user to do pools
                // later.
                if (uiRtcVer == CDiagnostics.RtcServerVersion.OCS2007R2)
                {
                    string strPoolName, strPoolBackEnd;
                    string strPoolDomainFQDN, strPoolFunctionality;
                    string strPoolType, strPoolVersion, strWhenCreated;

                    // The local machine name is used as the pool name, so this check passes only
                    // when a pool matching this host is found.
                    strPoolName = System.Environment.MachineName;
                    // This call is outside any inner try, so if it throws, the outer catch skips
                    // the remaining checks and the grid setup.
                    iErr = CActiveDirectory.hrGetRtcPool(
                        strPoolName,
                        out strPoolBackEnd,
                        out strPoolDomainFQDN, out strPoolFunctionality,
                        out strPoolType, out strPoolVersion, out strWhenCreated);

                    // The out values are logged before iErr is checked, so the log shows whatever
                    // hrGetRtcPool assigned even when the lookup failed.
                    vLog("frmDeploy0B_Load()          PoolName: " + strPoolName);
                    vLog("frmDeploy0B_Load()       PoolBackEnd: " + strPoolBackEnd);
                    vLog("frmDeploy0B_Load()    PoolDomainFQDN: " + strPoolDomainFQDN);
                    vLog("frmDeploy0B_Load() PoolFunctionality: " + strPoolFunctionality);
                    vLog("frmDeploy0B_Load()          PoolType: " + strPoolType);
                    vLog("frmDeploy0B_Load()       PoolVersion: " + strPoolVersion);
                    vLog("frmDeploy0B_Load()       WhenCreated: " + strWhenCreated);

                    if (iErr != 0)
                    {
                        DataRow drE;
                        drE = dtExceptions.NewRow();
                        drE["Exception"] = "Local host does not have OCS 2007 R2 Standard Edition .";
                        drE["Action"] = "Move to a server with Lync or OCS (Std Edition) installed or install software locally.";
                        dtExceptions.Rows.Add(drE);
                    }
                }


                // Check diskspace of volume containing Program Files folder.
                long lFreeDiskSpaceBytes;
                // A failed query ends the process, the same as a failed privilege check; on
                // success the byte count is compared with 104857600, which is 100 × 1024 × 1024.
                iErr = CDiagnostics.hrGetFreeDiskSpaceProgramsPath(out lFreeDiskSpaceBytes);
                if (iErr != 0)
                {
                    MessageBox.Show("INTERNAL ERROR. Failed to get free diskspace of volume containing Program Files.", "Setup - psIMAlerts", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    System.Environment.Exit(501);
                }

                // Check if we have atleast 100MB ~= 104857600
                if (lFreeDiskSpaceBytes < 104857600)
                {
                    DataRow drE;
                    drE = dtExceptions.NewRow();
                    drE["Exception"] = "Free disk space is below 100MB.";
                    drE["Action"] = "Free disk space.";
                    dtExceptions.Rows.Add(drE);
                }

                #region Check powershell version

                string strPSv;
                System.Diagnostics.FileVersionInfo fvi;
                // Any nonzero return is reported as PowerShell not being installed; the version
                // outputs are not checked here.
                iErr = CDiagnostics.hrGetPowershellVersion(out strPSv, out fvi);
                if (iErr != 0)
                {
                    DataRow drE;
                    drE = dtExceptions.NewRow();
                    drE["Exception"] = "Powershell is not installed.";
                    drE["Action"] = "Download and install Powershell V1.0 or V2.0 (KB968929).";
                    dtExceptions.Rows.Add(drE);
                }

                #endregion

                #region Check important installed software.


                //Check core components.
                try
                {
                    // The installed-product checks run only for Lync Server 2010; for OCS or None
                    // this whole region adds nothing.
                    if (uiRtcVer == CDiagnostics.RtcServerVersion.LyncServer2010)
                    {
                        DataTable dtInstalled;
                        iErr = CDiagnosticsInstalledProducts.hrGetInstalledProducts(out dtInstalled);

                        // Exactly one row with this ProductId counts as present; zero or several
                        // matches both fall through to the broader name search.
                        DataRow[] drs = dtInstalled.Select("ProductId='{100B5297-413F-435B-8CBB-A3D21487C221}'");
                        if (drs.Length == 1)
                        {
                            vLog("frmDeploy0B_Load()              Ucma Caption: " + drs[0]["Caption"].ToString());
                            vLog("frmDeploy0B_Load()              Ucma Version: " + drs[0]["Version"].ToString());
                            vLog("frmDeploy0B_Load() Ucma Runtime Install Date: " + drs[0]["InstallDate"].ToString());
                        }
                        else
                        {
                            vLog("frmDeploy0B_Load() Warning: Known Ucma runtime version is not installed. ProductId = '{100B5297-413F-435B-8CBB-A3D21487C221}'");
                            vLog("frmDeploy0B_Load() About to list products where displayname is 'Microsoft Unified Communications Managed API'");

                            // The fallback matches on DisplayName, so a runtime with a different
                            // ProductId but a matching name still passes; the exception row is
                            // added only when this search is also empty.
                            DataRow[] drsUcma = dtInstalled.Select("DisplayName like'%Microsoft Unified Communications Managed API%'");
                            foreach (DataRow dr in drsUcma)
                            {
                                vLog("frmDeploy0B_Load()                Product Id: " + dr["ProductId"].ToString());
                                vLog("frmDeploy0B_Load()              Ucma Caption: " + dr["Caption"].ToString());
                                vLog("frmDeploy0B_Load()              Ucma Version: " + dr["Version"].ToString());
                                vLog("frmDeploy0B_Load() Ucma Runtime Install Date: " + dr["InstallDate"].ToString());

                            }

                            if (drsUcma.Length == 0)
                            {
                                vLog("frmDeploy0B_Load() 'Microsoft Unified Communications Managed API' is not installed.");

                                DataRow drEUcma = dtExceptions.NewRow();
                                drEUcma["Exception"] = "'Microsoft Unified Communications Managed API' is not installed.";
                                drEUcma["Action"] = "Download and install UCMA 3.0 or later.";
                                dtExceptions.Rows.Add(drEUcma);

                            }

                            vLog("frmDeploy0B_Load() List products where displayname is 'Microsoft Unified Communications Managed API' - done");

                        }


                        // Same two-stage test as above: an exact ProductId match first, then a
                        // DisplayName LIKE search, with a row added only if both find nothing.
                        DataRow[] drsCC = dtInstalled.Select("ProductId='{9521B708-9D80-46A3-9E58-A74ACF4E343E}'");
                        if (drsCC.Length == 1)
                        {
                            vLog("frmDeploy0B_Load()      Core Components Caption: " + drsCC[0]["Caption"].ToString());
                            vLog("frmDeploy0B_Load()      Core Components Version: " + drsCC[0]["Version"].ToString());
                            vLog("frmDeploy0B_Load() Core Components Install Date: " + drsCC[0]["InstallDate"].ToString());
                        }
                        else
                        {
                            vLog("frmDeploy0B_Load() Warning: Known Lync Core Components are not installed. ProductId='{9521B708-9D80-46A3-9E58-A74ACF4E343E}");
                            vLog("frmDeploy0B_Load() About to list products where displayname is 'Lync Core Components'");

                            DataRow[] drsCCs = dtInstalled.Select("DisplayName like'%Microsoft Lync Server 2010, Core Components%'");
                            foreach (DataRow dr in drsCCs)
                            {
                                vLog("frmDeploy0B_Load()                Product Id: " + dr["ProductId"].ToString());
                                vLog("frmDeploy0B_Load()   Core Components Caption: " + dr["Caption"].ToString());
                                vLog("frmDeploy0B_Load()   Core Components Version: " + dr["Version"].ToString());
                                vLog("frmDeploy0B_Load()              Install Date: " + dr["InstallDate"].ToString());

                            }

                            if (drsCCs.Length == 0)
                            {
                                vLog("frmDeploy0B_Load() 'Microsoft Lync Server 2010, Core Components' are not installed.");

                                DataRow drE = dtExceptions.NewRow();
                                drE["Exception"] = "Microsoft Lync Server 2010, Core Components' are not installed.";
                                drE["Action"] = "Download and install Lync Core Components.";
                                dtExceptions.Rows.Add(drE);

                            }

                            vLog("frmDeploy0B_Load() List products where displayname is 'Lync Core Components - done.");

                        }





                    }
                }
                catch (Exception exc)
                {
                    vLog("frmDeploy0B_Load() Failed to get details of installed products. Exception: " + exc);
                }

                #endregion Check important installed software.

                // Skip this form if we didnt find any exceptions
                if (dtExceptions.Rows.Count == 0)
                {
                    // Close is requested, but the method does not return here, so the grid binding
                    // and sizing below still run on the empty table.
                    DialogResult = DialogResult.OK;
                    this.Close();
                }

                // Show exceptions.
                dgvStatus.DataSource = dtExceptions;

                // AllCells sizes each column to its longest cell text, so long Action messages
                // widen the grid columns instead of wrapping.
                dgvStatus.Columns["Exception"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                dgvStatus.Columns["Action"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;


                #region Resize the datagrid for current number of rows.

                vLog("frmDeploy0B_Load() Rows: " + dgvStatus.Rows.Count);

                // The height adds one pixel per row plus one for the header, e.g. a 23-pixel
                // header and two 22-pixel rows give 24 + 23 + 23 = 70.
                int iHeightTotal = dgvStatus.ColumnHeadersHeight + 1;
                vLog("frmDeploy0B_Load() Header Height: " + dgvStatus.ColumnHeadersHeight);

                foreach (DataGridViewRow dr in dgvStatus.Rows)
                {
                    foreach (DataGridViewCell dc in dr.Cells)
                    {
                        // Clearing every cell's selection stops the first cell from showing as
                        // highlighted in this read-only grid.
                        dc.Selected = false;
                    }

                    iHeightTotal += dr.Height + 1;

                    vLog("frmDeploy0B_Load() Row Height: " + dr.Height);

                }

                // Room is left for the horizontal scroll bar that AllCells column sizing can
                // cause; with a 17-pixel bar the example above becomes 87.
                iHeightTotal += SystemInformation.HorizontalScrollBarHeight;

                vLog("frmDeploy0B_Load() Grid Height: " + iHeightTotal);
                // The height is capped at 210 pixels, so the 87 from the example is used as is,
                // while a long list scrolls inside the grid rather than growing past the cap.
                dgvStatus.Height = Math.Min(3 * 70, iHeightTotal);

                #endregion



            }
            catch (Exception exc)
            {
                // Only the message is logged here, unlike the inner catches, which log the whole
                // exception.
                vLog("frmDeploy0B_Load() Master exception. More information: " + exc.Message);
            }

            vLog("frmDeploy0B_Load() Exit.");

        }

        private void btnViewLog_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo();
                System.Diagnostics.Process proc = new System.Diagnostics.Process();

                // The log file name is passed as Notepad's only argument, and the working
                // directory is set to the system folder.
                p.Arguments = CTrace.strLogFName;
                p.FileName = "notepad.exe";
                p.WorkingDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);

                proc.EnableRaisingEvents = true;
                proc.StartInfo = p;
                // With UseShellExecute false the file name is started as a program directly, not
                // opened through the shell.
                proc.StartInfo.UseShellExecute = false;
                proc.Start();
                // Dispose frees only the Process object; Notepad keeps running on its own.
                proc.Dispose();
            }
            catch (Exception exc)
            {
                // Any failure to start Notepad is shown to the user, followed by the inner
                // exception's message if there is one.
                MessageBox.Show(" " + exc + " " + exc.Message);
                if (exc.InnerException != null) MessageBox.Show(" " + exc.InnerException.Message);
            }


        }

        private void btnFinish_Click(object sender, EventArgs e)
        {
            try
            {
                // The log is flushed first because Environment.Exit on the next line ends the
                // process right away; the designer also makes this button the form's CancelButton,
                // so Escape runs it too.
                CTrace.vLogMasterFlushToDisk();
                System.Environment.Exit(511);

            }
            catch (Exception exc)
            {
                vLog("btnFinish_Click() Exception. More inforation: " + exc);
            }

        }


    }



}
