using System;
using System.Collections.Generic;
using System.Linq;
using Belnolia.Api.Admin.Models;
using ZalriRex.Data;
using AdminAccess = ZalriRex.Admin.AdminAccess;
using TeamCrossPoint = ZalriRex.Admin.TeamCrossPoint;

namespace Belnolia.Api.Admin
{
    /// <summary>
    /// The administration API over the application's AdminAccess: the objects it holds (agents,
    /// teams, queues, campaigns and their fields, activities, pauses, team links, skills and
    /// languages) are read from it and written to the admin database; the tables it does not hold
    /// (users, agent skills and languages, pause groups) are read from the admin database directly.
    /// Skill writes, the skill-to-agents direction and the CreateOrReplace variants of the skill and
    /// language links are not served (no controller calls them); dynamic parameter definitions have
    /// no administration object in the server.
    /// </summary>
    public partial class AdminApi : IAdminApi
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
        private PauseSummary PauseSummary(string id) { return Summary<PauseSummary>(id, Describe(id == null ? null : Admin.GetPause(id)), b => b.BuildPauseUri(id)); }

        private ActivitySummary ActivitySummary(string id, string campaignId, string description, bool inbound)
        {
            ActivitySummary summary = Summary<ActivitySummary>(id, description, b => b.BuildActivityUri(campaignId, id));
            summary.Campaign = CampaignSummary(campaignId);
            summary.Inbound = inbound;
            return summary;
        }

        private void CheckCampaign(string campaignId)
        {
            if (Admin.GetCampaign(campaignId) == null)
                throw new ArgumentException("Unknown campaign " + campaignId, "campaignId");
        }

        private ZalriRex.Admin.InboundActivity CurrentInboundActivity(string campaignId, string activityId)
        {
            ZalriRex.Admin.InboundActivity a = Admin.GetInboundActivity(activityId);
            return a != null && a.CampaignId == campaignId ? a : null;
        }

        private ZalriRex.Admin.OutboundActivity CurrentOutboundActivity(string campaignId, string activityId)
        {
            ZalriRex.Admin.OutboundActivity a = Admin.GetOutboundActivity(activityId);
            return a != null && a.CampaignId == campaignId ? a : null;
        }

        #region Links
        private ZalriRex.Admin.AgentTeam AgentTeamLink(string agentId, string teamId)
        {
            ZalriRex.Admin.Agent a = Admin.GetAgent(agentId);
            return a == null || a.AgentTeams == null ? null : a.AgentTeams.FirstOrDefault(t => t.TeamId == teamId);
        }

        private AgentTeam ToAgentTeam(ZalriRex.Admin.AgentTeam link) { return new AgentTeam { State = AdminObjectState.Active, Team = TeamSummary(link.TeamId), Level = link.BaseLevel }; }
        private TeamAgent ToTeamAgent(ZalriRex.Admin.AgentTeam link) { return new TeamAgent { State = AdminObjectState.Active, Agent = AgentSummary(link.AgentId), Level = link.BaseLevel }; }

        private T SetAgentTeam<T>(string transactionId, string agentId, string teamId, float level, Func<ZalriRex.Admin.AgentTeam, T> toModel, Func<T, bool> validate) where T : class
        {
            ZalriRex.Admin.AgentTeam current = AgentTeamLink(agentId, teamId);
            if (!validate(current == null ? null : toModel(current)))
                return null;
            if (Admin.GetAgent(agentId) == null || Admin.GetTeam(teamId) == null)
                throw new ArgumentException("Unknown agent or team");
            ZalriRex.Admin.AgentTeam link = current == null ? new ZalriRex.Admin.AgentTeam { Id = NewId(), AgentId = agentId, TeamId = teamId } : Clone(current);
            link.BaseLevel = (int)level;
            Run(transactionId, () => Save(link, current == null));
            return toModel(link);
        }

        private bool DeleteAgentTeamLink<T>(string transactionId, string agentId, string teamId, Func<ZalriRex.Admin.AgentTeam, T> toModel, Func<T, bool> validate) where T : class
        {
            ZalriRex.Admin.AgentTeam current = AgentTeamLink(agentId, teamId);
            if (current == null || !validate(toModel(current)))
                return false;
            Run(transactionId, () => Remove<ZalriRex.Admin.AgentTeam>(By("AgentId", agentId), By("TeamId", teamId)));
            return true;
        }

        private TeamCrossPoint CrossPoint(string teamId, string queueId)
        {
            ZalriRex.Admin.Team t = Admin.GetTeam(teamId);
            return t == null || t.CrossPoints == null ? null : t.CrossPoints.FirstOrDefault(x => x.QueueId == queueId);
        }

        private TeamQueue ToTeamQueue(TeamCrossPoint c) { return new TeamQueue { Queue = QueueSummary(c.QueueId), State = c.State == 0 ? AdminObjectState.Inactive : AdminObjectState.Active, Level = c.BaseLevel, MinWaitTime = -1, MaxWaitTime = -1 }; }
        private QueueTeam ToQueueTeam(TeamCrossPoint c) { return new QueueTeam { Team = TeamSummary(c.TeamId), State = c.State == 0 ? AdminObjectState.Inactive : AdminObjectState.Active, Level = c.BaseLevel, MinWaitTime = -1, MaxWaitTime = -1 }; }

