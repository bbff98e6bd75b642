using System;
using System.Collections.Generic;
using System.Linq;
using Belnolia.Api.Admin.Models;
using AdminAccess = ZalriRex.Admin.AdminAccess;
using TeamCrossPoint = ZalriRex.Admin.TeamCrossPoint;

namespace Belnolia.Api.Admin
{
    /// <summary>
    /// The administration API over the application's AdminAccess: the objects it holds (agents,
    /// teams, queues, campaigns and their fields, activities, pauses, team links) are read from it.
    /// </summary>
    public class AdminApi : IAdminApi
    {
        private ApiApplication m_ApiApp;
        private IApiUriBuilder m_UriBuilder;

        public AdminApi(ApiApplication apiApplication)
        {
            m_ApiApp = apiApplication;
        }

        private AdminAccess Admin
        {
            get { return m_ApiApp.AdminAccess; }
        }

        private static AdminObjectState State(bool active)
        {
            return active ? AdminObjectState.Active : AdminObjectState.Inactive;
        }

        private static string Describe(dynamic item)
        {
            return item == null ? null : (string)item.Description;
        }

        private T Summary<T>(string id, string description, Func<IApiUriBuilder, Uri> uri) where T : Models.Summary, new()
        {
            return id == null ? null : new T { Id = id, Description = description, Uri = m_UriBuilder == null ? null : uri(m_UriBuilder) };
        }

        private AgentSummary AgentSummary(string id) { return Summary<AgentSummary>(id, Describe(id == null ? null : Admin.GetAgent(id)), b => b.BuildAgentUri(id)); }
        private TeamSummary TeamSummary(string id) { return Summary<TeamSummary>(id, Describe(id == null ? null : Admin.GetTeam(id)), b => b.BuildTeamUri(id)); }
        private QueueSummary QueueSummary(string id) { return Summary<QueueSummary>(id, Describe(id == null ? null : Admin.GetQueue(id)), b => b.BuildQueueUri(id)); }
        private CampaignSummary CampaignSummary(string id) { return Summary<CampaignSummary>(id, Describe(id == null ? null : Admin.GetCampaign(id)), b => b.BuildCampaignUri(id)); }

        private ActivitySummary ActivitySummary(string id, string campaignId, string description, bool inbound)
        {
            ActivitySummary summary = Summary<ActivitySummary>(id, description, b => b.BuildActivityUri(campaignId, id));
            summary.Campaign = CampaignSummary(campaignId);
            summary.Inbound = inbound;
            return summary;
        }

        public DynamicParameterDefinition GetDynamicParameterDefinition(string parameterId)
        {
            throw new NotSupportedException("GetDynamicParameterDefinition: the admin database is not joined to the Web API");
        }

        public DynamicParameterDefinition GetDynamicParameterDefinition(string parentId, string shortCode)
        {
            throw new NotSupportedException("GetDynamicParameterDefinition: the admin database is not joined to the Web API");
        }

        public void SetUriBuilder(IApiUriBuilder uriBuilder)
        {
            m_UriBuilder = uriBuilder;
        }

        public IEnumerable<TransactionSummary> GetTransactionsList(string authenticatedUser)
        {
            throw new NotSupportedException("GetTransactionsList: the admin database is not joined to the Web API");
        }

        public Transaction GetTransaction(string authenticatedUser, string tranactionId)
        {
            throw new NotSupportedException("GetTransaction: the admin database is not joined to the Web API");
        }

        public Transaction CreateTransaction(string authenticatedUser)
        {
            throw new NotSupportedException("CreateTransaction: the admin database is not joined to the Web API");
        }

        public bool RollbackTransaction(string authenticatedUser, string transactionId)
        {
            throw new NotSupportedException("RollbackTransaction: the admin database is not joined to the Web API");
        }

        public bool CommitTransaction(string authenticatedUser, string transactionId)
        {
            throw new NotSupportedException("CommitTransaction: the admin database is not joined to the Web API");
        }

        public IEnumerable<UserSummary> GetUsersList(string authenticatedUser)
        {
            throw new NotSupportedException("GetUsersList: the admin database is not joined to the Web API");
        }

