/*
 * Turns a time-ordered table of time and value rows into samples on a fixed grid, writing into one
 * column of a row-per-sample array. DoSampling walks the grid backward from dataEnd to dataBegin
 * and steps through the source rows backward in parallel, so each sample gets the latest non-null
 * value at or before its time.
 */
using MFCSAccess.Base;
using System;
using System.Collections.Generic;
using System.Data;

namespace MFCSAccess.Adapter
{
    public class SamplerHelper
    {
        // helper function
        public static void DoSampling(DateTime begin, DateTime dataBegin, DateTime dataEnd, TimeSpan interval, DataTable sourceData, object[][] destinationData, KeyValuePair<ITag, int> destinationTag)
        {
            // sourceData must contain at least one row, with times in ascending order; an empty
            // table makes this index -1.
            int sourceIndex = sourceData.Rows.Count - 1;
            // Grid example: with begin at 10:00, an interval of 5 minutes and dataEnd at 10:12, 12
            // minutes % 5 minutes is 2 minutes, so t starts at 10:10 and then goes to 10:05 and
            // 10:00.
            long sourceTime = sourceData.Rows[sourceIndex].Field<long>("time");

            // start at the last sample time (begin + k * interval) at or before dataEnd
            for (DateTime t = dataEnd - TimeSpan.FromTicks((dataEnd - begin).Ticks % interval.Ticks); t >= dataBegin; t -= interval)
            {
                long unixTargetTime = Utils.ManagedTimeToUnixTime(t);

                while ((sourceIndex >= 0) && (sourceTime > unixTargetTime))
                {
                    sourceIndex--;
                    if (sourceIndex >= 0)
                    {
                        sourceTime = sourceData.Rows[sourceIndex].Field<long>("time");
                    }
                }

                // When no row exists at or before t, the sample is set to null.
                object nextSourceValue = (sourceIndex >= 0) ? ValueHelper.FixValue(sourceData.Rows[sourceIndex].Field<object>("value")) : null;
                // skip over null-valued source data
                while ((sourceIndex >= 0) && (nextSourceValue == null))
                {
                    sourceIndex--;
                    if (sourceIndex >= 0)
                    {
                        nextSourceValue = ValueHelper.FixValue(sourceData.Rows[sourceIndex].Field<object>("value"));
                        sourceTime = sourceData.Rows[sourceIndex].Field<long>("time");
                    }
                }

                // Maps t back to its row; for example, 10:10 from a begin of 10:00 at 5-minute
                // steps gives row 2.
                int destinationIndex = ToDataIndex(t, begin, interval);
                destinationData[destinationIndex][destinationTag.Value] = nextSourceValue;
            }
        }

        /// <summary>
        /// Convert.ToInt32 rounds the quotient to the nearest integer, so a time slightly off the
        /// grid still maps to the nearest row.
        /// </summary>
        public static int ToDataIndex(DateTime time, DateTime begin, TimeSpan interval)
        {
            return Convert.ToInt32((time - begin).TotalSeconds / interval.TotalSeconds);
        }
    }
}
