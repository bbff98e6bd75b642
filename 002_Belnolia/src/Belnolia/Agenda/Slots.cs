namespace Belnolia.Agenda
{
    /// <summary>
    /// Slot lengths of a schedule, in minutes (its granularity)
    /// </summary>
    public static class Slots
    {
        public const int FifteenMinutes = 15;
    }
}