        public User GetUser(string authenticatedUser, string userId)
        {
            throw new NotSupportedException("GetUser: the admin database is not joined to the Web API");
        }

        public User CreateUser(string authenticatedUser, string transactionId, UserCreationData data)
        {
            throw new NotSupportedException("CreateUser: the admin database is not joined to the Web API");
        }

        public User UpdateUser(string authenticatedUser, string transactionId, string userId, UserData data, Func<Models.User, bool> validate)
        {
            throw new NotSupportedException("UpdateUser: the admin database is not joined to the Web API");
        }

        public User CreateOrReplaceUser(string authenticatedUser, string transactionId, string userId, UserCreationData data, Func<Models.User, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceUser: the admin database is not joined to the Web API");
        }

        public bool DeleteUser(string authenticatedUser, string transactionId, string userId, Func<Models.User, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeleteUser: the admin database is not joined to the Web API");
        }

        public IEnumerable<AgentSummary> GetAgentsList(string authenticatedUser)
        {
            return Admin.Agents.Select(a => AgentSummary(a.Id)).ToList();
        }

        public Agent GetAgent(string authenticatedUser, string agentId)
        {
            ZalriRex.Admin.Agent a = Admin.GetAgent(agentId);
            if (a == null) return null;
            return new Models.Agent { Id = a.Id, State = State(a.Active), Account = a.Account, FirstName = a.FirstName, LastName = a.LastName, Description = a.Description, GroupKey = a.GroupKey, Team = TeamSummary(a.TeamId) };
        }

        public Agent CreateAgent(string authenticatedUser, string transactionId, AgentCreationData data)
        {
            throw new NotSupportedException("CreateAgent: the admin database is not joined to the Web API");
        }

        public Agent UpdateAgent(string authenticatedUser, string transactionId, string agentId, AgentData data, Func<Models.Agent, bool> validate)
        {
            throw new NotSupportedException("UpdateAgent: the admin database is not joined to the Web API");
        }

        public Agent CreateOrReplaceAgent(string authenticatedUser, string transactionId, string agentId, AgentCreationData data, Func<Models.Agent, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceAgent: the admin database is not joined to the Web API");
        }

        public bool DeleteAgent(string authenticatedUser, string transactionId, string agentId, Func<Models.Agent, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeleteAgent: the admin database is not joined to the Web API");
        }

        public IEnumerable<SkillSummary> GetSkillsList(string authenticatedUser)
        {
            throw new NotSupportedException("GetSkillsList: the admin database is not joined to the Web API");
        }

        public Skill GetSkill(string authenticatedUser, string skillId)
        {
            throw new NotSupportedException("GetSkill: the admin database is not joined to the Web API");
        }

        public Skill CreateSkill(string authenticatedUser, string transactionId, SkillCreationData data)
        {
            throw new NotSupportedException("CreateSkill: the admin database is not joined to the Web API");
        }

        public Skill UpdateSkill(string authenticatedUser, string transactionId, string skillId, SkillData data, Func<Models.Skill, bool> validate)
        {
            throw new NotSupportedException("UpdateSkill: the admin database is not joined to the Web API");
        }

        public Skill CreateOrReplaceSkill(string authenticatedUser, string transactionId, string skillId, SkillCreationData data, Func<Models.Skill, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceSkill: the admin database is not joined to the Web API");
        }

        public bool DeleteSkill(string authenticatedUser, string transactionId, string skillId, Func<Models.Skill, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeleteSkill: the admin database is not joined to the Web API");
        }

        public IEnumerable<AgentSkillSummary> GetAgentSkillsList(string authenticatedUser, string agentId)
        {
            throw new NotSupportedException("GetAgentSkillsList: the admin database is not joined to the Web API");
        }

        public AgentSkill GetAgentSkill(string authenticatedUser, string agentId, string skillId)
        {
            throw new NotSupportedException("GetAgentSkill: the admin database is not joined to the Web API");
        }

