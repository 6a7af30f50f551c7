/*
 * Finds and removes a product installed by an older MSI package. It asks msi.dll for products
 * related to a fixed upgrade code and, when one is found, configures it to absent.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CommunityInstaller
{
    public class LegacyUninstaller
    {
        private class NativeMethods
        {
            [DllImport("msi.dll", CharSet = CharSet.Auto)]
            public static extern uint MsiEnumRelatedProducts(string strUpgradeCode, int reserved, int iIndex, StringBuilder sbProductCode);
            
            [DllImport("msi.dll", CharSet = CharSet.Unicode)]
            public static extern uint MsiConfigureProductEx(string productCode, InstallLevel installLevel, InstallState state, string properties);

            public enum InstallLevel
            {
                INSTALLLEVEL_DEFAULT = 0,
                INSTALLLEVEL_MINIMUM = 1,
                INSTALLLEVEL_MAXIMUM = 0x0000FFFF
            }

            public enum InstallState
            {
                INSTALLSTATE_ADVERTISED = 1,
                INSTALLSTATE_ABSENT = 2,
                INSTALLSTATE_LOCAL = 3,
                INSTALLSTATE_SOURCE = 4,
                INSTALLSTATE_DEFAULT = 5
            }
        }
        public string InstalledProductCode
        {
            get
            {
                // A product code is a braced 38-character GUID, and 39 leaves room for the
                // terminator. Index 0 takes only the first related product, and an empty result
                // means none.
                var productBuffer = new StringBuilder(39);
                NativeMethods.MsiEnumRelatedProducts("{6E2F3AC9-FBD2-47AC-BDB9-0D8364594C06}", 0, 0, productBuffer);
                return productBuffer.ToString();
            }
        }

        /// <summary>
        /// Each read queries msi.dll again, so checking it after Uninstall sees the new state.
        /// </summary>
        public bool IsLegacyPackagedInstalled => string.IsNullOrEmpty(InstalledProductCode) == false;

        public void Uninstall()
        {
            // Sets the product state to absent, which removes it, and passes NEWINSTALLER=1 as an
            // MSI property; the return code is not checked.
            NativeMethods.MsiConfigureProductEx(InstalledProductCode, NativeMethods.InstallLevel.INSTALLLEVEL_DEFAULT, NativeMethods.InstallState.INSTALLSTATE_ABSENT, "NEWINSTALLER=1");
        }
    }
}
