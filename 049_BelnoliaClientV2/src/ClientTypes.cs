namespace Belnolia.ClientV2
{
    /// <summary>
    /// A change of a supervision property, as SupervisionPropertyChange reports it.
    /// </summary>
    public class PropertyChangeArg
    {
    }

    /// <summary>
    /// A message received for the user, as BelnoliaMessageReceivedHandler reports it.
    /// </summary>
    public class AlertItem
    {
    }

    /// <summary>
    /// The description of a supervised object, as SupervisionObjectDelegate reports it.
    /// </summary>
    public class SupervisionItemDescription
    {
    }

    /// <summary>
    /// One piece of a chart: its key and its value.
    /// </summary>
    public class ChartPiece
    {
        public string Key { get; set; }
        public int Value { get; set; }
    }
}
