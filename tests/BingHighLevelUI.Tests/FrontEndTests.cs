/*
 * Covers the front end's helpers. Json.LoadJson reads market text from BWCUI.json in the domain
 * base directory. PingHighLevelUI maps install outcomes and reads the machine id and partner code.
 * SystemRequirement reads the installed and default browsers from the registry. The tests write
 * real keys under HKLM and HKCU and remove them in finally blocks, so the run needs rights to
 * write HKLM. Tests that check the log delete today's log file first, so they match only their own
 * lines.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.BingHighLevelUI;
using Microsoft.Win32;
using Xunit;

// The tests share Program's static fields, the registry, BWCUI.json and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BingHighLevelUI.Tests
{
    public class FrontEndTests
    {
        /// <summary>
        /// ReportTests seeds the same key with its own browser entries.
        /// </summary>
        internal const string BrowsersKey = "SOFTWARE\\Clients\\StartMenuInternet";
        private const string UserChoiceKey = "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice";

        public FrontEndTests()
        {
            UseProgramBaseDirectory();
        }

        /// <summary>
        /// The test host gives the test domain a base directory without the trailing separator that
        /// the program's own domain has, and LoadJson and Logs append file names to it.
        /// </summary>
        internal static void UseProgramBaseDirectory()
        {
            // The property is non-public, so it is reached through reflection.
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            // The check keeps repeated calls, one per test constructor, from adding a second
            // separator.
            if (!setup.ApplicationBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                setup.ApplicationBase += Path.DirectorySeparatorChar;
            }
        }

        internal static string TodaysLogFile()
        {
            // The date part is day, month and two-digit year, formatted with the invariant
            // culture, so the name matches the file the program writes on the same day.
            return AppDomain.CurrentDomain.BaseDirectory + @"\Log\" + "BingWallPaper_Log_" + DateTime.Now.ToString("ddMMyy", CultureInfo.InvariantCulture) + ".log";
        }

        [Fact]
        public void LoadJsonReadsTheMarketsText()
        {
            // LoadJson stores the market in Program.marketId and fills Json's static properties,
            // so these asserts read statics rather than the new instance.
            new Json().LoadJson("fr-fr");

            Assert.Equal("fr-fr", Program.marketId);
            Assert.Equal("Tirez le meilleur de votre navigateur", Json.Heading);
            Assert.Equal("Installation terminée", Json.TxtProgressCompleted);
            Assert.Equal(3, Json.MSAPrivacyPolicyList.Count);
            Assert.Equal(1, Json.UiType);
        }

        [Theory]
        [InlineData("FR-FR")]
        [InlineData("")]
        public void LoadJsonFallsBackToEnUs(string market)
        {
            // An upper-case code falls back just like the empty string, so the market lookup does
            // not ignore case.
            new Json().LoadJson(market);

            Assert.Equal("en-us", Program.marketId);
            Assert.Equal("Get more from your browser", Json.Heading);
        }

        [Fact]
        public void MissingJsonFileIsLogged()
        {
            File.Delete(TodaysLogFile());
            string file = AppDomain.CurrentDomain.BaseDirectory + "BWCUI.json";
            // The file is moved aside rather than deleted, and the finally block puts it back even
            // if LoadJson throws, so later tests still find it.
            File.Move(file, file + ".away");
            try
            {
                new Json().LoadJson("en-us");
            }
            finally
            {
                File.Move(file + ".away", file);
            }

            // The log line is the method tag, a tab, then the exception message.
            Assert.Contains("LoadJsonClass\tCould not find file", File.ReadAllText(TodaysLogFile()));
        }

        [Theory]
        [InlineData(true, "InstanceError", 2)]
        [InlineData(false, "OutOfMemory", 3)]
        [InlineData(false, "AlreadyInstalled", 4)]
        [InlineData(false, "InstanceError", 5)]
        [InlineData(false, "Other", 6)]
        [InlineData(false, null, 6)]
        public void GetResultTypeMapsTheInstallOutcome(bool msiInstalled, string error, int expected)
        {
            // With the first three flags fixed, a true msiInstalled gives 2 whatever the error.
            // Otherwise the error text picks 3, 4 or 5, and any other text or null gives 6.
            Assert.Equal(expected, new PingHighLevelUI().GetResultType(true, true, false, msiInstalled, false, error));
        }

        [Fact]
        public void GetMachineIdAndPartnerCodeReadsRegistryAndSettings()
        {
            File.Delete(TodaysLogFile());
            Program.appSettings = new AppSettingsSection();
            Program.appSettings.Settings.Add("PC", "W042");
            // The key is created empty, so the first lookup finds the key but no MachineID value.
            Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Dispatcher").Close();
            PingHighLevelUI ping = new PingHighLevelUI();
            try
            {
                // A missing MachineID value is logged and rethrown.
                Assert.Throws<NullReferenceException>(() => ping.GetMachineIdAndPartnerCode("MachineID"));

                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Dispatcher"))
                {
                    regKey.SetValue("MachineID", "machine-7");
                }
                Assert.Equal("machine-7", ping.GetMachineIdAndPartnerCode("MachineID"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Dispatcher");
            }

            // PartnerCode comes from the PC app setting, not the registry, so it still works after
            // the key tree is deleted. Any other name gives the empty string.
            Assert.Equal("W042", ping.GetMachineIdAndPartnerCode("PartnerCode"));
            Assert.Equal(string.Empty, ping.GetMachineIdAndPartnerCode("Other"));
            Assert.Contains("SetMachineIdAndPartnerCode", File.ReadAllText(TodaysLogFile()));
        }

        [Fact]
        public void GetBrowsersInstalledListsKnownBrowsersInOrder()
        {
            // Passing false lets the delete succeed when the key is absent; with no key the list
            // is empty.
            Registry.LocalMachine.DeleteSubKeyTree(BrowsersKey, false);
            Assert.Equal(string.Empty, new SystemRequirement().GetBrowsersInstalled());

            try
            {
                foreach (string name in new[] { "Google Chrome", "Other", "IEXPLORE.EXE" })
                {
                    Registry.LocalMachine.CreateSubKey(BrowsersKey + "\\" + name).Close();
                }

                // The creation order is ignored: the result always lists IE before GC, and the
                // unknown "Other" subkey is dropped.
                Assert.Equal("IE,GC", new SystemRequirement().GetBrowsersInstalled());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(BrowsersKey, false);
            }
        }

        [Theory]
        [InlineData("ChromeHTML", "GC")]
        [InlineData("FirefoxURL-308046B0AF4A39CB", "MF")]
        [InlineData("SomeOtherHTML", "")]
        [InlineData(null, "")]
        public void GetDefaultBrowserMapsTheProgId(string progId, string expected)
        {
            Registry.CurrentUser.DeleteSubKeyTree(UserChoiceKey, false);
            try
            {
                // A null progId leaves the UserChoice key missing entirely, covering the
                // absent-key path as well as an unknown ProgId.
                if (progId != null)
                {
                    RegistryKey regKey = Registry.CurrentUser.CreateSubKey(UserChoiceKey);
                    regKey.SetValue("ProgId", progId);
                    regKey.Close();
                }

                Assert.Equal(expected, new SystemRequirement().GetDefaultBrowser());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(UserChoiceKey, false);
            }
        }
    }
}
