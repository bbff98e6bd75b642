namespace Belnolia.Client.Softphone
{
    public enum NetworkQualityLevel
    {
        Invalid = -1,
        Unknown = 0,
        Bad = 1,
        Poor = 2,
        Good = 3,
        Excellent = 4
    }

    /// <summary>
    /// Call quality figures of one phone session, as the client reports them to the server
    /// (@@AgentSoftphoneNetworkInfo).
    /// </summary>
    public interface INetworkQualityFeedback
    {
        NetworkQualityLevel QualityLevel { get; }
        int AvgInputBitRate { get; }
        int AvgOutputBitRate { get; }
        int AvgJitter { get; }
        int AvgLoss { get; }
        int MaxJitter { get; }
        int MaxLoss { get; }
        bool Intermediate { get; }
        string SessionId { get; }
    }
}