        public AgentSkill CreateOrUpdateAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, AgentSkillData data, Func<Models.AgentSkill, bool> validate)
        {
            throw new NotSupportedException("CreateOrUpdateAgentSkill: the admin database is not joined to the Web API");
        }

        public AgentSkill CreateOrReplaceAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, AgentSkillData data, Func<Models.AgentSkill, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceAgentSkill: the admin database is not joined to the Web API");
        }

        public bool DeleteAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, Func<Models.AgentSkill, bool> validate)
        {
            throw new NotSupportedException("DeleteAgentSkill: the admin database is not joined to the Web API");
        }

        public IEnumerable<SkillAgentSummary> GetSkillAgentsList(string authenticatedUser, string skillId)
        {
            throw new NotSupportedException("GetSkillAgentsList: the admin database is not joined to the Web API");
        }

        public SkillAgent GetSkillAgent(string authenticatedUser, string skillId, string agentId)
        {
            throw new NotSupportedException("GetSkillAgent: the admin database is not joined to the Web API");
        }

        public SkillAgent CreateOrUpdateSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, SkillAgentData data, Func<Models.SkillAgent, bool> validate)
        {
            throw new NotSupportedException("CreateOrUpdateSkillAgent: the admin database is not joined to the Web API");
        }

        public SkillAgent CreateOrReplaceSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, SkillAgentData data, Func<Models.SkillAgent, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceSkillAgent: the admin database is not joined to the Web API");
        }

        public bool DeleteSkillAgent(string authenticatedUser, string skillId, string transactionId, string agentId, Func<Models.SkillAgent, bool> validate)
        {
            throw new NotSupportedException("DeleteSkillAgent: the admin database is not joined to the Web API");
        }

        public IEnumerable<LanguageSummary> GetLanguagesList(string authenticatedUser)
        {
            throw new NotSupportedException("GetLanguagesList: the admin database is not joined to the Web API");
        }

        public Language GetLanguage(string authenticatedUser, string languageId)
        {
            throw new NotSupportedException("GetLanguage: the admin database is not joined to the Web API");
        }

        public Language CreateLanguage(string authenticatedUser, string transactionId, LanguageCreationData data)
        {
            throw new NotSupportedException("CreateLanguage: the admin database is not joined to the Web API");
        }

        public Language UpdateLanguage(string authenticatedUser, string transactionId, string languageId, LanguageData data, Func<Models.Language, bool> validate)
        {
            throw new NotSupportedException("UpdateLanguage: the admin database is not joined to the Web API");
        }

        public Language CreateOrReplaceLanguage(string authenticatedUser, string transactionId, string languageId, LanguageReplacementData data, Func<Models.Language, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceLanguage: the admin database is not joined to the Web API");
        }

        public bool DeleteLanguage(string authenticatedUser, string transactionId, string languageId, Func<Models.Language, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeleteLanguage: the admin database is not joined to the Web API");
        }

        public IEnumerable<AgentLanguageSummary> GetAgentLanguagesList(string authenticatedUser, string agentId)
        {
            throw new NotSupportedException("GetAgentLanguagesList: the admin database is not joined to the Web API");
        }

        public AgentLanguage GetAgentLanguage(string authenticatedUser, string agentId, string languageId)
        {
            throw new NotSupportedException("GetAgentLanguage: the admin database is not joined to the Web API");
        }

        public AgentLanguage CreateOrUpdateAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, AgentLanguageData data, Func<Models.AgentLanguage, bool> validate)
        {
            throw new NotSupportedException("CreateOrUpdateAgentLanguage: the admin database is not joined to the Web API");
        }

        public AgentLanguage CreateOrReplaceAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, AgentLanguageData data, Func<Models.AgentLanguage, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceAgentLanguage: the admin database is not joined to the Web API");
        }

        public bool DeleteAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, Func<Models.AgentLanguage, bool> validate)
        {
            throw new NotSupportedException("DeleteAgentLanguage: the admin database is not joined to the Web API");
        }

        public IEnumerable<LanguageAgentSummary> GetLanguageAgentsList(string authenticatedUser, string languageId)
        {
            throw new NotSupportedException("GetLanguageAgentsList: the admin database is not joined to the Web API");
        }

        public LanguageAgent GetLanguageAgent(string authenticatedUser, string languageId, string agentId)
        {
            throw new NotSupportedException("GetLanguageAgent: the admin database is not joined to the Web API");
        }

        public LanguageAgent CreateOrUpdateLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, LanguageAgentData data, Func<Models.LanguageAgent, bool> validate)
        {
            throw new NotSupportedException("CreateOrUpdateLanguageAgent: the admin database is not joined to the Web API");
        }

        public LanguageAgent CreateOrReplaceLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, LanguageAgentData data, Func<Models.LanguageAgent, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceLanguageAgent: the admin database is not joined to the Web API");
        }

        public bool DeleteLanguageAgent(string authenticatedUser, string languageId, string transactionId, string agentId, Func<Models.LanguageAgent, bool> validate)
        {
            throw new NotSupportedException("DeleteLanguageAgent: the admin database is not joined to the Web API");
        }

        public IEnumerable<PauseGroupSummary> GetPauseGroupsList(string authenticatedUser)
        {
            throw new NotSupportedException("GetPauseGroupsList: the admin database is not joined to the Web API");
        }

        public PauseGroup GetPauseGroup(string authenticatedUser, string pauseGroupId)
        {
            throw new NotSupportedException("GetPauseGroup: the admin database is not joined to the Web API");
        }

        public IEnumerable<PauseSummary> GetPauseGroupMembers(string authenticatedUser, string pauseGroupId)
        {
            throw new NotSupportedException("GetPauseGroupMembers: the admin database is not joined to the Web API");
        }

        public IEnumerable<PauseSummary> GetPausesList(string authenticatedUser)
        {
            throw new NotSupportedException("GetPausesList: the admin database is not joined to the Web API");
        }

        public Pause GetPause(string authenticatedUser, string pauseId)
        {
            ZalriRex.Admin.Pause p = Admin.GetPause(pauseId);
            if (p == null) return null;
            return new Models.Pause { Id = p.Id, State = State(p.Active), Description = p.Description, GroupKey = p.GroupKey, Team = TeamSummary(p.TeamId) };
        }

        public Pause CreatePause(string authenticatedUser, string transactionId, PauseCreationData data)
        {
            throw new NotSupportedException("CreatePause: the admin database is not joined to the Web API");
        }

        public Pause UpdatePause(string authenticatedUser, string transactionId, string pauseId, PauseData data, Func<Pause, bool> validate)
        {
            throw new NotSupportedException("UpdatePause: the admin database is not joined to the Web API");
        }

        public Pause CreateOrReplacePause(string authenticatedUser, string transactionId, string pauseId, PauseCreationData data, Func<Pause, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplacePause: the admin database is not joined to the Web API");
        }

        public bool DeletePause(string authenticatedUser, string transactionId, string pauseId, Func<Pause, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeletePause: the admin database is not joined to the Web API");
        }

        public IEnumerable<TeamSummary> GetTeamsList(string authenticatedUser)
        {
            return Admin.Teams.Select(t => TeamSummary(t.Id)).ToList();
        }

        public Team GetTeam(string authenticatedUser, string teamId)
        {
            ZalriRex.Admin.Team t = Admin.GetTeam(teamId);
            if (t == null) return null;
            return new Models.Team { Id = t.Id, State = State(t.Active), Description = t.Description, GroupKey = t.GroupKey, WrapupTime = t.WrapupTime, AutoReadyDelay = t.AutoReadyDelay };
        }

        public Team CreateTeam(string authenticatedUser, string transactionId, TeamCreationData data)
        {
            throw new NotSupportedException("CreateTeam: the admin database is not joined to the Web API");
        }

        public Team UpdateTeam(string authenticatedUser, string transactionId, string teamId, TeamData data, Func<Models.Team, bool> validate)
        {
            throw new NotSupportedException("UpdateTeam: the admin database is not joined to the Web API");
        }

        public Team CreateOrReplaceTeam(string authenticatedUser, string transactionId, string teamId, TeamCreationData data, Func<Models.Team, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceTeam: the admin database is not joined to the Web API");
        }

        public bool DeleteTeam(string authenticatedUser, string transactionId, string teamId, Func<Models.Team, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeleteTeam: the admin database is not joined to the Web API");
        }

        public IEnumerable<AgentTeamSummary> GetAgentTeamsList(string authenticatedUser, string agentId)
        {
            ZalriRex.Admin.Agent a = Admin.GetAgent(agentId);
            if (a == null) return null;
            return (a.AgentTeams ?? new List<ZalriRex.Admin.AgentTeam>()).Select(t => new AgentTeamSummary { Id = t.TeamId, Description = Describe(Admin.GetTeam(t.TeamId)), Uri = m_UriBuilder == null ? null : m_UriBuilder.BuildAgentTeamUri(agentId, t.TeamId) }).ToList();
        }

        public AgentTeam GetAgentTeam(string authenticatedUser, string agentId, string teamId)
        {
            ZalriRex.Admin.Agent a = Admin.GetAgent(agentId);
            var link = a == null || a.AgentTeams == null ? null : a.AgentTeams.FirstOrDefault(t => t.TeamId == teamId);
            if (link == null) return null;
            return new AgentTeam { State = AdminObjectState.Active, Team = TeamSummary(teamId), Level = link.BaseLevel };
        }

        public AgentTeam CreateOrUpdateAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, AgentTeamData data, Func<Models.AgentTeam, bool> validate)
        {
            throw new NotSupportedException("CreateOrUpdateAgentTeam: the admin database is not joined to the Web API");
        }

        public AgentTeam CreateOrReplaceAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, AgentTeamData data, Func<Models.AgentTeam, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceAgentTeam: the admin database is not joined to the Web API");
        }

        public bool DeleteAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, Func<Models.AgentTeam, bool> validate)
        {
            throw new NotSupportedException("DeleteAgentTeam: the admin database is not joined to the Web API");
        }

        public IEnumerable<TeamAgentSummary> GetTeamAgentsList(string authenticatedUser, string teamId)
        {
            if (Admin.GetTeam(teamId) == null) return null;
            return Admin.Agents.Where(a => a.AgentTeams != null && a.AgentTeams.Any(t => t.TeamId == teamId)).Select(a => new TeamAgentSummary { Id = a.Id, Description = a.Description, Uri = m_UriBuilder == null ? null : m_UriBuilder.BuildAgentUri(a.Id) }).ToList();
        }

        public TeamAgent GetTeamAgent(string authenticatedUser, string teamId, string agentId)
        {
            ZalriRex.Admin.Agent a = Admin.GetAgent(agentId);
            var link = a == null || a.AgentTeams == null ? null : a.AgentTeams.FirstOrDefault(t => t.TeamId == teamId);
            if (link == null) return null;
            return new TeamAgent { State = AdminObjectState.Active, Agent = AgentSummary(agentId), Level = link.BaseLevel };
        }

        public TeamAgent CreateOrUpdateTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, TeamAgentData data, Func<Models.TeamAgent, bool> validate)
        {
            throw new NotSupportedException("CreateOrUpdateTeamAgent: the admin database is not joined to the Web API");
        }

        public TeamAgent CreateOrReplaceTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, TeamAgentData data, Func<Models.TeamAgent, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceTeamAgent: the admin database is not joined to the Web API");
        }

        public bool DeleteTeamAgent(string authenticatedUser, string teamId, string transactionId, string agentId, Func<Models.TeamAgent, bool> validate)
        {
            throw new NotSupportedException("DeleteTeamAgent: the admin database is not joined to the Web API");
        }

        public IEnumerable<QueueSummary> GetQueuesList(string authenticatedUser)
        {
            return Admin.Queues.Select(q => QueueSummary(q.Id)).ToList();
        }

        public Queue GetQueue(string authenticatedUser, string queueId)
        {
            ZalriRex.Admin.Queue q = Admin.GetQueue(queueId);
            if (q == null) return null;
            return new Models.Queue { Id = q.Id, State = State(q.Active), Description = q.Description, GroupKey = q.GroupKey, ShortCode = q.ShortCode, Campaign = CampaignSummary(q.CampaignId), WaitResource = q.WaitResource };
        }

        public Queue CreateQueue(string authenticatedUser, string transactionId, QueueCreationData data)
        {
            throw new NotSupportedException("CreateQueue: the admin database is not joined to the Web API");
        }

        public Queue UpdateQueue(string authenticatedUser, string transactionId, string queueId, QueueData data, Func<Models.Queue, bool> validate)
        {
            throw new NotSupportedException("UpdateQueue: the admin database is not joined to the Web API");
        }

        public Queue CreateOrReplaceQueue(string authenticatedUser, string transactionId, string queueId, QueueCreationData data, Func<Models.Queue, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceQueue: the admin database is not joined to the Web API");
        }

        public bool DeleteQueue(string authenticatedUser, string transactionId, string queueId, Func<Models.Queue, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeleteQueue: the admin database is not joined to the Web API");
        }

        public IEnumerable<QueueTeamSummary> GetQueueTeamsList(string authenticatedUser, string queueId)
        {
            if (Admin.GetQueue(queueId) == null) return null;
            return Admin.Teams.Where(t => t.CrossPoints != null && t.CrossPoints.Any(c => c.QueueId == queueId)).Select(t => new QueueTeamSummary { Id = t.Id, Description = t.Description, Uri = m_UriBuilder == null ? null : m_UriBuilder.BuildQueueTeamUri(queueId, t.Id) }).ToList();
        }

        public QueueTeam GetQueueTeam(string authenticatedUser, string queueId, string teamId)
        {
            ZalriRex.Admin.Team t = Admin.GetTeam(teamId);
            var c = t == null || t.CrossPoints == null ? null : t.CrossPoints.FirstOrDefault(x => x.QueueId == queueId);
            if (c == null) return null;
            return new QueueTeam { Team = TeamSummary(teamId), State = c.State == 0 ? AdminObjectState.Inactive : AdminObjectState.Active, Level = c.BaseLevel, MinWaitTime = -1, MaxWaitTime = -1 };
        }

        public QueueTeam UpdateQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, QueueTeamData data, Func<Models.QueueTeam, bool> validate)
        {
            throw new NotSupportedException("UpdateQueueTeam: the admin database is not joined to the Web API");
        }

        public QueueTeam CreateOrReplaceQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, QueueTeamCreationData data, Func<Models.QueueTeam, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceQueueTeam: the admin database is not joined to the Web API");
        }

        public bool DeleteQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, Func<Models.QueueTeam, bool> validate)
        {
            throw new NotSupportedException("DeleteQueueTeam: the admin database is not joined to the Web API");
        }

        public IEnumerable<TeamQueueSummary> GetTeamQueuesList(string authenticatedUser, string teamId)
        {
            ZalriRex.Admin.Team t = Admin.GetTeam(teamId);
            if (t == null) return null;
            return (t.CrossPoints ?? new List<TeamCrossPoint>()).Select(c => new TeamQueueSummary { Id = c.QueueId, Description = Describe(Admin.GetQueue(c.QueueId)), Uri = m_UriBuilder == null ? null : m_UriBuilder.BuildQueueUri(c.QueueId) }).ToList();
        }

        public TeamQueue GetTeamQueue(string authenticatedUser, string teamId, string queueId)
        {
            ZalriRex.Admin.Team t = Admin.GetTeam(teamId);
            var c = t == null || t.CrossPoints == null ? null : t.CrossPoints.FirstOrDefault(x => x.QueueId == queueId);
            if (c == null) return null;
            return new TeamQueue { Queue = QueueSummary(queueId), State = c.State == 0 ? AdminObjectState.Inactive : AdminObjectState.Active, Level = c.BaseLevel, MinWaitTime = -1, MaxWaitTime = -1 };
        }

        public TeamQueue UpdateTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, TeamQueueData data, Func<Models.TeamQueue, bool> validate)
        {
            throw new NotSupportedException("UpdateTeamQueue: the admin database is not joined to the Web API");
        }

        public TeamQueue CreateOrReplaceTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, TeamQueueCreationData data, Func<Models.TeamQueue, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceTeamQueue: the admin database is not joined to the Web API");
        }

        public bool DeleteTeamQueue(string authenticatedUser, string teamId, string transactionId, string queueId, Func<Models.TeamQueue, bool> validate)
        {
            throw new NotSupportedException("DeleteTeamQueue: the admin database is not joined to the Web API");
        }

        public IEnumerable<CampaignSummary> GetCampaignsList(string authenticatedUser)
        {
            return Admin.Campaigns.Select(c => CampaignSummary(c.Id)).ToList();
        }

        public Campaign GetCampaign(string authenticatedUser, string campaignId)
        {
            ZalriRex.Admin.Campaign c = Admin.GetCampaign(campaignId);
            if (c == null) return null;
            return new Models.Campaign { Id = c.Id, State = State(c.Active), Description = c.Description, GroupKey = c.GroupKey, DatabaseName = c.DatabaseName, UserTable = c.UserTable, SystemTable = c.SystemTable, QuotasTable = c.QuotasTable,
                QuotasGranularity = c.QuotasGranularity, QuotasMinimumDelay = c.QuotasMinimumDelay, QuotasMaximumDelay = c.QuotasMaximumDelay, QuotasTimeRelatedField = c.QuotasTimeRelatedField, QuotasTimeRelatedFieldIsNow = c.QuotasTimeRelatedFieldIsNow,
                ExternalData = c.ExternalData == null || m_UriBuilder == null ? null : m_UriBuilder.ToObject(c.ExternalData.OuterXml) };
        }

        public Campaign CreateCampaign(string authenticatedUser, string transactionId, CampaignCreationData data)
        {
            throw new NotSupportedException("CreateCampaign: the admin database is not joined to the Web API");
        }

        public Campaign UpdateCampaign(string authenticatedUser, string transactionId, string campaignId, CampaignData data, Func<Models.Campaign, bool> validate)
        {
            throw new NotSupportedException("UpdateCampaign: the admin database is not joined to the Web API");
        }

        public Campaign CreateOrReplaceCampaign(string authenticatedUser, string transactionId, string campaignId, CampaignCreationData data, Func<Models.Campaign, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceCampaign: the admin database is not joined to the Web API");
        }

        public bool DeleteCampaign(string authenticatedUser, string transactionId, string campaignId, Func<Models.Campaign, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeleteCampaign: the admin database is not joined to the Web API");
        }

        public IEnumerable<CampaignFieldSummary> GetCampaignFieldsList(string authenticatedUser, string campaignId)
        {
            ZalriRex.Admin.Campaign c = Admin.GetCampaign(campaignId);
            if (c == null) return null;
            if (c.DataFieldsConfiguration == null) return new List<CampaignFieldSummary>();
            return c.DataFieldsConfiguration.Fields.Select(f => new CampaignFieldSummary { Id = f.Name, Description = f.Name, Uri = m_UriBuilder == null ? null : m_UriBuilder.BuildCampaignFieldUri(campaignId, f.Name) }).ToList();
        }

        public CampaignField GetCampaignField(string authenticatedUser, string campaignId, string fieldId)
        {
            ZalriRex.Admin.Campaign c = Admin.GetCampaign(campaignId);
            var f = c == null || c.DataFieldsConfiguration == null ? null : c.DataFieldsConfiguration.Fields.FirstOrDefault(x => x.Name == fieldId);
            if (f == null) return null;
            return new CampaignField { Id = f.Name, State = AdminObjectState.Active, Campaign = CampaignSummary(campaignId), Name = f.Name, Description = f.Name, DataType = f.DBType.ToString(), Length = f.Length, Unique = f.UniqueConstraint };
        }

        public CampaignField UpdateCampaignField(string authenticatedUser, string transactionId, string campaignId, string fieldId, CampaignFieldData data, Func<Models.CampaignField, bool> validate)
        {
            throw new NotSupportedException("UpdateCampaignField: the admin database is not joined to the Web API");
        }

        public CampaignField CreateCampaignField(string authenticatedUser, string transactionId, string campaignId, CampaignFieldCreationData data, Func<Models.Campaign, bool> validate)
        {
            throw new NotSupportedException("CreateCampaignField: the admin database is not joined to the Web API");
        }

        public bool DeleteCampaignField(string authenticatedUser, string transactionId, string campaignId, string fieldId, Func<Models.CampaignField, bool> validate)
        {
            throw new NotSupportedException("DeleteCampaignField: the admin database is not joined to the Web API");
        }

        public IEnumerable<ActivitySummary> GetCampaignActivitiesList(string authenticatedUser, string campaignId)
        {
            if (Admin.GetCampaign(campaignId) == null) return null;
            return GetActivitiesList(authenticatedUser).Where(a => a.Campaign != null && a.Campaign.Id == campaignId).ToList();
        }

        public IEnumerable<ActivitySummary> GetActivitiesList(string authenticatedUser)
        {
            return Admin.InboundActivities.Select(a => ActivitySummary(a.Id, a.CampaignId, a.Description, true)).Concat(Admin.OutboundActivities.Select(a => ActivitySummary(a.Id, a.CampaignId, a.Description, false))).ToList();
        }

        public ActivitySummary GetActivitySummary(string authenticatedUser, string activityId)
        {
            return GetActivitiesList(authenticatedUser).FirstOrDefault(a => a.Id == activityId);
        }

        public OutboundActivity GetOutboundActivity(string authenticatedUser, string campaignId, string activityId)
        {
            ZalriRex.Admin.OutboundActivity a = Admin.GetOutboundActivity(activityId);
            if (a == null || a.CampaignId != campaignId) return null;
            return new Models.OutboundActivity { Id = a.Id, State = State(a.Active), Campaign = CampaignSummary(a.CampaignId), Description = a.Description, GroupKey = a.GroupKey, Queue = QueueSummary(a.QueueId), DialingMode = a.Mode.ToString() };
        }

        public OutboundActivity CreateOutboundActivity(string authenticatedUser, string transactionId, string campaignId, OutboundActivityCreationData data)
        {
            throw new NotSupportedException("CreateOutboundActivity: the admin database is not joined to the Web API");
        }

        public OutboundActivity UpdateOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, OutboundActivityData data, Func<Models.OutboundActivity, bool> validate)
        {
            throw new NotSupportedException("UpdateOutboundActivity: the admin database is not joined to the Web API");
        }

        public OutboundActivity CreateOrReplaceOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, OutboundActivityCreationData data, Func<Models.OutboundActivity, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceOutboundActivity: the admin database is not joined to the Web API");
        }

        public bool DeleteOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, Func<Models.OutboundActivity, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeleteOutboundActivity: the admin database is not joined to the Web API");
        }

        public InboundActivity GetInboundActivity(string authenticatedUser, string campaignId, string activityId)
        {
            ZalriRex.Admin.InboundActivity a = Admin.GetInboundActivity(activityId);
            if (a == null || a.CampaignId != campaignId) return null;
            return new Models.InboundActivity { Id = a.Id, State = State(a.Active), Campaign = CampaignSummary(a.CampaignId), Description = a.Description, GroupKey = a.GroupKey, ShortCode = a.ShortCode, Queue = QueueSummary(a.QueueId) };
        }

        public InboundActivity CreateInboundActivity(string authenticatedUser, string transactionId, string campaignId, InboundActivityCreationData data)
        {
            throw new NotSupportedException("CreateInboundActivity: the admin database is not joined to the Web API");
        }

        public InboundActivity UpdateInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, InboundActivityData data, Func<Models.InboundActivity, bool> validate)
        {
            throw new NotSupportedException("UpdateInboundActivity: the admin database is not joined to the Web API");
        }

        public InboundActivity CreateOrReplaceInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, InboundActivityCreationData data, Func<Models.InboundActivity, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceInboundActivity: the admin database is not joined to the Web API");
        }

        public bool DeleteInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, Func<Models.InboundActivity, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeleteInboundActivity: the admin database is not joined to the Web API");
        }
    }
}
