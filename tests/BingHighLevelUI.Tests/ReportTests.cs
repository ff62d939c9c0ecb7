/*
 * Runs PingHighLevelUI.SendPing end to end and checks the report text written to
 * DispatchQueue.sent and what is left in DispatchQueue.dat. The constructor gives each test a
 * fresh working directory and a fr-FR UI culture. It also sets known Program statics and registers
 * only the IE and GC browser keys, so the report text is fixed apart from the version. Dispose
 * restores the culture and working directory and removes the keys. It does not reset Program's
 * statics.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.BingHighLevelUI;
using Microsoft.Win32;
using Xunit;

namespace BingHighLevelUI.Tests
{
    /// <summary>
    /// SendPing through the DispatchQueue stand-in (stubs/DispatchQueue), which queues in
    /// DispatchQueue.dat and delivers to DispatchQueue.sent in the working directory.
    /// </summary>
    public class ReportTests : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly CultureInfo previousCulture = Thread.CurrentThread.CurrentUICulture;
        /// <summary>
        /// The report ends with the assembly version, so the expected text is built from it rather
        /// than written out in full.
        /// </summary>
        private readonly string version = typeof(PingHighLevelUI).Assembly.GetName().Version.ToString();

        public ReportTests()
        {
            FrontEndTests.UseProgramBaseDirectory();
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The tm field in the expected report reads fr-fr, following this culture.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");

            Program.zeroExhaust = false;
            Program.appSettings = new AppSettingsSection();
            Program.appSettings.Settings.Add("PC", "W042");
            Program.appSettings.Settings.Add("HomePageRedirect", "msn");
            Program.defaultBrowser = "GC";
            // These flags feed the hd and sd fields. With only IE and GC installed, IEDHP 1 and
            // GCDHP 1 give hdIE1,GC1, while IEDSP 0 and GCDSP 1 give sdIE0,GC1. The MF and ME
            // entries do not appear because those browsers have no key.
            Program.offerValuePing = new Dictionary<string, string>
            {
                { "IEDHP", "1" }, { "MFDHP", "0" }, { "MEDHP", "0" }, { "GCDHP", "1" },
                { "IEDSP", "0" }, { "MFDSP", "0" }, { "MEDSP", "0" }, { "GCDSP", "1" },
            };

            Registry.LocalMachine.DeleteSubKeyTree(FrontEndTests.BrowsersKey, false);
            Registry.LocalMachine.CreateSubKey(FrontEndTests.BrowsersKey + "\\IEXPLORE.EXE").Close();
            Registry.LocalMachine.CreateSubKey(FrontEndTests.BrowsersKey + "\\Google Chrome").Close();
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(FrontEndTests.BrowsersKey, false);
            Thread.CurrentThread.CurrentUICulture = previousCulture;
            Environment.CurrentDirectory = previousDirectory;
        }

        private static string Sent()
        {
            // A missing file means nothing was delivered, and it reads as the empty string.
            return File.Exists("DispatchQueue.sent") ? File.ReadAllText("DispatchQueue.sent") : string.Empty;
        }

        [Fact]
        public void InstallNowSendsTheReport()
        {
            new PingHighLevelUI().SendPing(3, true, true, false, true, false, false, null, null, null, false);

            // rt6 is what GetResultType gives for this flag set with no error. The empty queue
            // shows the report was delivered and not kept.
            Assert.Equal("CalnoNia\t&TE=40&TV=isW042|pkCalnoNia|tmfr-fr|hdIE1,GC1|sdIE0,GC1|hpMSN|dbGC|rt6|vr" + version + "|pt1\n", Sent());
            Assert.Equal(string.Empty, File.ReadAllText("DispatchQueue.dat"));
        }

        [Fact]
        public void ReportRulesAndErrorPaths()
        {
            // zeroExhaust: nothing is built or sent.
            Program.zeroExhaust = true;
            new PingHighLevelUI().SendPing(3, true, true, false, true, false, false, null, null, null, false);
            Assert.Equal(string.Empty, Sent());
            Program.zeroExhaust = false;

            // No thanks with both boxes unchecked zeroes the shared flags and clears the queue.
            new PingHighLevelUI().SendPing(3, false, false, true, false, false, false, null, null, null, false);
            // The flags in Program.offerValuePing are changed in place, so the later calls in this
            // test also start from zero.
            Assert.Contains("|hdIE0,GC0|sdIE0,GC0|hpMSN|dbGC|rt1|", Sent());
            Assert.Equal("0", Program.offerValuePing["GCDSP"]);
            Assert.Equal(string.Empty, File.ReadAllText("DispatchQueue.dat"));

            // A successful install keeps the saved report in the queue.
            new PingHighLevelUI().SendPing(3, true, true, false, true, true, false, null, null, null, false);
            // Here the msiInstalled argument is true, which GetResultType maps to 2.
            Assert.Contains("|rt2|", File.ReadAllText("DispatchQueue.dat"));

            // Without the PC setting the failure is logged and nothing more is sent.
            Program.appSettings.Settings.Remove("PC");
            File.Delete("DispatchQueue.sent");
            File.Delete(FrontEndTests.TodaysLogFile());
            new PingHighLevelUI().SendPing(3, true, true, false, true, false, false, null, null, null, false);
            Assert.Equal(string.Empty, Sent());
            // With PC removed, SendPing catches the null reference and logs it under its tag
            // instead of throwing to the test.
            Assert.Contains("SendPing\tObject reference not set", File.ReadAllText(FrontEndTests.TodaysLogFile()));
        }
    }
}
