using System.Reflection;

namespace Microsoft.BingHighLevelUI
{
    internal static class Utils
    {
        /// <summary>
        /// The version of this program, sent in the report's "vr" field.
        /// </summary>
        public static string GetProductVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
