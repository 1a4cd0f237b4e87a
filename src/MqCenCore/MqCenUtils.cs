using System.Collections.Concurrent;
using System.Globalization;
using VNDBUtils;

namespace MqCenCore
{
    public static class MqCenUtils
    {
        public static string IfNull(object value)
        {
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// The value as a number; null and text that is not a number give 0.
        /// </summary>
        public static int IfNullL(object value)
        {
            int.TryParse(IfNull(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result);
            return result;
        }
    }

    /// <summary>
    /// Values shared by the whole process.
    /// </summary>
    public static class GlobalVariables
    {
        private static readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        public static string Get(string name)
        {
            return _values.TryGetValue(name, out object value) ? MqCenUtils.IfNull(value) : "";
        }

        public static void Set(string name, object value)
        {
            _values[name] = value;
        }
    }

    public static class Appraiser
    {
        /// <summary>
        /// What an unset link field reads as.
        /// </summary>
        public const int NO_MATCH_ID = 0;
    }

    public static class WebViewURL
    {
        /// <summary>
        /// The relative URL of a record's view page.
        /// </summary>
        public static string GetBaseURLForDtsRecord(VNProject project, int recID, int assetTypeID)
        {
            string url = "/Records/View/" + recID + "?project=" + (int)project.TemplateID;
            return assetTypeID > 0 ? url + "&assetType=" + assetTypeID : url;
        }
    }
}