        private T UpdateCrossPoint<T>(string transactionId, string teamId, string queueId, float? level, Func<TeamCrossPoint, T> toModel, Func<T, bool> validate) where T : class
        {
            TeamCrossPoint current = CrossPoint(teamId, queueId);
            T model = current == null ? null : toModel(current);
            if (!validate(model) || current == null)
                return model;
            TeamCrossPoint link = Clone(current);
            link.BaseLevel = level.HasValue ? (int)level.Value : link.BaseLevel;
            Run(transactionId, () => Save(link, false));
            return toModel(link);
        }

        private T SetCrossPoint<T>(string transactionId, string teamId, string queueId, float level, Func<TeamCrossPoint, T> toModel, Func<T, bool> validate) where T : class
        {
            TeamCrossPoint current = CrossPoint(teamId, queueId);
            if (!validate(current == null ? null : toModel(current)))
                return null;
            if (Admin.GetTeam(teamId) == null || Admin.GetQueue(queueId) == null)
                throw new ArgumentException("Unknown team or queue");
            TeamCrossPoint link = current == null ? new TeamCrossPoint { Id = NewId(), TeamId = teamId, QueueId = queueId, State = 1 } : Clone(current);
            link.BaseLevel = (int)level;
            Run(transactionId, () => Save(link, current == null));
            return toModel(link);
        }

        private ZalriRex.Admin.AgentSkill AgentSkillLink(string agentId, string skillId)
        {
            return Rows<ZalriRex.Admin.AgentSkill>(By("AgentId", agentId), By("SkillId", skillId))?.FirstOrDefault();
        }

        /// <summary>
        /// The skills (or languages) of an agent, or the agents of a skill (agentId null); null when that one is unknown.
        /// </summary>
        private IEnumerable<T> AgentSkillLinks<T>(string agentId, string skillId, Func<ZalriRex.Admin.AgentSkill, T> select)
        {
            if (agentId != null ? Admin.GetAgent(agentId) == null : Admin.GetSkill(skillId) == null) return null;
            return Rows<ZalriRex.Admin.AgentSkill>(agentId != null ? By("AgentId", agentId) : By("SkillId", skillId))?.Select(select).ToList();
        }

        private AgentSkill ToAgentSkill(ZalriRex.Admin.AgentSkill l) { return new AgentSkill { State = AdminObjectState.Active, Skill = Summary<SkillSummary>(l.SkillId, Describe(Admin.GetSkill(l.SkillId)), b => b.BuildSkillUri(l.SkillId)), Level = l.Level }; }
        private AgentLanguage ToAgentLanguage(ZalriRex.Admin.AgentSkill l) { return new AgentLanguage { State = AdminObjectState.Active, Language = Summary<LanguageSummary>(l.SkillId, Describe(Admin.GetSkill(l.SkillId)), b => b.BuildLanguageUri(l.SkillId)), Level = l.Level }; }
        private LanguageAgent ToLanguageAgent(ZalriRex.Admin.AgentSkill l) { return new LanguageAgent { State = AdminObjectState.Active, Agent = AgentSummary(l.AgentId), Level = l.Level }; }

        /// <summary>
        /// Creates or updates the level of an agent in a skill or language; null when either is unknown.
        /// </summary>
        private T SetAgentSkill<T>(string transactionId, string agentId, string skillId, float level, Func<ZalriRex.Admin.AgentSkill, T> toModel, Func<T, bool> validate) where T : class
        {
            if (Admin.GetAgent(agentId) == null || Admin.GetSkill(skillId) == null)
                return null;
            ZalriRex.Admin.AgentSkill current = AgentSkillLink(agentId, skillId);
            ZalriRex.Admin.AgentSkill link = current == null ? new ZalriRex.Admin.AgentSkill { Id = NewId(), AgentId = agentId, SkillId = skillId } : Clone(current);
            return CreateOrReplace(transactionId, current, link, toModel, x => x.Level = (int)level, validate);
        }

        private bool DeleteAgentSkillLink<T>(string transactionId, string agentId, string skillId, Func<ZalriRex.Admin.AgentSkill, T> toModel, Func<T, bool> validate) where T : class
        {
            ZalriRex.Admin.AgentSkill current = AgentSkillLink(agentId, skillId);
            return Delete(transactionId, current, toModel, validate, current?.Id);
        }

        private bool DeleteCrossPoint<T>(string transactionId, string teamId, string queueId, Func<TeamCrossPoint, T> toModel, Func<T, bool> validate) where T : class
        {
            TeamCrossPoint current = CrossPoint(teamId, queueId);
            if (current == null || !validate(toModel(current)))
                return false;
            Run(transactionId, () => Remove<TeamCrossPoint>(By("TeamId", teamId), By("QueueId", queueId)));
            return true;
        }
        #endregion

