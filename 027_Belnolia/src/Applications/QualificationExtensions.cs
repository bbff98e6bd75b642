/*
 * Converts an administrative Qualification into the API's AgentQualificationAction by copying its
 * settings. For callback actions it also derives a time window from a date string. Parse problems
 * are logged through a monitor that is fetched once from AppDomain data.
 */
using ZalriRex.Admin;

namespace Belnolia.Applications
{
    public static class QualificationExtensions
    {
        private static ZalriRex.ApplicationServer.Diagnostics.IMonitoring Monitoring;

        static QualificationExtensions()
        {
            // When AppDomain data holds no IMonitoring under this key, a NullMonitoring is used
            // instead, so Monitoring is never null once the static constructor has run.
            Monitoring = System.AppDomain.CurrentDomain.GetData("Monitoring") as ZalriRex.ApplicationServer.Diagnostics.IMonitoring;
            if (Monitoring == null)
                Monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
        }   
        public static Api.Models.AgentQualificationAction ToApiModel(this Qualification qualif,
            string qualificationIdentifier, string memo, string CallbackDate, string callbackNumber, string callbackTargetAgent, int defaultCallbackValidity)
        {
            var rez = new Api.Models.AgentQualificationAction();
            // The cast carries the numeric value of qualif.Action straight over to
            // QualificationActionType.
            rez.Action = (Api.Models.QualificationActionType)qualif.Action;
            rez.ActionParameters = qualif.ActionParameters;
            rez.Argued = qualif.Argued;
            rez.CallbackNumber = callbackNumber;

            if(rez.Action == Api.Models.QualificationActionType.Callback || rez.Action == Api.Models.QualificationActionType.FutureCallback)
            {
                if(!string.IsNullOrEmpty(CallbackDate))
                {
                    System.DateTime sDate;

                    // The date is first read in any format that DateTime.TryParse accepts. Only if
                    // that fails is it split as a 12-digit yyyyMMddHHmm string, with seconds set
                    // to 0. If both attempts fail, sDate keeps the DateTime.MinValue that TryParse
                    // left in it, and that value becomes the start time.
                    if (!System.DateTime.TryParse(CallbackDate, out sDate))
                    {
                        try
                        {
                            // try to read as yyyyMMddHHmm
                            sDate = new System.DateTime(int.Parse(CallbackDate.Substring(0, 4)), int.Parse(CallbackDate.Substring(4, 2)), int.Parse(CallbackDate.Substring(6, 2)), int.Parse(CallbackDate.Substring(8, 2)), int.Parse(CallbackDate.Substring(10, 2)), 0);
                        }
                        catch (System.Exception ex)
                        {
                            Monitoring.Log(string.Format("While interpreting qualification: the provided date {0} is not valid ({1})", CallbackDate, ex.ToString()), "CrBelnoliaClient");
                        }
                    }

                    rez.CallbackStartTime = sDate;
                    // The window lasts defaultCallbackValidity minutes from the start; for
                    // example, 30 puts the end half an hour later.
                    rez.CallbackEndTime = sDate.AddMinutes(defaultCallbackValidity);
                }
                else
                    Monitoring.Log(string.Format("While interpreting qualification: no date was provided"), "CrBelnoliaClient");
            }

            rez.CustomValue = qualif.CustomValue;
            rez.Exportable = qualif.Exportable;
            rez.Id = qualif.Id;
            rez.IgnoreMaxDialAttempts = qualif.IgnoreMaxDialAttempts;
            rez.NewActivityId = qualif.NewActivity;
            rez.Positive = qualif.Positive;
            // Delay is read as seconds; for example, 90 becomes 1 minute 30 seconds.
            rez.RetryDelay = System.TimeSpan.FromSeconds(qualif.Delay);
            rez.SystemMapping = qualif.SystemMapping;
            rez.TriggerHangup = qualif.TriggerHangup;
            rez.CallbackTargetAgent = callbackTargetAgent;
            rez.Memo = memo;

            return rez;
        }
    }
}
