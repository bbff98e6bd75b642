using System;
using System.Collections.Generic;

using ZalriRex.EventsLink;
using ZalriRex.Admin;
using ZalriRex.Data;
using ZalriRex.Database;
using ZalriRex.Database.Sql;
using NCS.Server;

namespace ZalriRex.Statistics {
  /// <summary>
  /// Agent Counter are logged in counters
  /// Teams are root counters
  /// There is one counter per Skill/Activity
  /// A Agent is in one or multiple teams
  /// Each agent has a counter for each Team/Skill tuple
  /// </summary>
  [Serializable]
  public class AgtCounterHelper : BaseCounterHelper
  {
    #region Members

    /// <summary>
    /// Queue ids already given to one of this agent's teams. A queue shared by two teams is built
    /// only under the first team that claims it, so its counters exist once per agent.
    /// </summary>
    private List<string> m_Queues = new List<string>(); // This is the list of the acitve queues
    #endregion

    #region .Net framework Helpers

    public AgtCounterHelper()
    {
      Init(DispatcherRefreshItem.Agent);
    }
    #endregion

    #region Public methods
    public List<string> Queues
    {
      get { return m_Queues; }
    }
    /// <summary>
    /// Rebuilds the team list from admin before setting the flag, so a team just added in admin can
    /// be activated. An id matching no team changes nothing.
    /// </summary>
    public void SetTeamState(AdminAccess admin, string id, bool active, ReadyCounterImpactedDelegate counterImpactDelegate)
    {
      PopulateStructureFromAdmin(admin, counterImpactDelegate);
      foreach(TeamCounterHelper thisTeamCounterHelper in Children.Values)
      {
        if (thisTeamCounterHelper.Id == id)
          thisTeamCounterHelper.Active = active;
      }
    }
    #endregion

    #region Internal methods
    /// <summary>
    /// Syncs the team children with the agent's teams in admin. Missing teams are added and teams
    /// no longer listed are removed. If the agent is not found, every team is removed.
    /// </summary>
    protected override void PopulateStructureFromAdmin(AdminAccess admin, ReadyCounterImpactedDelegate counterImpactDelegate)
    {
      Agent agent = admin.GetAgent(Id);

      // Starts as every existing key. Each team still in admin is struck off, so what remains at
      // the end is the set to remove.
      List<string> tempChildrenKeysList = new List<string>(Children.Keys);
      if (agent != null)
      {
        // Keep the teams that exist
        foreach (AgentTeam exteam in agent.AgentTeams)
        {
          if (!Children.ContainsKey(exteam.TeamId))
            Children.Add(exteam.TeamId, new TeamCounterHelper(this) { Id = exteam.TeamId });
          else if (tempChildrenKeysList.Contains(exteam.TeamId))
            tempChildrenKeysList.Remove(exteam.TeamId);
        }
      }
      // Remove the teams that changed
      foreach (string removedKey in tempChildrenKeysList)
      {
        // Remove runs before the dictionary entry is dropped so the child can report its counter
        // impact through the delegate while it is still reachable.
        foreach (string queueId in Children[removedKey].Children.Keys)
          m_Queues.Remove(queueId);
        Children[removedKey].Remove(counterImpactDelegate);
        Children.Remove(removedKey);
      }
    }
    #endregion
  }

  /// <summary>
  /// Team are the root of counters
  /// Teams have Queues
  /// Queues have Counters
  /// </summary>
  public class TeamCounterHelper : BaseCounterHelper
  {
    #region Members
    /// <summary>
    /// Gives access to the agent's shared queue list, which is read and extended during population.
    /// </summary>
    private AgtCounterHelper m_Parent = null;		// The parent helper
    #endregion

    #region .Net framework Helpers
    public TeamCounterHelper(AgtCounterHelper parent) : base()
    {
      this.m_Parent = parent;
      Init(DispatcherRefreshItem.Team);
    }
    #endregion

    #region Internal methods
    /// <summary>
    /// An inactive team only lets ready=false through, so a disabled team can leave the ready state
    /// but never enter it.
    /// </summary>
    protected override void InternalSetReadyState(AdminAccess admin, MediaType media, bool ready, ReadyCounterImpactedDelegate counterImpactDelegate)
    {
      if(Active || !ready)
        base.InternalSetReadyState(admin, media, ready, counterImpactDelegate);
    }

    /// <summary>
    /// True if the team is presently active or disabled...it's a common value
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private bool m_Active;
    public bool Active
    {
      get { return m_Active; }
      set { m_Active = value;}
    }
    /// <summary>
    /// Syncs queue children with the team's crosspoints, following the same keep, add and remove
    /// pattern used for teams.
    /// </summary>
    protected override void PopulateStructureFromAdmin(AdminAccess admin, ReadyCounterImpactedDelegate counterImpactDelegate)
    {
      Team team = admin.GetTeam(Id);

      List<string> tempChildrenKeysList = new List<string>(Children.Keys);
      if (team != null)
      {
        // Keep the queues that exist
        // Add new queues
        foreach (TeamCrossPoint crosspoint in team.CrossPoints)
        {
          // A queue already claimed by another team of the same agent is skipped and not added
          // here. When that happens, it is also not struck off this team's removal list.
          if (!Children.ContainsKey(crosspoint.QueueId) && !m_Parent.Queues.Contains(crosspoint.QueueId))
          {
            Children.Add(crosspoint.QueueId, new QueueCounterHelper() { Id = crosspoint.QueueId });
            // Recording the id on the parent makes later sibling teams skip this queue.
            m_Parent.Queues.Add(crosspoint.QueueId);
          }
          else if (tempChildrenKeysList.Contains(crosspoint.QueueId))
            tempChildrenKeysList.Remove(crosspoint.QueueId);
        }
      }
      // Remove the queues that changed
      foreach (string removedKey in tempChildrenKeysList)
      {
        // Removing a queue here also takes its id out of the parent's Queues list, so another
        // team can pick it up later in the same agent.
        m_Parent.Queues.Remove(removedKey);
        Children[removedKey].Remove(counterImpactDelegate);
        Children.Remove(removedKey);
      }
    }
    #endregion
  }

