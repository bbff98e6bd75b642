using System;

namespace Belnolia.Api
{
    /// <summary>
    /// Version of an API module, as year and day of that year; listed by CoreApiInfo.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class VersionAttribute : Attribute
    {
        public VersionAttribute(int year, int day)
        {
            Year = year;
            Day = day;
        }

        public int Year { get; private set; }

        public int Day { get; private set; }

        public string VersionString
        {
            get { return string.Format("{0}.{1}", Year, Day); }
        }
    }
}