        /// <summary>
        /// The server keeps the values of the dynamic parameters (DynamicParameterRules) but no
        /// definition of them, so none is found; callers then use the parameter as it comes.
        /// </summary>
        public DynamicParameterDefinition GetDynamicParameterDefinition(string parameterId)
        {
            return null;
        }

        public DynamicParameterDefinition GetDynamicParameterDefinition(string parentId, string shortCode)
        {
            return null;
        }

        public void SetUriBuilder(IApiUriBuilder uriBuilder)
        {
            m_UriBuilder = uriBuilder;
        }

        public IEnumerable<UserSummary> GetUsersList(string authenticatedUser)
        {
            return Rows<ZalriRex.Admin.AdminUser>()?.Select(u => Summary<UserSummary>(u.Id, u.Login, b => b.BuildUserUri(u.Id))).ToList();
        }

        public User GetUser(string authenticatedUser, string userId)
        {
            ZalriRex.Admin.AdminUser x = UserRow(userId);
            return x == null ? null : ToModel(x);
        }

        public User CreateUser(string authenticatedUser, string transactionId, UserCreationData data)
        {
            return Create(transactionId, new ZalriRex.Admin.AdminUser { Id = NewId(), State = 1 }, ToModel, x => Apply(x, data));
        }

        public User UpdateUser(string authenticatedUser, string transactionId, string userId, UserData data, Func<Models.User, bool> validate)
        {
            return Update(transactionId, UserRow(userId), ToModel, x => Apply(x, data), validate);
        }

        public User CreateOrReplaceUser(string authenticatedUser, string transactionId, string userId, UserCreationData data, Func<Models.User, bool> validate)
        {
            return CreateOrReplace(transactionId, UserRow(userId), new ZalriRex.Admin.AdminUser { Id = userId, State = 1 }, ToModel, x => Apply(x, data), validate);
        }

        public bool DeleteUser(string authenticatedUser, string transactionId, string userId, Func<Models.User, bool> validate, bool cascade)
        {
            return Delete(transactionId, UserRow(userId), ToModel, validate, userId);
        }

        public IEnumerable<AgentSummary> GetAgentsList(string authenticatedUser)
        {
            return Admin.Agents.Select(x => AgentSummary(x.Id)).ToList();
        }

        public Agent GetAgent(string authenticatedUser, string agentId)
        {
            ZalriRex.Admin.Agent x = Admin.GetAgent(agentId);
            return x == null ? null : ToModel(x);
        }

        public Agent CreateAgent(string authenticatedUser, string transactionId, AgentCreationData data)
        {
            return Create(transactionId, new ZalriRex.Admin.Agent { Id = NewId(), State = 1 }, ToModel, x => Apply(x, data));
        }

        public Agent UpdateAgent(string authenticatedUser, string transactionId, string agentId, AgentData data, Func<Models.Agent, bool> validate)
        {
            return Update(transactionId, Admin.GetAgent(agentId), ToModel, x => Apply(x, data), validate);
        }

        public Agent CreateOrReplaceAgent(string authenticatedUser, string transactionId, string agentId, AgentCreationData data, Func<Models.Agent, bool> validate)
        {
            return CreateOrReplace(transactionId, Admin.GetAgent(agentId), new ZalriRex.Admin.Agent { Id = agentId, State = 1 }, ToModel, x => Apply(x, data), validate);
        }

        public bool DeleteAgent(string authenticatedUser, string transactionId, string agentId, Func<Models.Agent, bool> validate, bool cascade)
        {
            return Delete(transactionId, Admin.GetAgent(agentId), ToModel, validate, agentId);
        }

        public IEnumerable<SkillSummary> GetSkillsList(string authenticatedUser)
        {
            return Rows<ZalriRex.Admin.Skill>()?.Select(x => Summary<SkillSummary>(x.Id, x.Description, b => b.BuildSkillUri(x.Id))).ToList();
        }

        public Skill GetSkill(string authenticatedUser, string skillId)
        {
            ZalriRex.Admin.Skill x = Admin.GetSkill(skillId);
            return x == null ? null : new Skill { Id = x.Id, State = AdminObjectState.Active, Description = x.Description };
        }

        public Skill CreateSkill(string authenticatedUser, string transactionId, SkillCreationData data)
        {
            throw new NotSupportedException("CreateSkill: no administration object of the server holds it");
        }

        public Skill UpdateSkill(string authenticatedUser, string transactionId, string skillId, SkillData data, Func<Models.Skill, bool> validate)
        {
            throw new NotSupportedException("UpdateSkill: no administration object of the server holds it");
        }

        public Skill CreateOrReplaceSkill(string authenticatedUser, string transactionId, string skillId, SkillCreationData data, Func<Models.Skill, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceSkill: no administration object of the server holds it");
        }

        public bool DeleteSkill(string authenticatedUser, string transactionId, string skillId, Func<Models.Skill, bool> validate, bool cascade)
        {
            throw new NotSupportedException("DeleteSkill: no administration object of the server holds it");
        }

