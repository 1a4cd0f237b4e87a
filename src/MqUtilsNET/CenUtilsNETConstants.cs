/*
 * Pattern for the timestamp at the start of each log line: 24-hour clock, year first.
 */
namespace MqUtilsNET
{
    public static class CenUtilsNETConstants
    {
        public const string DATETIME_OUTPUT_FORMAT = "yyyy-MM-dd HH:mm:ss";
    }
}
