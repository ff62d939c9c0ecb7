/*
 * Builds one pipe-delimited ping from the dialog choices, the install outcome, the installed
 * browsers and the app settings, and hands it to native queue functions in DispatchQueue.dll.
 * SendPing drives the flow: it reads the partner code, lets SetDefaultsResult update the option
 * fields, then asks GetResultType for the result type. GetResultType may keep the value
 * SetDefaultsResult left. These fields persist across calls on one object, and SendPing also
 * rewrites flags in the shared Program.offerValuePing dictionary. Nothing runs when
 * Program.zeroExhaust is true.
 */
using System;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace Microsoft.BingHighLevelUI
{
    public class PingHighLevelUI
    {
        private int packageInstallErrorCode;
        /// <summary>
        /// Starts at 6, which is sent when neither SetDefaultsResult nor GetResultType replaces it.
        /// It is not reset between SendPing calls on the same object.
        /// </summary>
        private int resultType = 6;
        /// <summary>
        /// The option fields become 1 or 0 from a checkbox and stay 2 while no offerValue has
        /// covered them.
        /// </summary>
        private int setHomepageOption = 2;
        private int setSearchEngineOption = 2;
        /// <summary>
        /// Used as the fallback when the PC setting's value is null. SendPing overwrites this field
        /// on every call, so later fallbacks use the last code read.
        /// </summary>
        private string partnerCode = "W000";
        private string pk = "CalnoNia";
        private int pingType = 1;
        private int TE = 40;
        private Assembly assembly = Assembly.GetExecutingAssembly();

        /// <summary>
        /// All of these calls take Program.queueObj except DispatchQueueData, which takes a sender
        /// name. SendPing calls them in this order: initialize, push, save, dispatch, then
        /// optionally clear.
        /// </summary>
        [DllImport("DispatchQueue.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool InitializeDispatchQueue(IntPtr pObj);

        [DllImport("DispatchQueue.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SaveDispatchQueue(IntPtr pObj);

        [DllImport("DispatchQueue.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PushToDispatchQueue(IntPtr pObj, [MarshalAs(UnmanagedType.LPWStr)]string pingData);

        [DllImport("DispatchQueue.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DispatchQueueData([MarshalAs(UnmanagedType.LPWStr)]string sender);

        [DllImport("DispatchQueue.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ClearDispatchQueue(IntPtr pObj);

        /// <summary>
        /// Any exception in the body is logged under "SendPing" and swallowed, so the caller cannot
        /// tell whether a ping was queued.
        /// </summary>
        public void SendPing(int offerValue, bool checkDhp, bool checkDse, bool lnkNoThanksVisited, bool btnInstallNowClicked, bool msiInstallResult, bool uniwinInstallResult, string errorType, string errorCode, string exceptionMethodName, bool btnLetMeCheckClicked)
        {
            if (!Program.zeroExhaust)
            {
                string pingMessage = string.Empty;
                string operatingSystem = string.Empty;
                string homePageValue = string.Empty;
                string setHomepage = string.Empty;
                string setDefaultSearchEngine = string.Empty;

                try
                {
                    // An empty return from a caught lookup error leaves the "is" field without a
                    // code.
                    partnerCode = this.GetMachineIdAndPartnerCode("PartnerCode");

                    // A missing HomePageRedirect setting throws, and the outer catch then skips
                    // the ping. Any value other than Bing, MSNews or MSN, compared
                    // case-insensitively, leaves hp empty.
                    string method = Program.appSettings.Settings["HomePageRedirect"].Value;

                    if (method.ToUpper(CultureInfo.InvariantCulture).Equals("BING"))
                    {
                        homePageValue = "Bing";
                    }
                    else if (method.ToUpper(CultureInfo.InvariantCulture).Equals("MSNEWS"))
                    {
                        homePageValue = "MicrosoftNews";
                    }
                    else if (method.ToUpper(CultureInfo.InvariantCulture).Equals("MSN"))
                    {
                        homePageValue = "MSN";
                    }

                    // SetDefaultsResult must run before GetResultType. It sets resultType to 1
                    // after a No thanks visit, and GetResultType keeps that value unless the MSI
                    // install succeeded or a known error is passed.
                    this.SetDefaultsResult(offerValue, checkDhp, checkDse, lnkNoThanksVisited, btnInstallNowClicked, uniwinInstallResult);
                    this.packageInstallErrorCode = msiInstallResult ? 1 : 0;

                    this.resultType = this.GetResultType(checkDhp, checkDse, lnkNoThanksVisited, msiInstallResult, uniwinInstallResult, errorType);

                    SystemRequirement systemRequirement = new SystemRequirement();
                    string browsers = systemRequirement.GetBrowsersInstalled();

                    // Flag building has its own catch. A missing dictionary key here only empties
                    // hd and sd, and the ping is still built and sent.
                    try
                    {
                        // Only result types 1, 2 and 6 report per-browser flags; the other types
                        // send empty hd and sd fields.
                        if (this.resultType == 1 || this.resultType == 2 || this.resultType == 6)
                        {
                            // A cleared checkbox turns each "1" flag into "0" in the shared
                            // dictionary itself, so the change outlives this call.
                            if (!checkDhp)
                            {
                                if (Program.offerValuePing["IEDHP"] == "1")
                                {
                                    Program.offerValuePing["IEDHP"] = "0";
                                }

                                if (Program.offerValuePing["MFDHP"] == "1")
                                {
                                    Program.offerValuePing["MFDHP"] = "0";
                                }

                                if (Program.offerValuePing["MEDHP"] == "1")
                                {
                                    Program.offerValuePing["MEDHP"] = "0";
                                }

                                if (Program.offerValuePing["GCDHP"] == "1")
                                {
                                    Program.offerValuePing["GCDHP"] = "0";
                                }
                            }

                            if (!checkDse)
                            {
                                if (Program.offerValuePing["IEDSP"] == "1")
                                {
                                    Program.offerValuePing["IEDSP"] = "0";
                                }

                                if (Program.offerValuePing["MFDSP"] == "1")
                                {
                                    Program.offerValuePing["MFDSP"] = "0";
                                }

                                if (Program.offerValuePing["MEDSP"] == "1")
                                {
                                    Program.offerValuePing["MEDSP"] = "0";
                                }

                                if (Program.offerValuePing["GCDSP"] == "1")
                                {
                                    Program.offerValuePing["GCDSP"] = "0";
                                }
                            }

                            // Contains is a substring test on the browser text. Fields follow the
                            // order IE, MF, ME, GC, and each takes a trailing comma except GC. For
                            // example, IE and ME present with IEDHP "1" and MEDHP "0" give
                            // "IE1,ME0,", and the else branch trims this to "IE1,ME0". When no
                            // browser matches, both strings stay empty.
                            if (browsers.Contains("IE"))
                            {
                                setHomepage = "IE" + Program.offerValuePing["IEDHP"] + ",";

                                setDefaultSearchEngine = "IE" + Program.offerValuePing["IEDSP"] + ",";
                            }

                            if (browsers.Contains("MF"))
                            {
                                setHomepage = setHomepage + "MF" + Program.offerValuePing["MFDHP"] + ",";

                                setDefaultSearchEngine = setDefaultSearchEngine + "MF" + Program.offerValuePing["MFDSP"] + ",";
                            }

                            if (browsers.Contains("ME"))
                            {
                                setHomepage = setHomepage + "ME" + Program.offerValuePing["MEDHP"] + ",";

                                setDefaultSearchEngine = setDefaultSearchEngine + "ME" + Program.offerValuePing["MEDSP"] + ",";
                            }

                            if (browsers.Contains("GC"))
                            {
                                setHomepage = setHomepage + "GC" + Program.offerValuePing["GCDHP"];

                                setDefaultSearchEngine = setDefaultSearchEngine + "GC" + Program.offerValuePing["GCDSP"];
                            }
                            else
                            {
                                setHomepage = setHomepage.TrimEnd(',');

                                setDefaultSearchEngine = setDefaultSearchEngine.TrimEnd(',');
                            }
                        }
                        else
                        {
                            setHomepage = setDefaultSearchEngine = string.Empty;
                        }
                    }
                    catch (Exception ex)
                    {
                        setHomepage = setDefaultSearchEngine = string.Empty;
                        Logs.WriteLogFile("SendPing" + "\t" + ex.Message + "\t" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture));
                    }

                    string version = Utils.GetProductVersion();
                    string globalizationUserLocation = MarketDetector.GetOSMkt();

                    // Two-letter prefixes mark pipe-separated fields. For example:
                    // "&TE=40&TV=isW000|pkCalnoNia|tm<market>|hd<flags>|sd<flags>|hp<homepage>|db<browser>|rt2|vr<version>|pt1".
                    pingMessage = "&TE=" + TE.ToString(CultureInfo.InvariantCulture) + "&TV=is" + partnerCode + "|pk" + pk + "|tm" + globalizationUserLocation + "|hd" + setHomepage + "|sd" + setDefaultSearchEngine + "|hp" + homePageValue + "|db" + Program.defaultBrowser + "|rt" + this.resultType.ToString(CultureInfo.InvariantCulture) + "|vr" + version + "|pt" + this.pingType.ToString(CultureInfo.InvariantCulture);

                    // If initialization fails, the message is neither pushed nor saved, but
                    // DispatchQueueData is still called.
                    if (InitializeDispatchQueue(Program.queueObj))
                    {
                        PushToDispatchQueue(Program.queueObj, pingMessage);
                        SaveDispatchQueue(Program.queueObj);
                    }

                    DispatchQueueData("CalnoNia");
                    // Blocks the calling thread for one second between the dispatch and the clear.
                    // Result types 2, 4 and 5 skip the clear.
                    Thread.Sleep(1000);
                    if (this.resultType == 1 || this.resultType == 3 || this.resultType == 6)
                    {
                        ClearDispatchQueue(Program.queueObj);
                    }
                }
                catch (WebException ex)
                {
                    Logs.WriteLogFile("SendPing" + "\t" + ex.Message + "\t" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture));
                }
                catch (ArgumentException ex)
                {
                    Logs.WriteLogFile("SendPing" + "\t" + ex.Message + "\t" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    Logs.WriteLogFile("SendPing" + "\t" + ex.Message + "\t" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Only "MachineID" and "PartnerCode" are handled; any other name returns an empty string.
        /// The listed exception types return an empty string without logging. Any other exception
        /// is logged under "SetMachineIdAndPartnerCode" and rethrown.
        /// </summary>
        public string GetMachineIdAndPartnerCode(string keyName)
        {
            string valueFromRegistry = string.Empty;

            try
            {
                if (keyName == "MachineID")
                {
                    // Opens the key under the current user with write access; when the key is
                    // absent, the result stays empty.
                    RegistryKey regKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Dispatcher", true);

                    if (regKey != null)
                    {
                        try
                        {
                            // GetValue returns null for a missing value, and ToString on it
                            // throws. The last catch logs and rethrows that exception, and the key
                            // is closed either way.
                            valueFromRegistry = regKey.GetValue(keyName).ToString();
                        }
                        finally
                        {
                            regKey.Close();
                        }
                    }
                }
                else if (keyName == "PartnerCode")
                {
                    // The ?? operator covers a PC entry whose value is null. A missing PC entry
                    // makes the indexer return null, so .Value throws, and that exception is
                    // logged and rethrown.
                    valueFromRegistry = Program.appSettings.Settings["PC"].Value ?? this.partnerCode;
                }

                return valueFromRegistry;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
            catch (System.ObjectDisposedException)
            {
                return string.Empty;
            }
            catch (SecurityException)
            {
                return string.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                return string.Empty;
            }
            catch (System.IO.IOException)
            {
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logs.WriteLogFile("SetMachineIdAndPartnerCode" + "\t" + ex.Message + "\t" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture));
                throw;
            }
        }

        /// <summary>
        /// offerValue picks the options in play: 1 is the search engine, 2 the homepage, 3 both,
        /// and any other value changes neither. Each picked option becomes 1 or 0 from its
        /// checkbox.
        /// </summary>
        private void SetDefaultsResult(int offerValue, bool checkDhp, bool checkDse, bool lnkNoThanksVisited, bool btnInstallNowClicked, bool uniwinInstallResult)
        {
            try
            {
                // A No thanks visit applies the same mapping and also sets resultType to 1. For
                // example, offerValue 3 with checkDhp true and checkDse false gives
                // setHomepageOption 1, setSearchEngineOption 0 and resultType 1.
                if (lnkNoThanksVisited)
                {
                    // during NoThanks click checkbox values will retain
                    this.setHomepageOption = (offerValue == 2 || offerValue == 3) ? checkDhp ? 1 : 0 : this.setHomepageOption;
                    this.setSearchEngineOption = (offerValue == 1 || offerValue == 3) ? checkDse ? 1 : 0 : this.setSearchEngineOption;
                    this.resultType = 1;
                }
                else
                {
                    if (offerValue == 1)
                    {
                        this.setSearchEngineOption = checkDse ? 1 : 0;
                    }
                    else if (offerValue == 2)
                    {
                        this.setHomepageOption = checkDhp ? 1 : 0;
                    }
                    else if (offerValue == 3)
                    {
                        this.setHomepageOption = checkDhp ? 1 : 0;
                        this.setSearchEngineOption = checkDse ? 1 : 0;
                    }
                }
            }
            catch (ArgumentException ex)
            {
                Logs.WriteLogFile("SetDefaultsResult" + "\t" + ex.Message + "\t" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Updates and returns the shared resultType field. A successful MSI install gives 2
        /// whatever the error is. Otherwise "OutOfMemory" or "Incompatible" gives 3,
        /// "AlreadyInstalled" gives 4 and "InstanceError" gives 5. A null or other error leaves the
        /// field as it was, for example 1 after No thanks or 6 on a fresh object.
        /// </summary>
        public int GetResultType(bool checkDhp, bool checkDse, bool lnkNoThanksVisited, bool msiInstalled, bool uniwinInstalled, string error)
        {
            global::CalnoNia.CalnoNia calnoNia = new global::CalnoNia.CalnoNia();

            if (msiInstalled == true)
            {
                this.resultType = 2;
            }
            else
            {
                if (error != null)
                {
                    if (error == "OutOfMemory" || error == "Incompatible")
                    {
                        this.resultType = 3;
                    }
                    else if (error == "AlreadyInstalled")
                    {
                        this.resultType = 4;
                    }
                    else if (error == "InstanceError")
                    {
                        this.resultType = 5;
                    }
                }
            }

            return this.resultType;
        }
    }
}