        public IEnumerable<AgentSkillSummary> GetAgentSkillsList(string authenticatedUser, string agentId)
        {
            return AgentSkillLinks(agentId, null, l => Summary<AgentSkillSummary>(l.SkillId, Describe(Admin.GetSkill(l.SkillId)), b => b.BuildAgentSkillUri(agentId, l.SkillId)));
        }

        public AgentSkill GetAgentSkill(string authenticatedUser, string agentId, string skillId)
        {
            ZalriRex.Admin.AgentSkill link = AgentSkillLink(agentId, skillId);
            return link == null ? null : ToAgentSkill(link);
        }

        public AgentSkill CreateOrUpdateAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, AgentSkillData data, Func<Models.AgentSkill, bool> validate)
        {
            return SetAgentSkill(transactionId, agentId, skillId, data.Level, ToAgentSkill, validate);
        }

        public AgentSkill CreateOrReplaceAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, AgentSkillData data, Func<Models.AgentSkill, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceAgentSkill: no administration object of the server holds it");
        }

        public bool DeleteAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, Func<Models.AgentSkill, bool> validate)
        {
            return DeleteAgentSkillLink(transactionId, agentId, skillId, ToAgentSkill, validate);
        }

        public IEnumerable<SkillAgentSummary> GetSkillAgentsList(string authenticatedUser, string skillId)
        {
            throw new NotSupportedException("GetSkillAgentsList: no administration object of the server holds it");
        }

        public SkillAgent GetSkillAgent(string authenticatedUser, string skillId, string agentId)
        {
            throw new NotSupportedException("GetSkillAgent: no administration object of the server holds it");
        }

        public SkillAgent CreateOrUpdateSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, SkillAgentData data, Func<Models.SkillAgent, bool> validate)
        {
            throw new NotSupportedException("CreateOrUpdateSkillAgent: no administration object of the server holds it");
        }

        public SkillAgent CreateOrReplaceSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, SkillAgentData data, Func<Models.SkillAgent, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceSkillAgent: no administration object of the server holds it");
        }

        public bool DeleteSkillAgent(string authenticatedUser, string skillId, string transactionId, string agentId, Func<Models.SkillAgent, bool> validate)
        {
            throw new NotSupportedException("DeleteSkillAgent: no administration object of the server holds it");
        }

        public IEnumerable<LanguageSummary> GetLanguagesList(string authenticatedUser)
        {
            return Rows<ZalriRex.Admin.Skill>()?.Select(x => Summary<LanguageSummary>(x.Id, x.Description, b => b.BuildLanguageUri(x.Id))).ToList();
        }

        public Language GetLanguage(string authenticatedUser, string languageId)
        {
            ZalriRex.Admin.Skill x = Admin.GetSkill(languageId);
            return x == null ? null : ToLanguage(x);
        }

        public Language CreateLanguage(string authenticatedUser, string transactionId, LanguageCreationData data)
        {
            if (Admin.GetSkill(data.LanguageCode) != null)
                throw new ArgumentException("Language " + data.LanguageCode + " exists", "data");
            return Create(transactionId, new ZalriRex.Admin.Skill { Id = data.LanguageCode }, ToLanguage, x => x.Description = data.Description);
        }

        public Language UpdateLanguage(string authenticatedUser, string transactionId, string languageId, LanguageData data, Func<Models.Language, bool> validate)
        {
            return Update(transactionId, Admin.GetSkill(languageId), ToLanguage, x => x.Description = data.Description ?? x.Description, validate);
        }

        public Language CreateOrReplaceLanguage(string authenticatedUser, string transactionId, string languageId, LanguageReplacementData data, Func<Models.Language, bool> validate)
        {
            return CreateOrReplace(transactionId, Admin.GetSkill(languageId), new ZalriRex.Admin.Skill { Id = languageId }, ToLanguage, x => x.Description = data.Description, validate);
        }

        public bool DeleteLanguage(string authenticatedUser, string transactionId, string languageId, Func<Models.Language, bool> validate, bool cascade)
        {
            return Delete(transactionId, Admin.GetSkill(languageId), ToLanguage, validate, languageId);
        }

        public IEnumerable<AgentLanguageSummary> GetAgentLanguagesList(string authenticatedUser, string agentId)
        {
            return AgentSkillLinks(agentId, null, l => Summary<AgentLanguageSummary>(l.SkillId, Describe(Admin.GetSkill(l.SkillId)), b => b.BuildAgentLanguageUri(agentId, l.SkillId)));
        }

        public AgentLanguage GetAgentLanguage(string authenticatedUser, string agentId, string languageId)
        {
            ZalriRex.Admin.AgentSkill link = AgentSkillLink(agentId, languageId);
            return link == null ? null : ToAgentLanguage(link);
        }

        public AgentLanguage CreateOrUpdateAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, AgentLanguageData data, Func<Models.AgentLanguage, bool> validate)
        {
            return SetAgentSkill(transactionId, agentId, languageId, data.Level, ToAgentLanguage, validate);
        }

        public AgentLanguage CreateOrReplaceAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, AgentLanguageData data, Func<Models.AgentLanguage, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceAgentLanguage: no administration object of the server holds it");
        }

        public bool DeleteAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, Func<Models.AgentLanguage, bool> validate)
        {
            return DeleteAgentSkillLink(transactionId, agentId, languageId, ToAgentLanguage, validate);
        }

        public IEnumerable<LanguageAgentSummary> GetLanguageAgentsList(string authenticatedUser, string languageId)
        {
            return AgentSkillLinks(null, languageId, l => Summary<LanguageAgentSummary>(l.AgentId, Describe(Admin.GetAgent(l.AgentId)), b => b.BuildAgentUri(l.AgentId)));
        }

        public LanguageAgent GetLanguageAgent(string authenticatedUser, string languageId, string agentId)
        {
            ZalriRex.Admin.AgentSkill link = AgentSkillLink(agentId, languageId);
            return link == null ? null : ToLanguageAgent(link);
        }

        public LanguageAgent CreateOrUpdateLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, LanguageAgentData data, Func<Models.LanguageAgent, bool> validate)
        {
            return SetAgentSkill(transactionId, agentId, languageId, data.Level, ToLanguageAgent, validate);
        }

        public LanguageAgent CreateOrReplaceLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, LanguageAgentData data, Func<Models.LanguageAgent, bool> validate)
        {
            throw new NotSupportedException("CreateOrReplaceLanguageAgent: no administration object of the server holds it");
        }

        // the controller passes transactionId before languageId (the interface names them the other way)
        public bool DeleteLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, Func<Models.LanguageAgent, bool> validate)
        {
            return DeleteAgentSkillLink(transactionId, agentId, languageId, ToLanguageAgent, validate);
        }

        public IEnumerable<PauseGroupSummary> GetPauseGroupsList(string authenticatedUser)
        {
            return Rows<ZalriRex.Admin.PauseGroup>()?.Select(g => Summary<PauseGroupSummary>(g.Id, g.Description, b => b.BuildPauseGroupUri(g.Id))).ToList();
        }

        public PauseGroup GetPauseGroup(string authenticatedUser, string pauseGroupId)
        {
            ZalriRex.Admin.PauseGroup x = Rows<ZalriRex.Admin.PauseGroup>(By("Id", pauseGroupId))?.FirstOrDefault();
            return x == null ? null : new PauseGroup { Id = x.Id, State = State(x.Active), Description = x.Description, GroupKey = x.GroupKey };
        }

        public IEnumerable<PauseSummary> GetPauseGroupMembers(string authenticatedUser, string pauseGroupId)
        {
            if (GetPauseGroup(authenticatedUser, pauseGroupId) == null) return null;
            return Rows<ZalriRex.Admin.Pause>(By("PauseGroupId", pauseGroupId))?.Select(p => Summary<PauseSummary>(p.Id, p.Description, b => b.BuildPauseUri(p.Id))).ToList();
        }

        private ZalriRex.Admin.AdminUser UserRow(string userId)
        {
            return Rows<ZalriRex.Admin.AdminUser>(By("Id", userId))?.FirstOrDefault();
        }

        public IEnumerable<PauseSummary> GetPausesList(string authenticatedUser)
        {
            return Rows<ZalriRex.Admin.Pause>()?.Select(p => Summary<PauseSummary>(p.Id, p.Description, b => b.BuildPauseUri(p.Id))).ToList();
        }

        public Pause GetPause(string authenticatedUser, string pauseId)
        {
            ZalriRex.Admin.Pause x = Admin.GetPause(pauseId);
            return x == null ? null : ToModel(x);
        }

        public Pause CreatePause(string authenticatedUser, string transactionId, PauseCreationData data)
        {
            return Create(transactionId, new ZalriRex.Admin.Pause { Id = NewId(), Active = true }, ToModel, x => Apply(x, data));
        }

        public Pause UpdatePause(string authenticatedUser, string transactionId, string pauseId, PauseData data, Func<Pause, bool> validate)
        {
            return Update(transactionId, Admin.GetPause(pauseId), ToModel, x => Apply(x, data), validate);
        }

        public Pause CreateOrReplacePause(string authenticatedUser, string transactionId, string pauseId, PauseCreationData data, Func<Pause, bool> validate)
        {
            return CreateOrReplace(transactionId, Admin.GetPause(pauseId), new ZalriRex.Admin.Pause { Id = pauseId, Active = true }, ToModel, x => Apply(x, data), validate);
        }

        public bool DeletePause(string authenticatedUser, string transactionId, string pauseId, Func<Pause, bool> validate, bool cascade)
        {
            return Delete(transactionId, Admin.GetPause(pauseId), ToModel, validate, pauseId);
        }

        public IEnumerable<TeamSummary> GetTeamsList(string authenticatedUser)
        {
            return Admin.Teams.Select(x => TeamSummary(x.Id)).ToList();
        }

        public Team GetTeam(string authenticatedUser, string teamId)
        {
            ZalriRex.Admin.Team x = Admin.GetTeam(teamId);
            return x == null ? null : ToModel(x);
        }

        public Team CreateTeam(string authenticatedUser, string transactionId, TeamCreationData data)
        {
            return Create(transactionId, new ZalriRex.Admin.Team { Id = NewId(), State = 1 }, ToModel, x => Apply(x, data));
        }

        public Team UpdateTeam(string authenticatedUser, string transactionId, string teamId, TeamData data, Func<Models.Team, bool> validate)
        {
            return Update(transactionId, Admin.GetTeam(teamId), ToModel, x => Apply(x, data), validate);
        }

        public Team CreateOrReplaceTeam(string authenticatedUser, string transactionId, string teamId, TeamCreationData data, Func<Models.Team, bool> validate)
        {
            return CreateOrReplace(transactionId, Admin.GetTeam(teamId), new ZalriRex.Admin.Team { Id = teamId, State = 1 }, ToModel, x => Apply(x, data), validate);
        }

        public bool DeleteTeam(string authenticatedUser, string transactionId, string teamId, Func<Models.Team, bool> validate, bool cascade)
        {
            return Delete(transactionId, Admin.GetTeam(teamId), ToModel, validate, teamId);
        }

        public IEnumerable<AgentTeamSummary> GetAgentTeamsList(string authenticatedUser, string agentId)
        {
            ZalriRex.Admin.Agent a = Admin.GetAgent(agentId);
            if (a == null) return null;
            return (a.AgentTeams ?? new List<ZalriRex.Admin.AgentTeam>()).Select(t => Summary<AgentTeamSummary>(t.TeamId, Describe(Admin.GetTeam(t.TeamId)), b => b.BuildAgentTeamUri(agentId, t.TeamId))).ToList();
        }

        public AgentTeam GetAgentTeam(string authenticatedUser, string agentId, string teamId)
        {
            ZalriRex.Admin.AgentTeam link = AgentTeamLink(agentId, teamId);
            return link == null ? null : ToAgentTeam(link);
        }

        public AgentTeam CreateOrUpdateAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, AgentTeamData data, Func<Models.AgentTeam, bool> validate)
        {
            return SetAgentTeam(transactionId, agentId, teamId, data.Level, ToAgentTeam, validate);
        }

        public AgentTeam CreateOrReplaceAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, AgentTeamData data, Func<Models.AgentTeam, bool> validate)
        {
            return SetAgentTeam(transactionId, agentId, teamId, data.Level, ToAgentTeam, validate);
        }

        public bool DeleteAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, Func<Models.AgentTeam, bool> validate)
        {
            return DeleteAgentTeamLink(transactionId, agentId, teamId, ToAgentTeam, validate);
        }

        public IEnumerable<TeamAgentSummary> GetTeamAgentsList(string authenticatedUser, string teamId)
        {
            if (Admin.GetTeam(teamId) == null) return null;
            return Admin.Agents.Where(a => a.AgentTeams != null && a.AgentTeams.Any(t => t.TeamId == teamId)).Select(a => Summary<TeamAgentSummary>(a.Id, a.Description, b => b.BuildAgentUri(a.Id))).ToList();
        }

        public TeamAgent GetTeamAgent(string authenticatedUser, string teamId, string agentId)
        {
            ZalriRex.Admin.AgentTeam link = AgentTeamLink(agentId, teamId);
            return link == null ? null : ToTeamAgent(link);
        }

        public TeamAgent CreateOrUpdateTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, TeamAgentData data, Func<Models.TeamAgent, bool> validate)
        {
            return SetAgentTeam(transactionId, agentId, teamId, data.Level, ToTeamAgent, validate);
        }

        public TeamAgent CreateOrReplaceTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, TeamAgentData data, Func<Models.TeamAgent, bool> validate)
        {
            return SetAgentTeam(transactionId, agentId, teamId, data.Level, ToTeamAgent, validate);
        }

        // the controller passes transactionId before teamId (the interface names them the other way)
        public bool DeleteTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, Func<Models.TeamAgent, bool> validate)
        {
            return DeleteAgentTeamLink(transactionId, agentId, teamId, ToTeamAgent, validate);
        }

        public IEnumerable<QueueSummary> GetQueuesList(string authenticatedUser)
        {
            return Admin.Queues.Select(x => QueueSummary(x.Id)).ToList();
        }

        public Queue GetQueue(string authenticatedUser, string queueId)
        {
            ZalriRex.Admin.Queue x = Admin.GetQueue(queueId);
            return x == null ? null : ToModel(x);
        }

        public Queue CreateQueue(string authenticatedUser, string transactionId, QueueCreationData data)
        {
            return Create(transactionId, new ZalriRex.Admin.Queue { Id = NewId(), State = 1 }, ToModel, x => Apply(x, data));
        }

        public Queue UpdateQueue(string authenticatedUser, string transactionId, string queueId, QueueData data, Func<Models.Queue, bool> validate)
        {
            return Update(transactionId, Admin.GetQueue(queueId), ToModel, x => Apply(x, data), validate);
        }

        public Queue CreateOrReplaceQueue(string authenticatedUser, string transactionId, string queueId, QueueCreationData data, Func<Models.Queue, bool> validate)
        {
            return CreateOrReplace(transactionId, Admin.GetQueue(queueId), new ZalriRex.Admin.Queue { Id = queueId, State = 1 }, ToModel, x => Apply(x, data), validate);
        }

        public bool DeleteQueue(string authenticatedUser, string transactionId, string queueId, Func<Models.Queue, bool> validate, bool cascade)
        {
            return Delete(transactionId, Admin.GetQueue(queueId), ToModel, validate, queueId);
        }

        public IEnumerable<QueueTeamSummary> GetQueueTeamsList(string authenticatedUser, string queueId)
        {
            if (Admin.GetQueue(queueId) == null) return null;
            return Admin.Teams.Where(t => t.CrossPoints != null && t.CrossPoints.Any(c => c.QueueId == queueId)).Select(t => Summary<QueueTeamSummary>(t.Id, t.Description, b => b.BuildQueueTeamUri(queueId, t.Id))).ToList();
        }

        public QueueTeam GetQueueTeam(string authenticatedUser, string queueId, string teamId)
        {
            TeamCrossPoint link = CrossPoint(teamId, queueId);
            return link == null ? null : ToQueueTeam(link);
        }

        public QueueTeam UpdateQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, QueueTeamData data, Func<Models.QueueTeam, bool> validate)
        {
            return UpdateCrossPoint(transactionId, teamId, queueId, data.Level, ToQueueTeam, validate);
        }

        public QueueTeam CreateOrReplaceQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, QueueTeamCreationData data, Func<Models.QueueTeam, bool> validate)
        {
            return SetCrossPoint(transactionId, teamId, queueId, data.Level, ToQueueTeam, validate);
        }

        public bool DeleteQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, Func<Models.QueueTeam, bool> validate)
        {
            return DeleteCrossPoint(transactionId, teamId, queueId, ToQueueTeam, validate);
        }

        public IEnumerable<TeamQueueSummary> GetTeamQueuesList(string authenticatedUser, string teamId)
        {
            ZalriRex.Admin.Team t = Admin.GetTeam(teamId);
            if (t == null) return null;
            return (t.CrossPoints ?? new List<TeamCrossPoint>()).Select(c => Summary<TeamQueueSummary>(c.QueueId, Describe(Admin.GetQueue(c.QueueId)), b => b.BuildQueueUri(c.QueueId))).ToList();
        }

        public TeamQueue GetTeamQueue(string authenticatedUser, string teamId, string queueId)
        {
            TeamCrossPoint link = CrossPoint(teamId, queueId);
            return link == null ? null : ToTeamQueue(link);
        }

        public TeamQueue UpdateTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, TeamQueueData data, Func<Models.TeamQueue, bool> validate)
        {
            return UpdateCrossPoint(transactionId, teamId, queueId, data.Level, ToTeamQueue, validate);
        }

        public TeamQueue CreateOrReplaceTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, TeamQueueCreationData data, Func<Models.TeamQueue, bool> validate)
        {
            return SetCrossPoint(transactionId, teamId, queueId, data.Level, ToTeamQueue, validate);
        }

        // the controller passes transactionId before teamId (the interface names them the other way)
        public bool DeleteTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, Func<Models.TeamQueue, bool> validate)
        {
            return DeleteCrossPoint(transactionId, teamId, queueId, ToTeamQueue, validate);
        }

        public IEnumerable<CampaignSummary> GetCampaignsList(string authenticatedUser)
        {
            return Admin.Campaigns.Select(x => CampaignSummary(x.Id)).ToList();
        }

        public Campaign GetCampaign(string authenticatedUser, string campaignId)
        {
            ZalriRex.Admin.Campaign x = Admin.GetCampaign(campaignId);
            return x == null ? null : ToModel(x);
        }

        public Campaign CreateCampaign(string authenticatedUser, string transactionId, CampaignCreationData data)
        {
            return Create(transactionId, new ZalriRex.Admin.Campaign { Id = NewId(), State = 1 }, ToModel, x => Apply(x, data));
        }

        public Campaign UpdateCampaign(string authenticatedUser, string transactionId, string campaignId, CampaignData data, Func<Models.Campaign, bool> validate)
        {
            return Update(transactionId, Admin.GetCampaign(campaignId), ToModel, x => Apply(x, data), validate);
        }

        public Campaign CreateOrReplaceCampaign(string authenticatedUser, string transactionId, string campaignId, CampaignCreationData data, Func<Models.Campaign, bool> validate)
        {
            return CreateOrReplace(transactionId, Admin.GetCampaign(campaignId), new ZalriRex.Admin.Campaign { Id = campaignId, State = 1 }, ToModel, x => Apply(x, data), validate);
        }

        public bool DeleteCampaign(string authenticatedUser, string transactionId, string campaignId, Func<Models.Campaign, bool> validate, bool cascade)
        {
            return Delete(transactionId, Admin.GetCampaign(campaignId), ToModel, validate, campaignId);
        }

        public IEnumerable<CampaignFieldSummary> GetCampaignFieldsList(string authenticatedUser, string campaignId)
        {
            ZalriRex.Admin.Campaign c = Admin.GetCampaign(campaignId);
            if (c == null) return null;
            if (c.DataFieldsConfiguration == null) return new List<CampaignFieldSummary>();
            return c.DataFieldsConfiguration.Fields.Select(f => Summary<CampaignFieldSummary>(f.Name, f.Name, b => b.BuildCampaignFieldUri(campaignId, f.Name))).ToList();
        }

        public CampaignField GetCampaignField(string authenticatedUser, string campaignId, string fieldId)
        {
            ZalriRex.Admin.Campaign c = Admin.GetCampaign(campaignId);
            var f = c == null || c.DataFieldsConfiguration == null ? null : c.DataFieldsConfiguration.Fields.FirstOrDefault(x => x.Name == fieldId);
            return f == null ? null : ToModel(campaignId, f);
        }

        public CampaignField UpdateCampaignField(string authenticatedUser, string transactionId, string campaignId, string fieldId, CampaignFieldData data, Func<Models.CampaignField, bool> validate)
        {
            CampaignField current = GetCampaignField(authenticatedUser, campaignId, fieldId);
            if (!validate(current) || current == null)
                return current;
            return WriteCampaignField(transactionId, Admin.GetCampaign(campaignId), fieldId, data);
        }

        public CampaignField CreateCampaignField(string authenticatedUser, string transactionId, string campaignId, CampaignFieldCreationData data, Func<Models.Campaign, bool> validate)
        {
            ZalriRex.Admin.Campaign c = Admin.GetCampaign(campaignId);
            if (!validate(c == null ? null : ToModel(c)) || c == null)
                return null;
            if (string.IsNullOrEmpty(data.Name) || GetCampaignField(authenticatedUser, campaignId, data.Name) != null)
                throw new ArgumentException("A new field needs a name of its own", "data");
            return WriteCampaignField(transactionId, c, null, data);
        }

        public bool DeleteCampaignField(string authenticatedUser, string transactionId, string campaignId, string fieldId, Func<Models.CampaignField, bool> validate)
        {
            CampaignField current = GetCampaignField(authenticatedUser, campaignId, fieldId);
            if (current == null || !validate(current))
                return false;
            WriteCampaignField(transactionId, Admin.GetCampaign(campaignId), fieldId, null);
            return true;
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
            ZalriRex.Admin.OutboundActivity x = CurrentOutboundActivity(campaignId, activityId);
            return x == null ? null : ToModel(x);
        }

        public OutboundActivity CreateOutboundActivity(string authenticatedUser, string transactionId, string campaignId, OutboundActivityCreationData data)
        {
            CheckCampaign(campaignId);
            return Create(transactionId, new ZalriRex.Admin.OutboundActivity { Id = NewId(), CampaignId = campaignId, State = 1 }, ToModel, x => Apply(x, data));
        }

        public OutboundActivity UpdateOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, OutboundActivityData data, Func<Models.OutboundActivity, bool> validate)
        {
            return Update(transactionId, CurrentOutboundActivity(campaignId, activityId), ToModel, x => Apply(x, data), validate);
        }

        public OutboundActivity CreateOrReplaceOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, OutboundActivityCreationData data, Func<Models.OutboundActivity, bool> validate)
        {
            CheckCampaign(campaignId);
            return CreateOrReplace(transactionId, CurrentOutboundActivity(campaignId, activityId), new ZalriRex.Admin.OutboundActivity { Id = activityId, CampaignId = campaignId, State = 1 }, ToModel, x => Apply(x, data), validate);
        }

        public bool DeleteOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, Func<Models.OutboundActivity, bool> validate, bool cascade)
        {
            return Delete(transactionId, CurrentOutboundActivity(campaignId, activityId), ToModel, validate, activityId);
        }

        public InboundActivity GetInboundActivity(string authenticatedUser, string campaignId, string activityId)
        {
            ZalriRex.Admin.InboundActivity x = CurrentInboundActivity(campaignId, activityId);
            return x == null ? null : ToModel(x);
        }

        public InboundActivity CreateInboundActivity(string authenticatedUser, string transactionId, string campaignId, InboundActivityCreationData data)
        {
            CheckCampaign(campaignId);
            return Create(transactionId, new ZalriRex.Admin.InboundActivity { Id = NewId(), CampaignId = campaignId, State = 1 }, ToModel, x => Apply(x, data));
        }

        public InboundActivity UpdateInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, InboundActivityData data, Func<Models.InboundActivity, bool> validate)
        {
            return Update(transactionId, CurrentInboundActivity(campaignId, activityId), ToModel, x => Apply(x, data), validate);
        }

        public InboundActivity CreateOrReplaceInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, InboundActivityCreationData data, Func<Models.InboundActivity, bool> validate)
        {
            CheckCampaign(campaignId);
            return CreateOrReplace(transactionId, CurrentInboundActivity(campaignId, activityId), new ZalriRex.Admin.InboundActivity { Id = activityId, CampaignId = campaignId, State = 1 }, ToModel, x => Apply(x, data), validate);
        }

        public bool DeleteInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, Func<Models.InboundActivity, bool> validate, bool cascade)
        {
            return Delete(transactionId, CurrentInboundActivity(campaignId, activityId), ToModel, validate, activityId);
        }
    }
}
