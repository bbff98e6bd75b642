/*
 * Declares the administration API as operations of the same shape for each entity: a list of
 * summaries, a full get, create, update, create-or-replace and delete. Every member except the
 * dynamic parameter lookups and SetUriBuilder takes the calling user first. Every write takes a
 * transactionId. CreateTransaction returns a Transaction, and CommitTransaction and
 * RollbackTransaction report success as bool. Links between two entities, such as agent and skill,
 * can be reached from both sides, each keyed by both ids, and their deletes have no cascade flag.
 */
using Belnolia.Api.Admin.Models;
using System;
using System.Collections.Generic;

namespace Belnolia.Api.Admin
{
    public interface IAdminApi
    {
        //GetDynamicParameterDefinition
        DynamicParameterDefinition GetDynamicParameterDefinition(string parameterId);
        /// <summary>
        /// This overload finds the definition by parent id and short code rather than by its own
        /// id. Neither overload takes the calling user, unlike every other lookup here.
        /// </summary>
        DynamicParameterDefinition GetDynamicParameterDefinition(string parentId, string shortCode);

        /// <summary>
        /// THIS IS USED BY ApiAdminInProcessHelper, NOT FOR PUBLIC USE
        /// </summary>
        void SetUriBuilder(IApiUriBuilder uriBuilder);

        #region Transactions

        /// <summary>
        /// List and create need only the calling user. Get, commit and rollback also take a
        /// transaction id, the same kind of value every write below takes as transactionId.
        /// </summary>
        IEnumerable<TransactionSummary> GetTransactionsList(string authenticatedUser);
        Transaction GetTransaction(string authenticatedUser, string tranactionId);
        Transaction CreateTransaction(string authenticatedUser);
        bool RollbackTransaction(string authenticatedUser, string transactionId);
        /// <summary>
        /// Commit and rollback report their outcome as a bool rather than returning a Transaction.
        /// </summary>
        bool CommitTransaction(string authenticatedUser, string transactionId);

        #endregion

        #region Users

        /// <summary>
        /// Users set the pattern for the top-level entities: the list returns summary types, while
        /// get and the writes return the full User model.
        /// </summary>
        IEnumerable<UserSummary> GetUsersList(string authenticatedUser);
        User GetUser(string authenticatedUser, string userId);
        /// <summary>
        /// Create takes creation data with no id and no validate predicate, unlike the update,
        /// replace and delete that follow.
        /// </summary>
        User CreateUser(string authenticatedUser, string transactionId, UserCreationData data);
        /// <summary>
        /// Update takes UserData, a separate type from the UserCreationData used by create and
        /// replace, plus a validate predicate typed on the User model.
        /// </summary>
        User UpdateUser(string authenticatedUser, string transactionId, string userId, UserData data, Func<Models.User, bool> validate);
        /// <summary>
        /// Takes a userId chosen by the caller together with full UserCreationData, pairing
        /// create's data type with update's id and predicate.
        /// </summary>
        User CreateOrReplaceUser(string authenticatedUser, string transactionId, string userId, UserCreationData data, Func<Models.User, bool> validate);
        /// <summary>
        /// Delete returns bool and takes a cascade flag, as the deletes of the other top-level
        /// entities and of activities do. The link deletes further down take none.
        /// </summary>
        bool DeleteUser(string authenticatedUser, string transactionId, string userId, Func<Models.User, bool> validate, bool cascade);

        #endregion

        #region Agents

        IEnumerable<AgentSummary> GetAgentsList(string authenticatedUser);
        Agent GetAgent(string authenticatedUser, string agentId);
        /// <summary>
        /// Agents, Skills, Pauses, Teams, Queues and Campaigns repeat the Users shape member for
        /// member, each with its own creation, data and model types.
        /// </summary>
        Agent CreateAgent(string authenticatedUser, string transactionId, AgentCreationData data);
        Agent UpdateAgent(string authenticatedUser, string transactionId, string agentId, AgentData data, Func<Models.Agent, bool> validate);
        Agent CreateOrReplaceAgent(string authenticatedUser, string transactionId, string agentId, AgentCreationData data, Func<Models.Agent, bool> validate);
        bool DeleteAgent(string authenticatedUser, string transactionId, string agentId, Func<Models.Agent, bool> validate, bool cascade);

        #endregion

        #region Skills

        IEnumerable<SkillSummary> GetSkillsList(string authenticatedUser);
        Skill GetSkill(string authenticatedUser, string skillId);
        Skill CreateSkill(string authenticatedUser, string transactionId, SkillCreationData data);
        Skill UpdateSkill(string authenticatedUser, string transactionId, string skillId, SkillData data, Func<Models.Skill, bool> validate);
        Skill CreateOrReplaceSkill(string authenticatedUser, string transactionId, string skillId, SkillCreationData data, Func<Models.Skill, bool> validate);
        bool DeleteSkill(string authenticatedUser, string transactionId, string skillId, Func<Models.Skill, bool> validate, bool cascade);

