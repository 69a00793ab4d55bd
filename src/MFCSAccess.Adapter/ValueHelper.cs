using System;

namespace MFCSAccess.Adapter
{
    public class ValueHelper
    {
        // helper function
        public static object FixValue(object value)
        {
            if (value == null)
            {
                return null;
            }

            // if the value looks like plus or minus infinity we set it to null
            if (value is double d)
            {
                // Double.MaxValue and Double.MinValue count as infinities and become null; NaN and
                // non-double values pass through unchanged.
                if (Double.IsInfinity(d) || Double.MaxValue == d || Double.MinValue == d)
                {
                    return null;
                }

                return value;
            }
            else
            {
                return value;
            }
        }
    }
}
