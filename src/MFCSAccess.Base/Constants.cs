/*
 * Shared sentinel for unset times: zero ticks, marked as UTC.
 */
using System;

namespace MFCSAccess.Base
{
    internal sealed class Constants
    {
        public static readonly DateTime EmptyDateTime = new DateTime(0L, DateTimeKind.Utc);
    }
}
