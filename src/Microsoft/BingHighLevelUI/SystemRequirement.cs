using System;
using Microsoft.Win32;

namespace Microsoft.BingHighLevelUI
{
    /// <summary>
    /// Reads the installed and the default browsers from the registry as the two-letter codes that
    /// the report uses: IE, MF (Firefox), ME (Edge) and GC (Chrome).
    /// </summary>
    public class SystemRequirement
    {
        /// <summary>
        /// The codes of the browsers registered under StartMenuInternet, joined by commas in the
        /// order IE, MF, ME, GC; empty when the key is absent.
        /// </summary>
        public string GetBrowsersInstalled()
        {
            string[] names = { "IEXPLORE.EXE", "FIREFOX.EXE", "Microsoft Edge", "Google Chrome" };
            string[] codes = { "IE", "MF", "ME", "GC" };
            string browsers = string.Empty;

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Clients\\StartMenuInternet");

            if (regKey != null)
            {
                string[] subKeyNames = regKey.GetSubKeyNames();
                regKey.Close();

                for (int i = 0; i < names.Length; i++)
                {
                    // Key names are compared ignoring case, as the registry does.
                    if (Array.Exists(subKeyNames, name => string.Equals(name, names[i], StringComparison.OrdinalIgnoreCase)))
                    {
                        browsers = browsers + codes[i] + ",";
                    }
                }
            }

            return browsers.TrimEnd(',');
        }

        /// <summary>
        /// The code of the browser whose ProgId the user chose for http links; empty otherwise.
        /// </summary>
        public string GetDefaultBrowser()
        {
            string progId = string.Empty;

            RegistryKey regKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice");

            if (regKey != null)
            {
                progId = Convert.ToString(regKey.GetValue("ProgId"));
                regKey.Close();
            }

            if (progId.Equals("IE.HTTP", StringComparison.OrdinalIgnoreCase))
            {
                return "IE";
            }
            else if (progId.StartsWith("FirefoxURL", StringComparison.OrdinalIgnoreCase))
            {
                return "MF";
            }
            else if (progId.Equals("MSEdgeHTM", StringComparison.OrdinalIgnoreCase))
            {
                return "ME";
            }
            else if (progId.Equals("ChromeHTML", StringComparison.OrdinalIgnoreCase))
            {
                return "GC";
            }

            return string.Empty;
        }
    }
}
