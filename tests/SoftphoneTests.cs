using System;
using System.Collections.Generic;
using Belnolia.Client.Softphone;
using Xunit;

namespace Tests
{
    /// <summary>
    /// BelnoliaZdk over the ZDK_NET stand-in, whose activation always fails. The converters and
    /// the configuration dialog are WPF types, which Mono can't load: they are not run here.
    /// </summary>
    public class SoftphoneTests
    {
        [Fact]
        public void StartedWrapperReportsFailedActivation()
        {
            var phone = (IPhoneControl)Activator.CreateInstance(Type.GetType("Belnolia.Client.Softphone.ZdkWrapper, BelnoliaZdk"));
            var changed = new List<string>();
            phone.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            phone.Init();

            Assert.StartsWith("Activation failed: ", phone.HealthDetails);
            Assert.Contains("HealthDetails", changed);
            Assert.Equal(RegisterState.NotRegistered, phone.RegisterState);
            Assert.Equal(State.NotConnected, phone.State);
            Assert.False(phone.Answer());
            Assert.False(phone.Hangup());
            phone.Dispose();
        }

        [Fact]
        public void NetworkQualityFeedbackAveragesSamples()
        {
            var feedback = new ZdkNetworkQualityFeedback();
            var changed = new List<string>();
            feedback.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            feedback.UpdateDetails(64000, 32000, 10, 5);
            feedback.UpdateDetails(32000, 16000, 30, 1);
            Assert.Empty(changed);
            feedback.UpdateQualityLevel(NetworkQualityLevel.Good);

            Assert.Equal(7, changed.Count);
            Assert.Equal(NetworkQualityLevel.Good, feedback.QualityLevel);
            Assert.Equal(48000, feedback.AvgInputBitRate);
            Assert.Equal(24000, feedback.AvgOutputBitRate);
            Assert.Equal(20, feedback.AvgJitter);
            Assert.Equal(3, feedback.AvgLoss);
            Assert.Equal(30, feedback.MaxJitter);
            Assert.Equal(5, feedback.MaxLoss);

            var sessionId = feedback.SessionId;
            feedback.Reset();
            Assert.Equal(0, feedback.AvgInputBitRate);
            Assert.Equal(0, feedback.MaxLoss);
            Assert.Equal(NetworkQualityLevel.Good, feedback.QualityLevel);
            Assert.Equal(sessionId, feedback.SessionId);
            Assert.Matches("^[0-9a-f]{32}$", sessionId);
        }
    }
}
