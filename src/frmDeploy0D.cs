/*
 * Drives the install page of a setup wizard. On load it looks up the product code among installed
 * products, and if there is one match it asks whether to upgrade. It then runs removal, install,
 * or removal followed by install, each on a worker thread. Removal and install both write the
 * embedded MSI into a cache folder under common application data and run msiexec silently; install
 * then registers a component with InstallUtil, runs a shortcut helper and copies an agent file
 * into the cache. Worker threads reach the controls only through Invoke with the _vUpdateProgress
 * and _vFinished delegates, so every control change happens on the UI thread under mxLock. Monitor
 * threads move the progress bars according to files found or missing on disk, static flags stop
 * late updates once a phase ends, and vFinished decides success by whether the configuration tool
 * exists.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using System.DirectoryServices;
using System.Threading;
using Microsoft.Win32;
using System.Management;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;
namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    public class frmDeploy0D : Form
    {
        # region | Fields |

        /// <summary>
        /// Designer container for components; Dispose releases it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.ProgressBar pbInstalling;
        private System.Windows.Forms.Label lbInstall;
        private System.Windows.Forms.ProgressBar pbUninstall;
        private System.Windows.Forms.Label lbRemoveSoftware;
        private System.Windows.Forms.Button btnViewLog;
        private System.Windows.Forms.Label label3;

        private bool bFormValid;
        /// <summary>
        /// Bound in Load to vUpdateProgress and vFinished; the worker threads pass them to Invoke,
        /// so both must be set before any worker starts.
        /// </summary>
        private t_vUpdateProgress _vUpdateProgress;
        private t_vFinished _vFinished;
        /// <summary>
        /// Holds vRemoveSoftware as the removal thread's entry point; it is set only when the user
        /// accepts the upgrade.
        /// </summary>
        private Trigger _vRemoveSoftware;
        /// <summary>
        /// Install thread, started either by Load directly or by the removal thread once removal
        /// has finished.
        /// </summary>
        private Thread tInstall;

        /// <summary>
        /// Cache folder for the extracted MSI, recomputed by both vRemoveSoftware and
        /// vInstallSoftware; static, so every instance in the process sees the same value.
        /// </summary>
        public static string _strCachePath = null;
        /// <summary>
        /// Exit code of the install msiexec run, or 500 when hrMSI itself caught an exception.
        /// </summary>
        public static int _hrInstaller = 0;
        /// <summary>
        /// Serializes vUpdateProgress and vFinished, which both run on the UI thread through
        /// Invoke.
        /// </summary>
        private static object mxLock = new object();
        /// <summary>
        /// Set by vFinished; afterwards vUpdateProgress ignores install-bar updates, so a late
        /// monitor report cannot pull the bar back below 100. Static, so it stays set for the rest
        /// of the process.
        /// </summary>
        private static bool bFinished = false;
        /// <summary>
        /// Set once removal ends; it stops vMonitorUnInstall's loop and freezes the removal bar.
        /// </summary>
        private static bool bFinishedRemove = false;

        private delegate void Trigger();
        private delegate void t_vFinished();
        /// <summary>
        /// iType 0 selects the removal bar and any other value selects the install bar; iValue and
        /// iMax become the bar's Value and Maximum.
        /// </summary>
        private delegate void t_vUpdateProgress(int iType, int iValue, int iMax);

        # endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public frmDeploy0D()
        {
            //
            // Required to make the Windows Form Designer support work
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on the explicit Dispose path, not when called with
            // disposing false.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        # region | Windows Form Designer generated code |

        /// <summary>
        /// Designer layout: Next, Cancel and Back start hidden, with Next and Back also disabled,
        /// and only the install bar and its label start visible in the panel; Load and vFinished
        /// change these at run time.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDeploy0D));
            this.btnNext = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.pbUninstall = new System.Windows.Forms.ProgressBar();
            this.lbRemoveSoftware = new System.Windows.Forms.Label();
            this.lbInstall = new System.Windows.Forms.Label();
            this.pbInstalling = new System.Windows.Forms.ProgressBar();
            this.btnBack = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.btnViewLog = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnNext
            // 
            this.btnNext.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnNext.Enabled = false;
            this.btnNext.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnNext.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnNext.Location = new System.Drawing.Point(444, 428);
            this.btnNext.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(87, 28);
            this.btnNext.TabIndex = 2;
            this.btnNext.Text = "&Next>";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Visible = false;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.Location = new System.Drawing.Point(351, 428);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(87, 28);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Visible = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.pbUninstall);
            this.panel1.Controls.Add(this.lbRemoveSoftware);
            this.panel1.Controls.Add(this.lbInstall);
            this.panel1.Controls.Add(this.pbInstalling);
            this.panel1.Location = new System.Drawing.Point(189, 15);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(342, 404);
            this.panel1.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = System.Drawing.Color.Red;
            this.label3.Location = new System.Drawing.Point(24, 302);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(268, 16);
            this.label3.TabIndex = 4;
            this.label3.Text = "Install failed. Select 'View Log' to see details.";
            this.label3.Visible = false;
            // 
            // pbUninstall
            // 
            this.pbUninstall.Location = new System.Drawing.Point(7, 110);
            this.pbUninstall.Name = "pbUninstall";
            this.pbUninstall.Size = new System.Drawing.Size(322, 23);
            this.pbUninstall.TabIndex = 3;
            this.pbUninstall.Visible = false;
            // 
            // lbRemoveSoftware
            // 
            this.lbRemoveSoftware.AutoSize = true;
            this.lbRemoveSoftware.Location = new System.Drawing.Point(7, 91);
            this.lbRemoveSoftware.Name = "lbRemoveSoftware";
            this.lbRemoveSoftware.Size = new System.Drawing.Size(241, 16);
            this.lbRemoveSoftware.TabIndex = 2;
            this.lbRemoveSoftware.Text = "Removing software previously installed...";
            this.lbRemoveSoftware.Visible = false;
            // 
            // lbInstall
            // 
            this.lbInstall.AutoSize = true;
            this.lbInstall.Location = new System.Drawing.Point(7, 153);
            this.lbInstall.Name = "lbInstall";
            this.lbInstall.Size = new System.Drawing.Size(123, 16);
            this.lbInstall.TabIndex = 1;
            this.lbInstall.Text = "Installing software...";
            // 
            // pbInstalling
            // 
            this.pbInstalling.Location = new System.Drawing.Point(7, 179);
            this.pbInstalling.Name = "pbInstalling";
            this.pbInstalling.Size = new System.Drawing.Size(322, 23);
            this.pbInstalling.TabIndex = 0;
            // 
            // btnBack
            // 
            this.btnBack.DialogResult = System.Windows.Forms.DialogResult.Abort;
            this.btnBack.Enabled = false;
            this.btnBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBack.Location = new System.Drawing.Point(189, 426);
            this.btnBack.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(87, 28);
            this.btnBack.TabIndex = 6;
            this.btnBack.Text = "<&Back";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Visible = false;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, -1);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(168, 473);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // btnViewLog
            // 
            this.btnViewLog.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnViewLog.Location = new System.Drawing.Point(257, 428);
            this.btnViewLog.Name = "btnViewLog";
            this.btnViewLog.Size = new System.Drawing.Size(87, 28);
            this.btnViewLog.TabIndex = 2;
            this.btnViewLog.Text = "&View Log";
            this.btnViewLog.UseVisualStyleBackColor = true;
            this.btnViewLog.Click += new System.EventHandler(this.btnViewLog_Click);
            // 
            // frmDeploy0D
            // 
            this.AcceptButton = this.btnNext;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(551, 470);
            this.ControlBox = false;
            this.Controls.Add(this.btnViewLog);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.pictureBox1);
            this.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(557, 495);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(557, 495);
            this.Name = "frmDeploy0D";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "psIMAlert Deployment Wizard -Installing...";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmDeploy0D_FormClosing);
            this.Load += new System.EventHandler(this.frmDeploy0D_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }

        # endregion

        # region | Initialization / Closure |

        /// <summary>
        /// Package Event Log: Basic logging
        /// </summary>
        private static void vLog(string s1)
        {
            // Any exception from the trace writer is swallowed, so logging can never break an
            // install step or end a worker thread.
            try
            {
                CTrace.vLogMaster(@"frmDeploy0D", s1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Form Load Routine
        /// </summary>
        private void frmDeploy0D_Load(object sender, EventArgs e)
        {
            try
            {
                // The topology fetch runs beside the install on its own thread; nothing on this
                // page waits for it or reads its result.
                Thread _tGetTopology = new Thread(new ThreadStart(vGetTopology));
                _tGetTopology.Start();

                // Bound before any worker thread is started below, since removal and install both
                // pass these delegates to Invoke.
                _vUpdateProgress = new t_vUpdateProgress(vUpdateProgress);
                _vFinished = new t_vFinished(vFinished);

                // Reset to the highlight color; vFinished turns the bar red when the configuration
                // tool is missing.
                pbInstalling.ForeColor = SystemColors.Highlight;
                btnViewLog.Visible = false;
                // While work runs, Cancel takes Next's slot; vFinished moves it to Back's slot
                // when Next appears.
                btnCancel.Location = btnNext.Location;
                btnCancel.Visible = true;

                bool bRemoveSoftwareFirst = false;
                bool bInstall = true;

                DataTable dtInstalledProducts;
                // The returned table is filtered by product code, and only a single exact match
                // counts as a previous install, so zero or several matches fall through to a plain
                // install.
                CDiagnosticsInstalledProducts.hrGetInstalledProducts(out dtInstalledProducts);
                DataRow[] drsOld = dtInstalledProducts.Select("ProductId='" + ProgramDeploy.strProduceCode + "'");
                if (drsOld.Length == 1)
                {
                    // product is already installed.
                    string strCaption = drsOld[0]["Caption"].ToString();
                    // Caption, version, date and location of the earlier install are traced before
                    // the upgrade prompt.
                    string strVersion = drsOld[0]["Version"].ToString();
                    string strInstallDate = drsOld[0]["InstallDate"].ToString();
                    string strInstallLocation = drsOld[0]["InstallLocation"].ToString();
                    vLog("frmDeploy0D_Load() " + ProgramDeploy.strApplicationName + " Installed Previously.");
                    vLog("frmDeploy0D_Load()           Caption: " + strCaption);
                    vLog("frmDeploy0D_Load()           Version: " + strVersion);
                    vLog("frmDeploy0D_Load()      Install Date: " + strInstallDate);
                    vLog("frmDeploy0D_Load()  Install Location: " + strInstallLocation);

                    // find version number of software already installed.
                    // attempt 1
                    string strVersion_actual = strGetCurrentVersion(strInstallLocation);

                    // attempt 2
                    if (strVersion_actual == null)
                    {
                        // Falls back to the version recorded with the installed product when the
                        // key assembly's file version can't be read.
                        strVersion_actual = strVersion;
                    }

                    // The upgrade dialog shows the installed version beside this setup's own
                    // product version.
                    frmUpgradeSoftware frm = new frmUpgradeSoftware();
                    frm.txtCurrentVersion.Text = strVersion_actual;
                    frm.txtThisVersion.Text = Application.ProductVersion;
                    DialogResult drBack = frm.ShowDialog(this);
                    // Cancel ends the whole process with exit code 1, and OK queues removal before
                    // install. Any other result leaves bRemoveSoftwareFirst false and bInstall
                    // true, so install runs over the existing product without removal.
                    switch (drBack)
                    {
                        case DialogResult.Cancel:
                            bInstall = false;
                            Environment.Exit(1);
                            return;

                        case DialogResult.OK:
                            bRemoveSoftwareFirst = true;
                            break;
                    }
                }

                // Exactly one worker chain starts: removal, which then starts install itself, or
                // install alone.
                if (bRemoveSoftwareFirst)
                {
                    _vRemoveSoftware = new Trigger(vRemoveSoftware);
                    // Removal runs on its own thread, as install does, so the form stays
                    // responsive and shows its progress while the earlier version is removed.
                    new Thread(new ThreadStart(_vRemoveSoftware)).Start();
                }
                else if (bInstall)
                {
                    tInstall = new Thread(new ThreadStart(vInstallSoftware));
                    tInstall.Start();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; if one happens before a worker starts, the page is
                // left showing only Cancel.
                vLog("frmDeploy0D_Load() Exception. More information: " + ex.Message);
            }
        }

        /// <summary>
        /// strGetCurrentVersion()
        /// </summary>
        private string strGetCurrentVersion(string strInstallLocation)
        {
            try
            {
                // A trailing backslash is trimmed, e.g. "C:\App\" becomes "C:\App", before the key
                // assembly name is appended with no separator added here.
                if (strInstallLocation.EndsWith(@"\"))
                {
                    strInstallLocation = strInstallLocation.Substring(0, strInstallLocation.Length - 1);
                }

                string strPath = strInstallLocation + ProgramDeploy.strFileNameKeyAssembly;
                if (File.Exists(strPath))
                {
                    // The file's version resource is the first source for the installed version,
                    // ahead of the installed-products record.
                    return FileVersionInfo.GetVersionInfo(strPath).FileVersion;
                }
            }
            catch (Exception ex)
            {
                vLog("strGetCurrentVersion() Exception " + ex.Message);
            }

            // Second try, in the fixed product folder under Program Files. A null location throws
            // in the first block and lands in its catch, so this try still runs.
            try
            {
                // psIMAlert specific.
                string strPath2 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) +
                    @"\Northwind Software\psIMALert\" +
                    ProgramDeploy.strFileNameKeyAssembly;
                if (File.Exists(strPath2))
                {
                    return FileVersionInfo.GetVersionInfo(strPath2).FileVersion;
                }
            }
            catch (Exception ex)
            {
                vLog("strGetCurrentVersion() Exception " + ex.Message);
            }

            // no joy.
            return null;
        }


        /// <summary>
        /// Runs the shortcut helper from the installed Setup\x86 folder, hidden, and waits for it.
        /// Returns its exit code; an exception leaves iBack at 0, the same value a clean run
        /// returns.
        /// </summary>
        public static int hrCreateStartMenuShortcuts()
        {
            int iBack = 0;
            try
            {
                // Removing " (x86)" maps a 32-bit process's "C:\Program Files (x86)" to
                // "C:\Program Files", so the 64-bit install folder is targeted.
                string strProgramPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "") +
                    @"\Northwind Software\psIMAlert";
                vLog("hrCreateStartMenuShortcuts() psIMALert ProgramFiles Folder: " + strProgramPath);

                string strStartupPath = strProgramPath + @"\Setup\x86";
                vLog("hrCreateStartMenuShortcuts() Startup Path: " + strStartupPath);

                Process startExe = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startExe.StartInfo = startInfo;
                startInfo.FileName = strStartupPath + @"\Create_psIMAlerts_Shortcuts.exe";
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                // The working directory is the helper's own folder, so any relative path the
                // helper opens resolves there.
                startInfo.WorkingDirectory = strStartupPath;
                startExe.Start();
                startExe.WaitForExit();
                iBack = startExe.ExitCode;
                vLog("hrCreateStartMenuShortcuts() Exit code: " + iBack);

                // Both streams are read after the helper exits and are traced in full.
                string strOutput = startExe.StandardOutput.ReadToEnd();
                vLog("hrCreateStartMenuShortcuts() StdOut: " + strOutput);

                string strError = startExe.StandardError.ReadToEnd();
                vLog("hrCreateStartMenuShortcuts() StdErr: " + strError);
            }
            catch (System.Exception ex)
            {
                vLog("hrCreateStartMenuShortcuts() Launch create shortcuts. Exception: " + ex);
            }
            return iBack;
        }


        /// <summary>
        /// Queues native image generation for the installed configuration tool through ngen from
        /// the current runtime's directory. Returns ngen's exit code, or 500 if starting or waiting
        /// threw.
        /// </summary>
        public static int hrCompileAssemblies()
        {
            int iBack = 0;
            try
            {
                // The installed tool's full path, the file vFinished checks; a bare name would be
                // looked up in setup's own current folder.
                string strNameSource = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "") +
                    @"\Northwind Software\psIMAlert\Configure-psIMAlert-1-0-Std-x64-ENU.exe";
                string strNameTarget = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory() + "\\ngen.exe";

                // With /queue, ngen records the request and returns; the arguments read install
                // "<Program Files>\...\Configure-...exe" /queue.
                string strArguments = @"install """ + strNameSource + @""" /queue";

                ProcessStartInfo startInfoU = new ProcessStartInfo();
                Process startExeU = new Process();
                startInfoU.Arguments = strArguments;
                startInfoU.FileName = strNameTarget;
                startExeU.EnableRaisingEvents = true;
                startExeU.StartInfo = startInfoU;
                startExeU.StartInfo.CreateNoWindow = true;
                startExeU.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startExeU.StartInfo.UseShellExecute = false;
                startExeU.StartInfo.RedirectStandardOutput = true;
                startExeU.StartInfo.RedirectStandardError = true;
                startExeU.StartInfo.StandardErrorEncoding = new ASCIIEncoding();
                startExeU.StartInfo.StandardOutputEncoding = new ASCIIEncoding();
                startExeU.EnableRaisingEvents = true;
                vLog("hrCompileAssemblies() About to NGEN " + strArguments);
                startExeU.Start();
                startExeU.StandardOutput.Read();
                startExeU.StandardError.Read();
                startExeU.WaitForExit();
                iBack = startExeU.ExitCode;
                vLog("hrCompileAssemblies() NGEN " + strArguments + " - done");
                vLog("hrCompileAssemblies() Exitcode:" + iBack);

                string strOut = startExeU.StandardOutput.ReadToEnd();
                vLog("hrCompileAssemblies() Out:" + strOut);

                string strErr = startExeU.StandardError.ReadToEnd();
                vLog("hrCompileAssemblies() Out:" + strErr);
            }
            catch (Exception ex)
            {
                iBack = 500;
                vLog("hrCompileAssemblies() Exception. More information: " + ex.Message);
            }
            return iBack;
        }
        
        /// <summary>
        /// vFinished()
        /// </summary>
        private void vFinished()
        {
            // Runs on the UI thread through Invoke at the end of vInstallSoftware. bFinished is
            // set first, so install-bar updates stop before the checks; ngen then runs, and the UI
            // thread waits for it to exit.
            string strMethod = "vFinished";
            lock (mxLock)
            {
                try
                {
                    bFinished = true;
                    hrCompileAssemblies();
                    
                    string strProgramPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "") +
                        @"\Northwind Software\psIMAlert\" +
                        @"\";

                    string strFileName = "Configure-psIMAlert-1-0-Std-x64-ENU.exe";
                    vLog(strMethod + "() Launch Folder: " + strProgramPath);
                    vLog(strMethod + "()   Launch File: " + strFileName);

                    string strPath = strProgramPath + strFileName;
                    // The configuration tool's presence is the only success test. When it is
                    // missing, the bar turns red, View Log and the failure line appear and Next
                    // stays disabled.
                    if (!File.Exists(strPath))
                    {
                        pbInstalling.ForeColor = Color.Red;
                        btnViewLog.Visible = true;
                        label3.Visible = true;
                        return;
                    }

                    // On success Cancel moves to Back's slot so Next can show in its own place,
                    // and the install bar is pinned at 100.
                    btnCancel.Location = btnBack.Location;
                    btnNext.Visible = true;
                    btnNext.Enabled = true;
                    pbInstalling.Value = 100;
                }
                catch (Exception ex)
                {
                    vLog(strMethod + "() Exception " + ex);
                }
            }
        }

        # endregion

        # region | Progress |

        /// <summary>
        /// vUpdateProgress()
        /// </summary>
        private void vUpdateProgress(int iType, int iValue, int iMax)
        {
            // Value is set before Maximum, so a value above the bar's current Maximum (100 by
            // default) would throw and be logged by the catch; every call in this file passes 100
            // as the maximum.
            lock (mxLock)
            {
                try
                {
                    if (iType == 0)
                    {
                        if (!bFinishedRemove)
                        {
                            pbUninstall.Value = iValue;
                            pbUninstall.Maximum = iMax;
                        }
                    }
                    else
                    {
                        if (!bFinished)
                        {
                            pbInstalling.Value = iValue;
                            pbInstalling.Maximum = iMax;
                        }
                    }
                }
                catch (Exception ex)
                {
                    vLog("vUpdateProgress() Failed to update progress bar. Exception. " + ex);
                }
            }
        }

        #endregion

        # region | Install |

        /// <summary>
        /// Remove software
        /// </summary>
        private void vRemoveSoftware()
        {
            // Runs on a worker thread started by Load and reaches the form only through Invoke.
            // Install starts only after removal returns, because the same MSI cache path is
            // reused by vInstallSoftware.
            try
            {
                // show progress
                Thread tMonitor = new Thread(new ThreadStart(vMonitorUnInstall));
                tMonitor.Start();

                // Swaps which bar is visible: the removal bar and its label are shown, and the
                // install bar and its label stay hidden until removal returns.
                this.Invoke((MethodInvoker)delegate
                {
                    pbInstalling.Visible = false;
                    lbInstall.Visible = false;
                    pbUninstall.Visible = true;
                    lbRemoveSoftware.Visible = true;
                });

                // Folder: Cache
                try
                {
                    _strCachePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Northwind Software\" + ProgramDeploy.strApplicationName + @"\Setup\Cache";
                    vLog("vRemoveSoftware() CachePath: " + _strCachePath);
                    // The cache folder is created on demand; a failure is rethrown to the outer
                    // catch, which ends removal without starting install.
                    if (!Directory.Exists(_strCachePath))
                    {
                        vLog("vRemoveSoftware() About to create CachePath");
                        Directory.CreateDirectory(_strCachePath);
                        vLog("vRemoveSoftware() Create CachePath - done.");
                    }
                }
                catch (Exception ex)
                {
                    vLog("vRemoveSoftware() Failed to create Cache Path. Exception. More information: " + ex);
                    throw ex;
                }

                //
                this.Invoke(_vUpdateProgress, new object[3] { 0, 10, 100 });

                string rName = "Setup_psIMAlert_1_0_Std_x64_ENU.Installer.resources";
                string strTargetPath = _strCachePath + @"\Setup-psIMAlert.msi";
                string strRtype = "Setup_psIMAlert";
                try
                {
                    // Extracted here only when absent, whereas install re-extracts every time.
                    if (!File.Exists(strTargetPath))
                    {
                        vExtract(rName, strRtype, strTargetPath);
                    }
                }
                catch (Exception ex)
                {
                    vLog("vRemoveSoftware() Failed to extract installer. Exception: " + ex);
                    throw ex;
                }

                //
                this.Invoke(_vUpdateProgress, new object[3] { 0, 20, 100 });

                // uninstall in silent mode.
                hrMSI(true, false, ProgramDeploy.strProduceCode);

                // Removal goes by product code rather than by the extracted file, and the removal
                // bar goes to 100 once msiexec exits, whatever its code.
                this.Invoke(_vUpdateProgress, new object[3] { 0, 100, 100 });

                this.Invoke((MethodInvoker)delegate
                {
                    pbInstalling.Visible = true;
                    lbInstall.Visible = true;
                });

                // Set after the install bar is shown again. It ends the monitor loop and freezes
                // the removal bar, and then install starts on a new thread.
                bFinishedRemove = true;

                // Install runs on a worker thread of its own, and its Invoke calls reach the UI
                // thread.
                tInstall = new Thread(new ThreadStart(vInstallSoftware));
                tInstall.Start();
            }
            catch (Exception ex)
            {
                vLog("vRemoveSoftware() Failed to install software. Exception. " + ex);
            }
        }

        /// <summary>
        /// Install software
        /// </summary>
        private void vInstallSoftware()
        {
            // Install-bar steps: 10 after the cache folder, 20 after extraction, 30 to 50 from the
            // monitor, 60 after msiexec, 80 after InstallUtil, then 100 in vFinished.
            try
            {
                // Folder: Cache
                try
                {
                    _strCachePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Northwind Software\" + ProgramDeploy.strApplicationName + @"\Setup\Cache";
                    vLog("vInstallSoftware() CachePath: " + _strCachePath);
                    if (!Directory.Exists(_strCachePath))
                    {
                        vLog("vInstallSoftware() About to create CachePath");
                        Directory.CreateDirectory(_strCachePath);
                        vLog("vInstallSoftware() Create CachePath - done.");
                    }
                }
                catch (Exception ex)
                {
                    vLog("vInstallSoftware() Failed to create Cache Path. Exception. More information: " + ex);
                    throw ex;
                }

                // 
                this.Invoke(_vUpdateProgress, new object[3] { 1, 10, 100 });

                string rName = "Setup_psIMAlert_1_0_Std_x64_ENU.Installer.resources";
                string strTargetPath = _strCachePath + @"\Setup-psIMAlert.msi";
                string strRtype = "Setup_psIMAlert";
                try
                {
                    // Always re-extracted; vExtract deletes any earlier copy first.
                    vExtract(rName, strRtype, strTargetPath);
                }
                catch (Exception ex)
                {
                    vLog("vInstallSoftware() Failed to extract installer. Exception: " + ex);
                    throw ex;
                }

                //
                this.Invoke(_vUpdateProgress, new object[3] { 1, 20, 100 });

                // monitor install
                Thread tMonitor = new Thread(new ThreadStart(vMonitorInstall));
                // The monitor makes one pass while msiexec starts, and dropping the reference does
                // not stop the thread.
                tMonitor.Start();
                tMonitor = null;

                // install products in silent mode.
                _hrInstaller = hrMSI(true, true, strTargetPath);

                //
                this.Invoke(_vUpdateProgress, new object[3] { 1, 60, 100 });

                string strProgramPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "") +
                    @"\Northwind Software\psIMAlert";
                vLog("vInstallSoftware() psIMALert ProgramFiles Folder: " + strProgramPath);

                // When the version probe returns OCS2007R2, the component is registered from the
                // OCS2007R2 subfolder rather than the product root.
                if (CDiagnostics.GetMicrosoftOcsVersion() == CDiagnostics.RtcServerVersion.OCS2007R2)
                {
                    strProgramPath += @"\OCS2007R2";
                }
                
                string strTarget = strProgramPath + @"\PSIMAlert.dll";
                // InstallUtil runs the installer components in the registered dll; the steps after
                // it run whatever it returns.
                hrInstallUtil(strTarget);

                //
                this.Invoke(_vUpdateProgress, new object[3] { 1, 80, 100 });

                // start - create start menu shortcuts
                hrCreateStartMenuShortcuts();

                // COPY REMOTEINSTALLAGENT
                try
                {
                    // Copy failures are logged and swallowed, so vFinished is still invoked.
                    string strPathS = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "") +
                        @"\Northwind Software\psIMAlert\Setup\amd64";
                    vLog("vInstallSoftware() psIMALert ProgramFiles Folder: " + strPathS);

                    string strSourcePath = strPathS + @"\GARVIRIO_RemoteInstallAgent.exe";

                    string strTargetPath2 = _strCachePath + @"\GARVIRIO_RemoteInstallAgent.exe";
                    // An earlier copy is deleted first, because File.Copy without overwrite throws
                    // when the target exists.
                    if (File.Exists(strTargetPath2))
                    {
                        File.Delete(strTargetPath2);
                    }
                    File.Copy(strSourcePath, strTargetPath2);
                }
                catch (Exception ex)
                {
                    vLog("vInstallSoftware() Failed to copy remote install agent to cache folder. Exception. " + ex);
                }

                // Invoke blocks this worker until vFinished, including its ngen run, has completed
                // on the UI thread.
                this.Invoke(_vFinished);
            }
            catch (Exception ex)
            {
                // Cache or extract failures arrive here; vFinished is then never invoked, so Next
                // stays hidden.
                vLog("vInstallSoftware() Failed to install software. Exception. " + ex);
            }
        }

        /// <summary>
        /// Report install progress from the files already in place
        /// </summary>
        private void vMonitorInstall()
        {
            // A single pass, not a loop. Each check reports a step only if its file is already
            // present when the thread runs, so with none present the bar stays at 20 until msiexec
            // ends.
            try
            {
                string strProgramPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "") +
                    @"\Northwind Software\psIMAlert";
                vLog("vMonitorInstall() psIMALert ProgramFiles Folder: " + strProgramPath);
                string strTarget = null;

                strTarget = strProgramPath + @"\psIMAlert.dll";
                if (File.Exists(strTarget))
                {
                    this.Invoke(_vUpdateProgress, new object[3] { 1, 30, 100 });
                }

                // Both later steps test the same file under the OCS2007R2 folder, so its presence
                // moves the bar to 40 and then 50.
                if (File.Exists(strProgramPath + @"\OCS2007R2\Microsoft.Rtc.Internal.Media.DLL"))
                {
                    this.Invoke(_vUpdateProgress, new object[3] { 1, 40, 100 });
                }

                if (File.Exists(strProgramPath + @"\OCS2007R2\Microsoft.Rtc.Internal.Media.DLL"))
                {
                    this.Invoke(_vUpdateProgress, new object[3] { 1, 50, 100 });
                }
            }
            catch (Exception ex)
            {
                vLog("vMonitorInstall() Failed to monitor install. Exception. " + ex);
            }
        }

        /// <summary>
        /// Check the files removed every second
        /// </summary>
        private void vMonitorUnInstall()
        {
            try
            {
                // Polls once a second until vRemoveSoftware sets bFinishedRemove. Each pass
                // reports a step for every missing file in a fixed order, so the last report wins:
                // with all four files gone a pass ends at 55, and with only the first gone it ends
                // at 30.
                while (!bFinishedRemove)
                {
                    string strProgramPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "") +
                        @"\Northwind Software\IMAlertsStudioWebAccess V1";
                    vLog("vMonitorUnInstall() ProgramFiles Folder: " + strProgramPath);

                    string strTarget = null;

                    strTarget = strProgramPath + @"\website\bin\IMAlertsStudioWebAccess.dll";
                    if (!File.Exists(strTarget))
                    {
                        this.Invoke(_vUpdateProgress, new object[3] { 0, 30, 100 });
                    }

                    strTarget = strProgramPath + @"\website\jscripts\tiny_mce\tiny_mce.js";
                    if (!File.Exists(strTarget))
                    {
                        this.Invoke(_vUpdateProgress, new object[3] { 0, 40, 100 });
                    }

                    strTarget = strProgramPath + @"\website\images\LyncBackground.jpg";
                    if (!File.Exists(strTarget))
                    {
                        this.Invoke(_vUpdateProgress, new object[3] { 0, 50, 100 });
                    }

                    strTarget = strProgramPath + @"\website\templates\Agreement.html";
                    if (!File.Exists(strTarget))
                    {
                        this.Invoke(_vUpdateProgress, new object[3] { 0, 55, 100 });
                    }

                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                vLog("vMonitorUnInstall() Failed to monitor install. Exception. " + ex);
            }
        }

        /// <summary>
        /// Write the embedded installer to the target path
        /// </summary>
        private static void vExtract(string strResourceName, string strResourceLabel, string strTargetFilePath)
        {
            vLog("vExtract()  ResourceLabel: " + strResourceLabel);
            vLog("vExtract() TargetFilePath: " + strTargetFilePath);

            // Any existing file is deleted and the whole byte array is written in one call, so the
            // target holds exactly the embedded installer bytes.
            if (File.Exists(strTargetFilePath))
            {
                File.Delete(strTargetFilePath);
            }

            BinaryWriter bwCabinet = new BinaryWriter(new FileStream(strTargetFilePath, FileMode.Create));
            byte[] baCabinet = Setup_psIMAlert_1_0_Std_x64_ENU.Installer.Setup_psIMAlert;
            bwCabinet.Write(baCabinet, 0, baCabinet.Length);
            bwCabinet.Close();
        }

        /// <summary>
        /// Runs msiexec, waits for it and returns its exit code, or 500 if anything threw. For
        /// example bSilent true, bInstall true and a path P give /qn /l "&lt;TEMP&gt;\MSI.log"  /i
        /// "P"; with bInstall false the switch is /x and the last argument is a product code, as in
        /// removal.
        /// </summary>
        public static int hrMSI(bool bSilent, bool bInstall, string strMSI)
        {
            int iBack = 0;
            try
            {
                vLog("hrMSI() Is Silient Install: " + bSilent);
                vLog("hrMSI()         Is Install: " + bInstall);
                vLog("hrMSI()             Target: " + strMSI);

                // The machine-level TEMP is used rather than the user's, and any earlier log is
                // removed, so the dump below holds only this run.
                string strTempPath = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
                string strLogFile = strTempPath + @"\MSI.log";
                if (File.Exists(strLogFile))
                {
                    File.Delete(strLogFile);
                }

                // Launch MSI
                string strScript = @"msiexec";
                
                string strArguments = "";

                if (bSilent)
                {
                    strArguments = @"/qn ";
                }

                strArguments = strArguments + @"/l """ + strLogFile + @""" ";

                if (bInstall)
                {
                    strArguments += @" /i ";
                }
                else
                {
                    strArguments += @" /x ";
                }

                strArguments = strArguments + @"""" + strMSI + @"""";

                ProcessStartInfo startInfoU = new ProcessStartInfo();
                Process startExeU = new Process();
                startInfoU.Arguments = strArguments;
                startInfoU.FileName = strScript;

                startExeU.EnableRaisingEvents = true;
                startExeU.StartInfo = startInfoU;
                if (bSilent)
                {
                    startExeU.StartInfo.CreateNoWindow = true;
                    startExeU.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }
                startExeU.StartInfo.UseShellExecute = false;
                startExeU.StartInfo.RedirectStandardOutput = true;
                startExeU.StartInfo.RedirectStandardError = true;

                startExeU.EnableRaisingEvents = true;
                startExeU.Start();
                vLog("hrMSI() Process Id: " + startExeU.Id);

                startExeU.WaitForExit();
                iBack = startExeU.ExitCode;
                if (iBack != 0)
                {
                    // msiexec exit codes are Windows error codes, so Win32Exception turns the code
                    // into its system message text for the log.
                    string strReason = new Win32Exception(iBack).Message;
                    vLog("hrMSI() Failed to install software. Outcome: " + iBack + " (0x" + iBack.ToString("X") + " " + strReason);
                }

                string strOut = startExeU.StandardOutput.ReadToEnd();
                vLog("hrMSI() Out:" + strOut);

                string strErr = startExeU.StandardError.ReadToEnd();
                vLog("hrMSI() Out:" + strErr);

                // dump log to event viewer
                if (File.Exists(strLogFile))
                {
                    string[] saLines = File.ReadAllLines(strLogFile);
                    int iLine = 0;
                    foreach (string strLine in saLines)
                    {
                        iLine++;
                        vLog("hrMSI() Line: " + iLine.ToString("D2") + " " + strLine);
                    }

                    File.Delete(strLogFile);
                }
            }
            catch (Exception ex)
            {
                iBack = 500;
                vLog("hrMSI() Exception. More information: " + ex.Message);
            }
            return iBack;
        }

        /// <summary>
        /// Runs InstallUtil from the current runtime's directory on strTarget and returns its exit
        /// code, or 500 on any exception. The arguments read
        /// /logfile="&lt;TEMP&gt;\...-Install.log" "&lt;target&gt;", and the log is traced line by
        /// line.
        /// </summary>
        public static int hrInstallUtil(string strTarget)
        {
            int iBack = 0;
            try
            {
                string strTempPath = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
                string strLogFile = strTempPath + @"\psIMAlert-Install.log";
                if (File.Exists(strLogFile))
                {
                    File.Delete(strLogFile);
                }

                // The name has no extension; Windows process creation adds .exe to such a name, so
                // the bare InstallUtil path still starts the tool.
                string strExeFileOrigin = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory() + @"\InstallUtil";

                string strArguments = @"/logfile=""" + strLogFile + @""" """ + strTarget + @"""";

                ProcessStartInfo startInfoU = new ProcessStartInfo();
                Process startExeU = new Process();
                startInfoU.Arguments = strArguments;
                startInfoU.FileName = strExeFileOrigin;
                startInfoU.WorkingDirectory = System.IO.Path.GetDirectoryName(strExeFileOrigin);
                startExeU.EnableRaisingEvents = true;
                startExeU.StartInfo = startInfoU;
                startExeU.StartInfo.CreateNoWindow = true;
                startExeU.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startExeU.StartInfo.UseShellExecute = false;
                startExeU.StartInfo.RedirectStandardOutput = true;
                startExeU.StartInfo.RedirectStandardError = true;
                startExeU.StartInfo.StandardErrorEncoding = new ASCIIEncoding();
                startExeU.StartInfo.StandardOutputEncoding = new ASCIIEncoding();
                startExeU.EnableRaisingEvents = true;
                startExeU.Start();
                vLog("hrInstallUtil() Process Id: " + startExeU.Id);

                // StdErr is read in the background while StdOut is read here, so InstallUtil's
                // verbose output never fills a pipe and blocks it.
                System.Threading.Tasks.Task<string> tStdErr = startExeU.StandardError.ReadToEndAsync();
                string strOut = startExeU.StandardOutput.ReadToEnd();
                startExeU.WaitForExit();
                iBack = startExeU.ExitCode;
                vLog("hrInstallUtil() Exitcode:" + iBack);

                vLog("hrInstallUtil() Out:" + strOut);

                // Result blocks until the background StdErr read completes, which happens once the
                // process has closed its end of the pipe.
                string strErr = tStdErr.Result;
                vLog("hrInstallUtil() Out:" + strErr);

                // dump log to event viewer
                if (File.Exists(strLogFile))
                {
                    string[] saLines = File.ReadAllLines(strLogFile);
                    int iLine = 0;
                    foreach (string strLine in saLines)
                    {
                        iLine++;
                        vLog("hrInstallUtil() Line: " + iLine.ToString("D2") + " " + strLine);
                    }

                    File.Delete(strLogFile);
                }
            }
            catch (Exception ex)
            {
                iBack = 500;
                vLog("hrInstallUtil() Exception. More information: " + ex.Message);
            }

            return iBack;
        }

        # endregion

        # region | Back / Next / Cancel |

        /// <summary>
        /// Cancel
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// View Log: opens the trace log in Notepad, as the prerequisite page does.
        /// </summary>
        private void btnViewLog_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens the trace log file named by CTrace.strLogFName, starting Notepad directly
                // from the system folder rather than through the shell.
                ProcessStartInfo p = new ProcessStartInfo("notepad.exe", CTrace.strLogFName);
                p.WorkingDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                p.UseShellExecute = false;
                // Dispose releases only this side's process handle; Notepad keeps running.
                Process.Start(p).Dispose();
            }
            catch (Exception exc)
            {
                // Launch failures are shown in a message box, since the user asked for the log
                // directly.
                MessageBox.Show(" " + exc + " " + exc.Message);
            }
        }

        /// <summary>
        /// Next
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            // The button's DialogResult is OK from the designer, so the form closes after this
            // handler returns; the window position is stored in ProgramDeploy first.
            vLog("btnNext_Click() Next.");
            ProgramDeploy.iTop2 = this.Top;
            ProgramDeploy.iLeft2 = this.Left;
        }

        /// <summary>
        /// Back
        /// </summary>
        private void btnBack_Click(object sender, EventArgs e)
        {
            // Back starts hidden and disabled in the designer; when used, it closes the page with
            // Abort.
            bFormValid = true;
            this.DialogResult = DialogResult.Abort;
            this.Close();
        }

        /// <summary>
        /// Closing form
        /// </summary>
        private void frmDeploy0D_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close with OK is traced; other results close without a log line.
            if (this.DialogResult == DialogResult.OK) // now
            {
                vLog("frmDeploy0D_FormClosing() Next.");
            }
        }
        # endregion

        #region | General |

        /// <summary>
        /// Runs on the thread started in Load, separate from the install chain.
        /// </summary>
        private void vGetTopology()
        {
            try
            {
                // The fetched instance goes out of scope when the method ends; any failure is
                // logged and install continues regardless.
                CTopology topology = CTopology.CreateInstance();
                topology.Fetch();
            }
            catch (Exception ex)
            {
                vLog("vGetTopology() Failed to get topology. Exception " + ex);
            }
        }

        #endregion
    }
}
