/*
 * Reads machine-wide settings once, in the static constructor, from a local-machine registry key.
 * If the port settings contradict the installation mode, it shows an error box and sets
 * ConfigurationError.
 */
using Microsoft.Win32;
using System.Windows.Forms;
using XmlSigner.Properties;

namespace XmlSigner
{
    public static class Configuration
    {
        public static bool ConfigurationError { get; }
        public static bool SingleInstanceInstallation { get; }
        public static int PortRangeStart { get; }
        public static int PortRangeEnd { get; }
        public static bool ShutdownAfterEachSignature { get; }

        static Configuration()
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XmlSigner", false))
            {
                if (rk != null)
                {
                    // Missing values default to single-instance, no port range and no shutdown
                    // after signing; the same defaults apply when the key is absent.
                    SingleInstanceInstallation = (int)rk.GetValue(@"SinglePortInstallation", 1) == 1;
                    PortRangeStart = (int)rk.GetValue(@"PortRangeFrom", -1);
                    PortRangeEnd = (int)rk.GetValue(@"PortRangeTo", -1);
                    ShutdownAfterEachSignature = (int)rk.GetValue(@"ShutdownAfterEachSignature", -1) == 1;

                    // Single-instance mode must leave both range ends unset. Otherwise both ends
                    // must be set, the start must exceed PortManager.PORT_1235 and not exceed the
                    // end, and the range may span at most 32 ports, e.g. 2000 to 2031.
                    if (SingleInstanceInstallation && PortRangeStart != -1 && PortRangeEnd != -1 || !SingleInstanceInstallation && (PortRangeStart == -1 || PortRangeEnd == -1 || PortRangeStart <= Core.PortManager.PORT_1235 || PortRangeStart > PortRangeEnd || PortRangeEnd - PortRangeStart > 31))
                    {
                        _ = MessageBox.Show(Resources.PortManager_Wrong_Configuration, Resources.Program_Main_XmlSigner___error, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        ConfigurationError = true;
                    }

                    rk.Close();
                }
                else
                {
                    SingleInstanceInstallation = true;
                    PortRangeStart = -1;
                    PortRangeEnd = -1;
                    ShutdownAfterEachSignature = false;
                }
            }
        }
    }
}
