namespace ZalriRex
{
    /// <summary>
    /// How an outbound activity's abandon rate is read: abandons against the calls that
    /// connected (AbandonRate) or against all the calls dialed (DialedRate).
    /// </summary>
    public enum AbandonRateMode
    {
        AbandonRate = 0,
        DialedRate = 1
    }
}
