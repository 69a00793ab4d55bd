using System.Diagnostics;

namespace MFCSAccess.Adapter
{
    /// <summary>
    /// Provides methods for converting time stamps
    /// </summary>
    public class ElapsedTimeHelper
    {
        // diagnostic
        public static double TicksToMilliseconds(long elapsedTicks)
        {
            // The double cast avoids integer division; 25000 ticks at 10 MHz gives 2.5 ms.
            return (elapsedTicks / (double)Stopwatch.Frequency) * 1000.0;
        }
    }
}
