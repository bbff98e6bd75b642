/*
 * Declares the service an IAdminApi receives through SetUriBuilder. Each Build method turns one or
 * two string ids into a Uri, and ExtractId turns a Uri into a string id. The last three members
 * convert between string, object, XML node, JSON and XML forms.
 */
using System;

namespace Belnolia.Api.Admin
{
    public interface IApiUriBuilder
    {
        string ExtractId(Uri uri);

        Uri BuildUserUri(string userId);

        Uri BuildAgentUri(string agentId);

        Uri BuildAddressBookUri(string addressBookId);

        Uri BuildUserProfileUri(string userProfileId);

        /// <summary>
        /// Builders for linked or nested entities take two ids, parent first. The order matches the
        /// matching IAdminApi gets, such as GetAgentSkill, GetQueueTeam, GetCampaignField and the
        /// activity gets.
        /// </summary>
        Uri BuildAgentSkillUri(string agentId, string skillId);

        Uri BuildSkillUri(string skillId);

        Uri BuildAgentLanguageUri(string agentId, string languageId);

        Uri BuildLanguageUri(string languageId);

        Uri BuildTransactionUri(string transactionId);

        Uri BuildPauseUri(string pauseId);

        Uri BuildPauseGroupUri(string pauseGroupId);

        Uri BuildAgentTeamUri(string agentId, string teamId);

        Uri BuildTeamUri(string teamId);

        Uri BuildCampaignUri(string campaignId);

        Uri BuildSecurityContextUri(string securityContextId);

        Uri BuildQueueUri(string queueId);

        Uri BuildQueueTeamUri(string queueId, string teamId);

        Uri BuildAppointmentsContextUri(string appointmentsContextId);

        Uri BuildNumberFormatUri(string numberFormatId);

        Uri BuildGDPRProviderUri(string GDPRProviderId);

        Uri BuildCampaignFieldUri(string campaignId, string fieldId);

        Uri BuildActivityUri(string campaignId, string activityId);

        Uri BuildProcessorUri(string processorId);

        Uri BuildScriptUri(string scriptId);

        Uri BuildQualificationUri(string qualificationId);

        Uri BuildPromptUri(string promptId);

        Uri BuildWaitMusicProcessorUri(string waitMusicProcessorId);

        Uri BuildAnsweringMachineDetectorUri(string amdId);

        Uri BuildLocationUri(string locationId);

        Uri BuildCarrierUri(string carrierId);

        Uri BuildCallbackRulesetUri(string callbackRulesId);

        object ToObject(string strObjectContent);

        string ToJson(System.Xml.XmlNode node);

        string ToXml(string str);
    }
}
