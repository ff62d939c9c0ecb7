using System;
using System.Collections.Generic;
using System.Configuration;
using System.Windows.Forms;

namespace Microsoft.BingHighLevelUI
{
    /// <summary>
    /// Start of the front end, and the state that Json and PingHighLevelUI share: the settings, the
    /// market, the installed and default browsers and the flags reported for each browser.
    /// </summary>
    internal static class Program
    {
        public static string marketId;

        public static bool zeroExhaust;

        public static AppSettingsSection appSettings;

        /// <summary>
        /// "1" or "0" for the homepage (DHP) and search engine (DSP) of each browser: IE, MF, ME, GC.
        /// </summary>
        public static Dictionary<string, string> offerValuePing = new Dictionary<string, string>();

        public static string defaultBrowser;

        public static IntPtr queueObj = IntPtr.Zero;

        [STAThread]
        private static void Main()
        {
            appSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings;
            zeroExhaust = bool.Parse(appSettings.Settings["ZeroExhaust"].Value);

            SystemRequirement systemRequirement = new SystemRequirement();
            string browsers = systemRequirement.GetBrowsersInstalled();
            foreach (string browser in new[] { "IE", "MF", "ME", "GC" })
            {
                offerValuePing[browser + "DHP"] = offerValuePing[browser + "DSP"] = browsers.Contains(browser) ? "1" : "0";
            }

            defaultBrowser = systemRequirement.GetDefaultBrowser();

            new Json().LoadJson(MarketDetector.GetOSMkt());

            // Yes is "install now" with both boxes checked, No is "no thanks" with both unchecked.
            bool yes = MessageBox.Show(Json.TxtBingDHPCheckBox + Environment.NewLine + Json.TxtDSECheckBox, Json.Heading, MessageBoxButtons.YesNo) == DialogResult.Yes;

            // Offer 3 is homepage and search engine; no installer package runs, so both results are false.
            new PingHighLevelUI().SendPing(3, yes, yes, !yes, yes, false, false, null, null, null, false);
        }
    }
}
