using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Setup_psIMAlert_1_0_Std_x64_ENU;

namespace Setup.Tests
{
    /// <summary>
    /// Shared by the tests: registry keys they write and remove, message pumping for the forms,
    /// and paths of the built program and of the host fakes in tests/fakes.
    /// </summary>
    static class TestHelpers
    {
        public const string strRtcKey = @"SOFTWARE\Microsoft\Real-Time Communications\{A593FD00-64F1-4288-A6F4-E699ED9DCA35}";
        public const string strRtcSrvKey = @"SYSTEM\CurrentControlSet\Services\RtcSrv";
        public const string strPowerShellKey = @"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine";
        public const string strUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        public static string strBinPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string strExePath { get { return Path.Combine(strBinPath, "Setup-psIMAlert-1-0-Std-x64-ENU.exe"); } }
        public static string strFakesPath { get { return Path.GetFullPath(Path.Combine(strBinPath, "../fakes")); } }
        public static string strCommonData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }

        /// <summary>Writes string values as name, value pairs under HKLM.</summary>
        public static void vSetKey(string strKey, params string[] astrNameValue)
        {
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(strKey))
            {
                for (int i = 0; i < astrNameValue.Length; i += 2)
                {
                    rk.SetValue(astrNameValue[i], astrNameValue[i + 1]);
                }
            }
        }

        public static void vDeleteKey(string strKey)
        {
            Registry.LocalMachine.DeleteSubKeyTree(strKey, false);
        }

        /// <summary>Pumps messages until bDone holds or the seconds run out.</summary>
        public static bool bPumpUntil(Func<bool> bDone, int iSeconds)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(iSeconds);
            while (!bDone() && DateTime.Now < dtEnd)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return bDone();
        }

        public static T ctl<T>(Control frm, string strName) where T : Control
        {
            return (T)frm.Controls.Find(strName, true)[0];
        }

        /// <summary>CDiagnostics keeps the first RtcSrv.exe it finds for the whole process.</summary>
        public static void vForgetRtcSrvExe()
        {
            typeof(CDiagnostics).GetField("fviRtcSvcExe", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>Builds a small executable whose version resource carries strProduct.</summary>
        public static string strBuildExe(string strDir, string strProduct)
        {
            CompilerParameters cp = new CompilerParameters();
            cp.GenerateExecutable = true;
            cp.OutputAssembly = Path.Combine(strDir, "RtcSrv.exe");
            CompilerResults cr = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp,
                "[assembly: System.Reflection.AssemblyProduct(\"" + strProduct + "\")] class P { static void Main() { } }");
            if (cr.Errors.HasErrors)
            {
                throw new Exception(cr.Errors[0].ToString());
            }
            return cp.OutputAssembly;
        }

        /// <summary>A new empty folder under the system temp folder.</summary>
        public static string strNewTempDir()
        {
            string strDir = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strDir);
            return strDir;
        }
    }
}
