using System.Globalization;

namespace Microsoft.BingHighLevelUI
{
    internal static class MarketDetector
    {
        /// <summary>
        /// The user's UI culture in lower case, such as "en-us"; empty for the invariant culture.
        /// </summary>
        public static string GetOSMkt()
        {
            return CultureInfo.CurrentUICulture.Name.ToLowerInvariant();
        }
    }
}
