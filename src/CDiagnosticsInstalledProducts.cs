/*
 * Reads every subkey of the machine-wide Uninstall registry key into a six-column string
 * DataTable, one row per subkey, and logs the row count through CTrace. The columns are added
 * before the registry is touched, so callers get them even when the key is absent or the scan
 * fails. A missing Uninstall key gives an empty table and 0.
 */
namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    using Microsoft.Win32;
    using System;
    using System.Data;

    /// <summary>
    /// Lists the products registered for removal under the machine's Uninstall key.
    /// </summary>
    public static class CDiagnosticsInstalledProducts
    {
        /// <summary>
        /// Logging is best effort: any exception from CTrace is swallowed so it cannot change the
        /// result of a registry scan.
        /// </summary>
        private static void vLog(string s1)
        {
            try
            {
                CTrace.vLogMaster("DiagnosticsInstalledProducts", s1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// One row per Uninstall subkey. ProductId is the subkey name, which is the product code in
        /// braces for an MSI package. Returns 0, or 500 on an exception; dtProducts is never null.
        /// </summary>
        public static int hrGetInstalledProducts(out DataTable dtProducts)
        {
            int hr = 0;
            dtProducts = new DataTable();
            dtProducts.Columns.Add("ProductId", typeof(string));
            dtProducts.Columns.Add("Caption", typeof(string));
            dtProducts.Columns.Add("DisplayName", typeof(string));
            dtProducts.Columns.Add("Version", typeof(string));
            dtProducts.Columns.Add("InstallDate", typeof(string));
            dtProducts.Columns.Add("InstallLocation", typeof(string));

            try
            {
                using (RegistryKey rkUninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (rkUninstall != null)
                    {
                        foreach (string strProductId in rkUninstall.GetSubKeyNames())
                        {
                            using (RegistryKey rkProduct = rkUninstall.OpenSubKey(strProductId))
                            {
                                // A value that is not a string, such as a DWORD, throws on this
                                // cast. That exception, like any other from a subkey, ends the
                                // scan with 500 and keeps the rows already added.
                                string strDisplayName = (string)rkProduct.GetValue("DisplayName");
                                // Caption and DisplayName both take the DisplayName value, so a
                                // subkey without it gives null in both.
                                dtProducts.Rows.Add(strProductId, strDisplayName, strDisplayName,
                                    (string)rkProduct.GetValue("DisplayVersion"),
                                    (string)rkProduct.GetValue("InstallDate"),
                                    (string)rkProduct.GetValue("InstallLocation"));
                            }
                        }
                    }
                }
                vLog("hrGetInstalledProducts() Products: " + dtProducts.Rows.Count);
            }
            catch (Exception e)
            {
                vLog("hrGetInstalledProducts() Failed to list installed products. Exception. More information: " + e);
                hr = 500;
            }
            return hr;
        }
    }
}