        #endregion

        #region AgentSkills

        /// <summary>
        /// Agent-skill links are reached through the agent: the list takes agentId, and single
        /// items need both ids. SkillAgents below show the same pairing from the skill side with
        /// their own types, taking the two ids in the opposite order.
        /// </summary>
        IEnumerable<AgentSkillSummary> GetAgentSkillsList(string authenticatedUser, string agentId);
        AgentSkill GetAgentSkill(string authenticatedUser, string agentId, string skillId);
        /// <summary>
        /// Links have no plain create. CreateOrUpdate and CreateOrReplace take the same
        /// AgentSkillData and the same pair of ids, so their signatures match apart from the name.
        /// </summary>
        AgentSkill CreateOrUpdateAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, AgentSkillData data, Func<Models.AgentSkill, bool> validate);
        AgentSkill CreateOrReplaceAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, AgentSkillData data, Func<Models.AgentSkill, bool> validate);
        bool DeleteAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, Func<Models.AgentSkill, bool> validate);

        #endregion

        #region SkillAgents

        IEnumerable<SkillAgentSummary> GetSkillAgentsList(string authenticatedUser, string skillId);
        SkillAgent GetSkillAgent(string authenticatedUser, string skillId, string agentId);
        SkillAgent CreateOrUpdateSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, SkillAgentData data, Func<Models.SkillAgent, bool> validate);
        SkillAgent CreateOrReplaceSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, SkillAgentData data, Func<Models.SkillAgent, bool> validate);
        /// <summary>
        /// Here skillId comes before transactionId, unlike the other writes in this region. The
        /// deletes of LanguageAgents, TeamAgents and TeamQueues do the same. All of these
        /// parameters are strings, so a call with swapped arguments still compiles; match by
        /// parameter name.
        /// </summary>
        bool DeleteSkillAgent(string authenticatedUser, string skillId, string transactionId, string agentId, Func<Models.SkillAgent, bool> validate);

        #endregion

        #region Languages

        IEnumerable<LanguageSummary> GetLanguagesList(string authenticatedUser);
        Language GetLanguage(string authenticatedUser, string languageId);
        Language CreateLanguage(string authenticatedUser, string transactionId, LanguageCreationData data);
        Language UpdateLanguage(string authenticatedUser, string transactionId, string languageId, LanguageData data, Func<Models.Language, bool> validate);
        /// <summary>
        /// Replace takes LanguageReplacementData, not the LanguageCreationData used by
        /// CreateLanguage. Every other top-level replace reuses its entity's creation type.
        /// </summary>
        Language CreateOrReplaceLanguage(string authenticatedUser, string transactionId, string languageId, LanguageReplacementData data, Func<Models.Language, bool> validate);
        bool DeleteLanguage(string authenticatedUser, string transactionId, string languageId, Func<Models.Language, bool> validate, bool cascade);

        #endregion

        #region AgentLanguages (Sub-Model)

        /// <summary>
        /// Same shape as AgentSkills, keyed by agentId and languageId, with LanguageAgents below as
        /// the view from the language side.
        /// </summary>
        IEnumerable<AgentLanguageSummary> GetAgentLanguagesList(string authenticatedUser, string agentId);
        AgentLanguage GetAgentLanguage(string authenticatedUser, string agentId, string languageId);
        AgentLanguage CreateOrUpdateAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, AgentLanguageData data, Func<Models.AgentLanguage, bool> validate);
        AgentLanguage CreateOrReplaceAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, AgentLanguageData data, Func<Models.AgentLanguage, bool> validate);
        bool DeleteAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, Func<Models.AgentLanguage, bool> validate);

        #endregion

        #region LanguageAgents (Sub-Model)

        IEnumerable<LanguageAgentSummary> GetLanguageAgentsList(string authenticatedUser, string languageId);
        LanguageAgent GetLanguageAgent(string authenticatedUser, string languageId, string agentId);
        LanguageAgent CreateOrUpdateLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, LanguageAgentData data, Func<Models.LanguageAgent, bool> validate);
        LanguageAgent CreateOrReplaceLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, LanguageAgentData data, Func<Models.LanguageAgent, bool> validate);
        bool DeleteLanguageAgent(string authenticatedUser, string languageId, string transactionId, string agentId, Func<Models.LanguageAgent, bool> validate);

        #endregion

        #region Pauses

        /// <summary>
        /// Pause groups are read-only here: there is a list, a get and a members lookup, but no
        /// write. Members come back as PauseSummary, the same type GetPausesList returns.
        /// </summary>
        IEnumerable<PauseGroupSummary> GetPauseGroupsList(string authenticatedUser);
        PauseGroup GetPauseGroup(string authenticatedUser, string pauseGroupId);

        IEnumerable<PauseSummary> GetPauseGroupMembers(string authenticatedUser, string pauseGroupId);

        IEnumerable<PauseSummary> GetPausesList(string authenticatedUser);
        Pause GetPause(string authenticatedUser, string pauseId);
        Pause CreatePause(string authenticatedUser, string transactionId, PauseCreationData data);
        Pause UpdatePause(string authenticatedUser, string transactionId, string pauseId, PauseData data, Func<Pause, bool> validate);
        Pause CreateOrReplacePause(string authenticatedUser, string transactionId, string pauseId, PauseCreationData data, Func<Pause, bool> validate);
        bool DeletePause(string authenticatedUser, string transactionId, string pauseId, Func<Pause, bool> validate, bool cascade);

        #endregion

        #region Teams

        IEnumerable<TeamSummary> GetTeamsList(string authenticatedUser);
        Team GetTeam(string authenticatedUser, string teamId);
        Team CreateTeam(string authenticatedUser, string transactionId, TeamCreationData data);
        Team UpdateTeam(string authenticatedUser, string transactionId, string teamId, TeamData data, Func<Models.Team, bool> validate);
        Team CreateOrReplaceTeam(string authenticatedUser, string transactionId, string teamId, TeamCreationData data, Func<Models.Team, bool> validate);
        bool DeleteTeam(string authenticatedUser, string transactionId, string teamId, Func<Models.Team, bool> validate, bool cascade);

        #endregion

        #region AgentTeams

        /// <summary>
        /// Agent-team links follow the AgentSkills shape with AgentTeamData, and TeamAgents below
        /// show them from the team side.
        /// </summary>
        IEnumerable<AgentTeamSummary> GetAgentTeamsList(string authenticatedUser, string agentId);
        AgentTeam GetAgentTeam(string authenticatedUser, string agentId, string teamId);
        AgentTeam CreateOrUpdateAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, AgentTeamData data, Func<Models.AgentTeam, bool> validate);
        AgentTeam CreateOrReplaceAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, AgentTeamData data, Func<Models.AgentTeam, bool> validate);
        bool DeleteAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, Func<Models.AgentTeam, bool> validate);

        #endregion

        #region TeamAgents

        IEnumerable<TeamAgentSummary> GetTeamAgentsList(string authenticatedUser, string teamId);
        TeamAgent GetTeamAgent(string authenticatedUser, string teamId, string agentId);
        TeamAgent CreateOrUpdateTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, TeamAgentData data, Func<Models.TeamAgent, bool> validate);
        TeamAgent CreateOrReplaceTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, TeamAgentData data, Func<Models.TeamAgent, bool> validate);
        bool DeleteTeamAgent(string authenticatedUser, string teamId, string transactionId, string agentId, Func<Models.TeamAgent, bool> validate);

        #endregion

        #region Queues

        IEnumerable<QueueSummary> GetQueuesList(string authenticatedUser);
        Queue GetQueue(string authenticatedUser, string queueId);
        Queue CreateQueue(string authenticatedUser, string transactionId, QueueCreationData data);
        Queue UpdateQueue(string authenticatedUser, string transactionId, string queueId, QueueData data, Func<Models.Queue, bool> validate);
        Queue CreateOrReplaceQueue(string authenticatedUser, string transactionId, string queueId, QueueCreationData data, Func<Models.Queue, bool> validate);
        bool DeleteQueue(string authenticatedUser, string transactionId, string queueId, Func<Models.Queue, bool> validate, bool cascade);

        #endregion

        #region QueueTeams

        /// <summary>
        /// Queue-team links differ from the agent links. They have Update with QueueTeamData and
        /// CreateOrReplace with QueueTeamCreationData, but no CreateOrUpdate, so CreateOrReplace is
        /// the only member that takes the creation type.
        /// </summary>
        IEnumerable<QueueTeamSummary> GetQueueTeamsList(string authenticatedUser, string queueId);
        QueueTeam GetQueueTeam(string authenticatedUser, string queueId, string teamId);
        QueueTeam UpdateQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, QueueTeamData data, Func<Models.QueueTeam, bool> validate);
        QueueTeam CreateOrReplaceQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, QueueTeamCreationData data, Func<Models.QueueTeam, bool> validate);
        bool DeleteQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, Func<Models.QueueTeam, bool> validate);

        #endregion

        #region TeamQueues

        /// <summary>
        /// TeamQueues show QueueTeams from the team side, with their own data and creation types.
        /// </summary>
        IEnumerable<TeamQueueSummary> GetTeamQueuesList(string authenticatedUser, string teamId);
        TeamQueue GetTeamQueue(string authenticatedUser, string teamId, string queueId);
        TeamQueue UpdateTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, TeamQueueData data, Func<Models.TeamQueue, bool> validate);
        TeamQueue CreateOrReplaceTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, TeamQueueCreationData data, Func<Models.TeamQueue, bool> validate);
        bool DeleteTeamQueue(string authenticatedUser, string teamId, string transactionId, string queueId, Func<Models.TeamQueue, bool> validate);

        #endregion

        #region Campaigns

        IEnumerable<CampaignSummary> GetCampaignsList(string authenticatedUser);
        Campaign GetCampaign(string authenticatedUser, string campaignId);
        Campaign CreateCampaign(string authenticatedUser, string transactionId, CampaignCreationData data);
        Campaign UpdateCampaign(string authenticatedUser, string transactionId, string campaignId, CampaignData data, Func<Models.Campaign, bool> validate);
        Campaign CreateOrReplaceCampaign(string authenticatedUser, string transactionId, string campaignId, CampaignCreationData data, Func<Models.Campaign, bool> validate);
        bool DeleteCampaign(string authenticatedUser, string transactionId, string campaignId, Func<Models.Campaign, bool> validate, bool cascade);

        #endregion

        #region CampaignFields

        /// <summary>
        /// Campaign fields sit under a campaign: every member takes campaignId, and the list is per
        /// campaign.
        /// </summary>
        IEnumerable<CampaignFieldSummary> GetCampaignFieldsList(string authenticatedUser, string campaignId);
        CampaignField GetCampaignField(string authenticatedUser, string campaignId, string fieldId);
        CampaignField UpdateCampaignField(string authenticatedUser, string transactionId, string campaignId, string fieldId, CampaignFieldData data, Func<Models.CampaignField, bool> validate);
        /// <summary>
        /// Takes no field id, and its validate predicate is typed on the parent Campaign rather
        /// than on CampaignField, unlike the update and delete beside it.
        /// </summary>
        CampaignField CreateCampaignField(string authenticatedUser, string transactionId, string campaignId, CampaignFieldCreationData data, Func<Models.Campaign, bool> validate);
        bool DeleteCampaignField(string authenticatedUser, string transactionId, string campaignId, string fieldId, Func<Models.CampaignField, bool> validate);

        #endregion

        #region Activities

        /// <summary>
        /// Both lists return ActivitySummary for inbound and outbound alike, either for one
        /// campaign or across all. GetActivitySummary needs only the activity id, while the full
        /// inbound and outbound gets also need campaignId.
        /// </summary>
        IEnumerable<ActivitySummary> GetCampaignActivitiesList(string authenticatedUser, string campaignId);
        IEnumerable<ActivitySummary> GetActivitiesList(string authenticatedUser);
        ActivitySummary GetActivitySummary(string authenticatedUser, string activityId);

        #region OutboundActivities

        /// <summary>
        /// Outbound activities are addressed by campaign id and activity id. Create takes
        /// campaignId and creation data with no validate predicate, and delete takes a cascade
        /// flag.
        /// </summary>
        OutboundActivity GetOutboundActivity(string authenticatedUser, string campaignId, string activityId);
        OutboundActivity CreateOutboundActivity(string authenticatedUser, string transactionId, string campaignId, OutboundActivityCreationData data);
        OutboundActivity UpdateOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, OutboundActivityData data, Func<Models.OutboundActivity, bool> validate);
        OutboundActivity CreateOrReplaceOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, OutboundActivityCreationData data, Func<Models.OutboundActivity, bool> validate);
        bool DeleteOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, Func<Models.OutboundActivity, bool> validate, bool cascade);

        #endregion

        #region InboundActivities

        /// <summary>
        /// Inbound activities match the outbound members one for one, with their own data and model
        /// types.
        /// </summary>
        InboundActivity GetInboundActivity(string authenticatedUser, string campaignId, string activityId);
        InboundActivity CreateInboundActivity(string authenticatedUser, string transactionId, string campaignId, InboundActivityCreationData data);
        InboundActivity UpdateInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, InboundActivityData data, Func<Models.InboundActivity, bool> validate);
        InboundActivity CreateOrReplaceInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, InboundActivityCreationData data, Func<Models.InboundActivity, bool> validate);
        bool DeleteInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, Func<Models.InboundActivity, bool> validate, bool cascade);

        #endregion

        #endregion

    }
}
