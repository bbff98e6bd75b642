using System;

namespace Common.Tools
{
    /// <summary>
    /// Managed a format for sql or manage data manipulation.
    /// </summary>
    public static class DateTimeTools
    {
        /// <summary>
        /// Transforms a sql datetime to a string
        /// </summary>
        /// <param name="dateTime">Datetime whish has to be of the type yyyy-MM-dd HH:mm:ss</param>
        /// <returns>Array string suitable for conversion</returns>
        public static string ToArrayString(DateTime dateTime)
        {
            // Fields are not zero-padded and milliseconds are dropped, so month 3 and minute 7
            // print as 3 and 7, not 03 and 07.
            return string.Format("{0},{1},{2},{3},{4},{5}", dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
        }
    }
}
