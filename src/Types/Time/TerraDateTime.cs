using System;

namespace Solution.Types.Time
{
    public static class TerraDateTime
    {
        /// <summary>
        /// The local time of <paramref name="dateTime"/>, which is taken as UTC unless it is local.
        /// </summary>
        public static DateTime ToLocalTime(DateTime dateTime)
        {
            return dateTime.ToLocalTime();
        }
    }
}
