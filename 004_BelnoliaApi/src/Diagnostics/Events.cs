/*
 * Holds integer event identifiers that the static constructor sets once and that are read-only
 * after that.
 */
namespace Belnolia.Api.Diagnostics
{
    public static class Events
    {
        public static readonly int Unknown;
        public static readonly int DataRetrieved;
        public static readonly int KeyNotFound;

        static Events()
        {
            Unknown = 0;
            DataRetrieved = 100001;
            KeyNotFound = 200001;
        }
    }
}
