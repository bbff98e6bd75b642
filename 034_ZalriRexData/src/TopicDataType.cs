using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// What a contact topic or qualification says, as the state machines collect it for a
    /// db_Topic row.
    /// </summary>
    [Serializable]
    public class TopicDataType
    {
        public string TopicId { get; set; }
        public string Topic { get; set; }
        public string Comment { get; set; }
        public int Positive { get; set; }
        public bool Argued { get; set; }
        public bool IsContactQualification { get; set; }
        public string LanguageId { get; set; }
        public int Logic { get; set; }
        public string MoneySymbol { get; set; }
        public double MoneyValue { get; set; }
        public int Quantity { get; set; }
    }
}
