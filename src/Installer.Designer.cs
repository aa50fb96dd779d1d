namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    /// <summary>
    /// Strongly typed access to Installer.resx, which embeds the product's MSI package.
    /// </summary>
    internal class Installer
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new System.Resources.ResourceManager("Setup_psIMAlert_1_0_Std_x64_ENU.Installer", typeof(Installer).Assembly);
                }
                return resourceMan;
            }
        }

        internal static byte[] Setup_psIMAlert
        {
            get
            {
                return (byte[])ResourceManager.GetObject("Setup_psIMAlert");
            }
        }
    }
}
