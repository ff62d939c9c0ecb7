/*
 * Loads the localized interface text for one market from BWCUI.json in the application's base
 * directory into static properties that the rest of the program reads. LoadJson is an instance
 * method but writes only static state, so a call on any instance replaces the strings for the
 * whole process. It also records the market it actually used in Program.marketId. A missing file
 * or malformed JSON is logged and leaves earlier strings in place, but the two privacy-policy
 * lists have already been replaced with empty lists by then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Microsoft.BingHighLevelUI
{
    /// <summary>
    /// The properties have no initializers, so every string stays null and UiType stays 0 until a
    /// LoadJson call reaches the assignments.
    /// </summary>
    internal class Json
    {
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetUserPreferredUILanguages(uint dwFlags, out uint pulNumLanguages, StringBuilder pwszLanguagesBuffer, ref uint pcchLanguagesBuffer);

        public static String Heading { get; set; }

        public static String TxtNothanks { get; set; }

        public static String TxtInstallNow { get; set; }

        public static String TxtMSNDHPCheckBox { get; set; }

        public static String TxtBingDHPCheckBox { get; set; }

        public static String TxtMSNewsDHPCheckBox { get; set; }

        public static String TxtDSECheckBox { get; set; }

        public static List<String> MSAPrivacyPolicyList { get; set; }

        public static String TxtThanks { get; set; }
        public static String TxtOk { get; set; }

        public static String TxtProgress { get; set; }

        public static String TxtProgressSpeedInfo { get; set; }

        public static String TxtProgressCompleted { get; set; }

        public static String TxtFinishInstall { get; set; }

        public static String TxtDirectToNewBrowser { get; set; }

        public static String MemoryError { get; set; }

        public static String OsError { get; set; }

        public static String BtnClose { get; set; }

        public static int UiType { get; set; }

        public static String InstanceError { get; set; }

        public static String AlreadyInstalledError { get; set; }

        public static String MSIInstallationFailedError { get; set; }

        // AppError
        public static String TxtOops { get; set; }

        public static String BtnLetMeCheck { get; set; }

        public static String BtnGotIt { get; set; }

        public static List<String> MSAPrivacyPolicyNoDefaultsSet { get; set; }

        public static String TxtAppliesTo { get; set; }

        public static String TxtIE { get; set; }

        public static String TxtME { get; set; }

        public static String TxtMF { get; set; }

        public static String TxtGC { get; set; }

        public static String TxtAnd { get; set; }

        public static String TxtTryAgain { get; set; }

        public static String BtnNoThanksLocationOffer { get; set; }

        public static String BtnNoThanksLocationNoOffer { get; set; }

        /// <summary>
        /// Every key read below must exist under the chosen market. A missing key gives a null
        /// token, and ToString on it throws NullReferenceException. That exception is not caught
        /// here, so it reaches the caller after some properties are already set.
        /// </summary>
        public void LoadJson(String marketID)
        {
            try
            {
                // The lists are recreated before the file is read. Repeated calls therefore do not
                // append to earlier entries, and a failed load leaves the lists empty rather than
                // null.
                MSAPrivacyPolicyList = new List<String>();
                MSAPrivacyPolicyNoDefaultsSet = new List<String>();

                // File.ReadAllText throws FileNotFoundException when the file is absent, and
                // JObject.Parse throws JsonReaderException on text it cannot read. The two catch
                // blocks at the end handle both.
                var json = JObject.Parse(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "BWCUI.json"));

                // Falls back to "en-us" when the requested market is null, empty or not a
                // top-level key. For example, a "fr-ca" request with no "fr-ca" object gives
                // "en-us". The fallback key is not checked, so the file needs an "en-us" object.
                if (!string.IsNullOrEmpty(marketID))
                {
                    if (json[marketID] == null)
                    {
                        marketID = "en-us";
                    }
                }
                else
                {
                    marketID = "en-us";
                }

                // Stores the resolved key, not the requested one, so after a fallback other code
                // sees "en-us".
                Program.marketId = marketID;

                if (json != null)
                {
                    TxtThanks = json[marketID]["txtThanks"].ToString();
                    Heading = json[marketID]["heading"].ToString();
                    TxtNothanks = json[marketID]["txtNothanks"].ToString();
                    TxtInstallNow = json[marketID]["txtInstallNow"].ToString();
                    TxtMSNDHPCheckBox = json[marketID]["txtMSNDHPCheckBox"].ToString();
                    TxtBingDHPCheckBox = json[marketID]["txtBingDHPCheckBox"].ToString();
                    TxtMSNewsDHPCheckBox = json[marketID]["txtMSNewsDHPCheckBox"].ToString();
                    TxtDSECheckBox = json[marketID]["txtDSECheckBox"].ToString();

                    TxtAppliesTo = json[marketID]["txtAppliesTo"].ToString();
                    TxtIE = json[marketID]["txtIE"].ToString();
                    TxtME = json[marketID]["txtME"].ToString();
                    TxtMF = json[marketID]["txtMF"].ToString();
                    TxtGC = json[marketID]["txtGC"].ToString();
                    TxtAnd = json[marketID]["txtAnd"].ToString();

                    // The cast expects msaPrivacyPolicy to be a JSON array. String elements come
                    // out of ToString as plain text without quotes, and they are added in file
                    // order.
                    var msaPrivacyPolicy = (JArray)json[marketID]["msaPrivacyPolicy"];

                    for (var i = 0; i < msaPrivacyPolicy.Count; i++)
                    {
                        MSAPrivacyPolicyList.Add(json[marketID]["msaPrivacyPolicy"][i].ToString());
                    }

                    var msaPrivacyPolicyNoDefaultsSet = (JArray)json[marketID]["msaPrivacyPolicyNoDefaultsSet"];

                    for (var i = 0; i < msaPrivacyPolicyNoDefaultsSet.Count; i++)
                    {
                        MSAPrivacyPolicyNoDefaultsSet.Add(json[marketID]["msaPrivacyPolicyNoDefaultsSet"][i].ToString());
                    }

                    TxtOk = json[marketID]["txtOk"].ToString();
                    TxtProgress = json[marketID]["txtProgress"].ToString();
                    TxtProgressSpeedInfo = json[marketID]["txtProgressSpeedInfo"].ToString();
                    // The JSON key names do not always match the property names
                    // ("txtProgressBarCompletetion" here, "msiInstallionFailedError" below).
                    // Renaming a property must not change the key.
                    TxtProgressCompleted = json[marketID]["txtProgressBarCompletetion"].ToString();
                    TxtFinishInstall = json[marketID]["txtFinishInstall"].ToString();
                    TxtDirectToNewBrowser = json[marketID]["txtDirectToNewBrowser"].ToString();
                    MemoryError = json[marketID]["memoryError"].ToString();
                    OsError = json[marketID]["osError"].ToString();
                    InstanceError = json[marketID]["instanceError"].ToString();
                    AlreadyInstalledError = json[marketID]["alreadyInstalledError"].ToString();
                    MSIInstallationFailedError = json[marketID]["msiInstallionFailedError"].ToString();
                    BtnClose = json[marketID]["btnClose"].ToString();
                    // Convert.ToInt32 goes through the token's IConvertible with the invariant
                    // culture, so either 2 or "2" in the file gives 2.
                    UiType = Convert.ToInt32(json[marketID]["type"], CultureInfo.InvariantCulture);
                    TxtOops = json[marketID]["txtOops"].ToString();
                    BtnLetMeCheck = json[marketID]["btnLetMeCheck"].ToString();
                    BtnGotIt = json[marketID]["btnGotIt"].ToString();
                    TxtTryAgain = json[marketID]["txtTryAgain"].ToString();
                    BtnNoThanksLocationOffer = json[marketID]["btnNoThanksLocationOffer"].ToString();
                    BtnNoThanksLocationNoOffer = json[marketID]["btnNoThanksLocationNoOffer"].ToString();
                }
            }
            catch (FileNotFoundException ex)
            {
                // Only these two failures are caught. Each is logged as "LoadJsonClass", a tab,
                // the message, a tab and a day/month/two-digit-year timestamp with milliseconds,
                // and the method then returns normally.
                Logs.WriteLogFile("LoadJsonClass" + "\t" + ex.Message + "\t" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture));
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                Logs.WriteLogFile("LoadJsonClass" + "\t" + ex.Message + "\t" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture));
            }
        }
    }
}
