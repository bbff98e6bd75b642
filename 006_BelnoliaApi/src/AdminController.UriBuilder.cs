using System;
using System.Linq;
using System.Web.Http;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Belnolia.Api.Admin;

namespace Belnolia.Api
{
    /// <summary>
    /// The administration API of the hosting application, and the URIs of the resources under
    /// this controller's prefix (admin/).
    /// </summary>
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        protected IAdminApi GetAdminApi()
        {
            ApiApplication application = Configuration.Properties["ApiApplication"] as ApiApplication;
            IAdminApi api = application.ApiManager.AdminApi;
            api.SetUriBuilder(this);
            return api;
        }

        private Uri BuildUri(params string[] segments)
        {
            string root = (RequestContext.VirtualPathRoot ?? "/").TrimEnd('/') + "/admin/";
            return new Uri(Request.RequestUri, root + string.Join("/", segments.Select(s => Uri.EscapeDataString(s ?? ""))));
        }

        public string ExtractId(Uri uri)
        {
            return uri == null ? null : Uri.UnescapeDataString(uri.Segments.Last().TrimEnd('/'));
        }

        public Uri BuildUserUri(string userId) { return BuildUri("users", userId); }
        public Uri BuildAgentUri(string agentId) { return BuildUri("agents", agentId); }
        public Uri BuildAddressBookUri(string addressBookId) { return BuildUri("addressbooks", addressBookId); }
        public Uri BuildUserProfileUri(string userProfileId) { return BuildUri("userprofiles", userProfileId); }
        public Uri BuildAgentSkillUri(string agentId, string skillId) { return BuildUri("agents", agentId, "skills", skillId); }
        public Uri BuildSkillUri(string skillId) { return BuildUri("skills", skillId); }
        public Uri BuildAgentLanguageUri(string agentId, string languageId) { return BuildUri("agents", agentId, "languages", languageId); }
        public Uri BuildLanguageUri(string languageId) { return BuildUri("languages", languageId); }
        public Uri BuildTransactionUri(string transactionId) { return BuildUri("transactions", transactionId); }
        public Uri BuildPauseUri(string pauseId) { return BuildUri("pauses", pauseId); }
        public Uri BuildPauseGroupUri(string pauseGroupId) { return BuildUri("pausegroups", pauseGroupId); }
        public Uri BuildAgentTeamUri(string agentId, string teamId) { return BuildUri("agents", agentId, "teams", teamId); }
        public Uri BuildTeamUri(string teamId) { return BuildUri("teams", teamId); }
        public Uri BuildCampaignUri(string campaignId) { return BuildUri("campaigns", campaignId); }
        public Uri BuildSecurityContextUri(string securityContextId) { return BuildUri("securitycontexts", securityContextId); }
        public Uri BuildQueueUri(string queueId) { return BuildUri("queues", queueId); }
        public Uri BuildQueueTeamUri(string queueId, string teamId) { return BuildUri("queues", queueId, "teams", teamId); }
        public Uri BuildAppointmentsContextUri(string appointmentsContextId) { return BuildUri("appointmentscontexts", appointmentsContextId); }
        public Uri BuildNumberFormatUri(string numberFormatId) { return BuildUri("numberformats", numberFormatId); }
        public Uri BuildGDPRProviderUri(string GDPRProviderId) { return BuildUri("gdprproviders", GDPRProviderId); }
        public Uri BuildCampaignFieldUri(string campaignId, string fieldId) { return BuildUri("campaigns", campaignId, "fields", fieldId); }
        public Uri BuildActivityUri(string campaignId, string activityId) { return BuildUri("activities", activityId); }
        public Uri BuildProcessorUri(string processorId) { return BuildUri("processors", processorId); }
        public Uri BuildScriptUri(string scriptId) { return BuildUri("scripts", scriptId); }
        public Uri BuildQualificationUri(string qualificationId) { return BuildUri("qualifications", qualificationId); }
        public Uri BuildPromptUri(string promptId) { return BuildUri("prompts", promptId); }
        public Uri BuildWaitMusicProcessorUri(string waitMusicProcessorId) { return BuildUri("waitmusicprocessors", waitMusicProcessorId); }
        public Uri BuildAnsweringMachineDetectorUri(string amdId) { return BuildUri("answeringmachinedetectors", amdId); }
        public Uri BuildLocationUri(string locationId) { return BuildUri("locations", locationId); }
        public Uri BuildCarrierUri(string carrierId) { return BuildUri("carriers", carrierId); }
        public Uri BuildCallbackRulesetUri(string callbackRulesId) { return BuildUri("callbackrulesets", callbackRulesId); }

        /// <summary>
        /// Object content stored as XML or JSON text, as a JSON object.
        /// </summary>
        public object ToObject(string strObjectContent)
        {
            if (string.IsNullOrWhiteSpace(strObjectContent))
                return null;
            if (strObjectContent.TrimStart().StartsWith("<"))
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(strObjectContent);
                strObjectContent = ToJson(document.DocumentElement);
            }
            return JToken.Parse(strObjectContent);
        }

        public string ToJson(XmlNode node)
        {
            return JsonConvert.SerializeXmlNode(node);
        }

        public string ToXml(string str)
        {
            return JsonConvert.DeserializeXmlNode(str).OuterXml;
        }
    }
}