  /// <summary>
  /// Queues are the Filter for the Activities
  /// </summary>
  public class QueueCounterHelper : BaseCounterHelper
  {
    #region .Net framework Helpers
    public QueueCounterHelper()
    {
      Init(DispatcherRefreshItem.Queue);
    }
    #endregion

    #region Internal methods
    /// <summary>
    /// The children are the active activities that use this queue, either as their main queue or as
    /// one of their sub-queues. If the queue is missing or inactive, every child is removed.
    /// </summary>
    protected override void PopulateStructureFromAdmin(AdminAccess admin, ReadyCounterImpactedDelegate counterImpactDelegate)
    {
      ZalriRex.Admin.Queue queue = admin.GetQueue(Id);
      InboundActivity[] activities = admin.InboundActivities;

      //Set repopulate check
      List<string> tempExistingChildrenKeysList = new List<string>(Children.Keys);

      //tempExistingChildrenKeysList will only contain activities not related to the queue that were previously given.  

      if ((queue != null) && queue.Active)
      {
        // Check if Any activity filter need this queue
        foreach (InboundActivity activity in admin.InboundActivities)
        {
          if (queue.Id.Equals(activity.QueueId) && activity.Active) // activity queue
          {
            if (!Children.ContainsKey(activity.Id))
              Children.Add(activity.Id, new ActivityCounterHelper() { Id = activity.Id, MediaType = activity.Type });
            else if (tempExistingChildrenKeysList.Contains(activity.Id))
              tempExistingChildrenKeysList.Remove(activity.Id);
          }
          else if (activity.Active && activity.ActivityQueues != null)
          {
            // An activity that lists this queue several times is matched once, because the loop
            // breaks after the first hit.
            foreach (ActivityQueue subQueue in activity.ActivityQueues)
            {
              if (subQueue.QueueId == queue.Id) // activity subqueue
              {
                if (!Children.ContainsKey(activity.Id))
                  Children.Add(activity.Id, new ActivityCounterHelper() { Id = activity.Id, MediaType = activity.Type });
                else if (tempExistingChildrenKeysList.Contains(activity.Id))
                  tempExistingChildrenKeysList.Remove(activity.Id);
                break;
              }
            }
          }

        }
      }
      // Remove the activities that changed
      foreach (string removedKey in tempExistingChildrenKeysList)
      {
        Children[removedKey].Remove(counterImpactDelegate);
        Children.Remove(removedKey);
      }
    }

    #endregion

  }

  /// <summary>
  /// Activities are Filter by Location and/or skills
  /// They are the leef in the tree and where the counters are honestly...
  /// </summary>
  public class ActivityCounterHelper : BaseCounterHelper
  {
    #region Members
		
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private MediaType m_Media;	// The media for this counter
    #endregion

    #region .Net framework Helpers

    public ActivityCounterHelper() : base()
    {
      Init(DispatcherRefreshItem.Activity);
    }

    #endregion

    #region Public methods
    public MediaType Media
    {
      get { return m_Media; }
      set { m_Media = value; }
    }
    /// <summary>
    /// Narrows Media to Voice, Chat, Email or Unknown. In the setter, combined media values leave
    /// Media unchanged, and values not listed in the switch are ignored.
    /// </summary>
    public MediaType MediaType
    {
      get
      {
        switch (Media)
        {
          case MediaType.Voice:
            return MediaType.Voice;
          case MediaType.Chat:
            return MediaType.Chat;
          case MediaType.Email:
            return MediaType.Email;
          default:
            return MediaType.Unknown;
        }
      }
      set
      {
        switch (value)
        {
          case MediaType.Unknown:
          case MediaType.FileTransfer:
          case MediaType.Outbound:
            Media = MediaType.Unknown;
            break;
          case MediaType.Voice:
            Media = MediaType.Voice;
            break;
          case MediaType.Chat:
            Media = MediaType.Chat;
            break;
          case MediaType.Email:
            Media = MediaType.Email;
            break;
          case MediaType.VoiceChat:
          case MediaType.VoiceEmail:
          case MediaType.VoiceChatEmail:
          case MediaType.ChatEmail:
            break;
        }
      }
    }
    #endregion

    #region Internal methods
    /// <summary>
    /// Only a ready change whose media equals this leaf's Media reaches the base counter. A change
    /// for any other media is dropped.
    /// </summary>
    protected override void InternalSetReadyState(AdminAccess admin, MediaType media, bool ready, ReadyCounterImpactedDelegate counterImpactDelegate)
    {
      if (media == this.Media)
      {
        base.InternalSetReadyState(admin, media, ready, counterImpactDelegate);
      }
    }
    protected override void PopulateStructureFromAdmin(AdminAccess admin, ReadyCounterImpactedDelegate counterImpactDelegate)
    {
      // Leaf in the tree does not have children
    }
    #endregion
  }
}
