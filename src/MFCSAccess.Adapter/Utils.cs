/*
 * Converts between Unix seconds and UTC DateTime values and joins an exception chain's messages
 * into one string.
 */
using System;

namespace MFCSAccess.Adapter
{
    internal static class Utils
    {
        // Returns an UTC DateTime.
        public static DateTime UnixTimeToManagedTime(long timeUnix)
        {
            // Negative times map to tick 0 in UTC rather than to a date before 1970.
            if(timeUnix < 0)
            {
                return new DateTime(0, DateTimeKind.Utc);
            }

            var unixOriginUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // For example, 86400 gives 1970-01-02 00:00 UTC.
            return unixOriginUtc.AddTicks(timeUnix * TimeSpan.TicksPerSecond);
        }

        public static long ManagedTimeToUnixTime(DateTime timeManaged)
        {
            // Tick 0 and MaxValue both give -1, which UnixTimeToManagedTime turns back into tick
            // 0.
            if(timeManaged.Ticks <= 0 || timeManaged == DateTime.MaxValue)
            {
                return -1L;
            }
            // timeManaged needs to be in UTC.
            var timeManagedUtc = timeManaged.ToUniversalTime();
            var unixOriginUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Integer division drops any fraction of a second, and dates before 1970 come out
            // negative.
            return (timeManagedUtc - unixOriginUtc).Ticks / TimeSpan.TicksPerSecond;
        }

        public static string ExpandInnerExceptions(Exception exception)
        {
            // Messages go outermost first, one per line, so outer "A" with inner "B" gives "A\nB".
            var result = exception.Message;
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
                result += "\n";
                result += exception.Message;
            }
            return result;
        }
    }
}
