using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Microsoft.JScript;
using ZalriRex;
using ZalriRex.ApplicationServer;
using ApiModels = Belnolia.Api.Models;

namespace Belnolia.Client
{
    /// <summary>
    /// A contact handled by an agent's session. Media: 'V' voice, 'M' mail, 'C' chat, 'U' other;
    /// State: 'P' preview, 'A' alerting, 'C' connected, 'D' disconnected (wrap-up), 'X' closed.
    /// </summary>
    public class ContactInfo : IContactInfo
    {
        public ContactInfo(char media, string id)
        {
            Media = media;
            Id = id;
            StartTime = DateTime.Now;
            WrapupStarted = DateTime.MaxValue;
            ResetProgressStart();
        }

        /// <summary>
        /// A contact known only to the agent's session (e.g. a call request), not to the dispatcher
        /// </summary>
        public static ContactInfo NewDummyContact(char media)
        {
            return new ContactInfo(media, Guid.NewGuid().ToString("N")) { IsDummyContact = true };
        }

        public string Id { get; private set; }
        public char Media { get; private set; }
        public char State { get; set; }
        public bool IsDummyContact { get; private set; }
        public DateTime StartTime { get; private set; }

        public string ActivityId { get; set; }
        public string CampaignId { get; set; }
        public string ContactListId { get; set; }
        public string Queue { get; set; }
        public string Direction { get; set; }
        public string ContactType { get; set; }
        public int ContentType { get; set; }
        public string ContentLink { get; set; }
        public string ContentHandler { get; set; }
        public string Context { get; set; }
        public string CustomerId { get; set; }
        public string CustomerDescription { get; set; }
        public string Origin { get; set; }
        public string Destination { get; set; }
        public string UUI { get; set; }
        public string Language { get; set; }
        public string Script { get; set; }
        public string ScriptParams { get; set; }
        public string LastQualification { get; set; }
        public string ConsultedBy { get; set; }
        public XmlDocument ContextData { get; set; }
        public List<string> ConferenceMembers = new List<string>();

        public int AgentConnectionTimeout { get; set; }
        public int AutoAnswerDelay { get; set; }
        public bool? ShowAlertingDialog { get; set; }
        public bool? AllowShowHistory { get; set; }
        public bool? DisableManualQualification { get; set; }
        public bool IsCallbackNumberReadOnly { get; set; }
        public bool HideNumbers { get; set; }

        public bool Initiated { get; set; }
        public bool RealContact { get; set; }
        public bool WasConnected { get; set; }
        public bool OnHold { get; set; }
        public bool IsPreview { get; set; }
        public bool IsSearchMode { get; set; }
        public bool SearchModeAutoDialed { get; set; }
        public bool IsConsulting { get; set; }
        public bool IsConference { get; set; }
        public bool IsRecording { get; set; }
        public bool AgentIsRecording { get; set; }
        public RecordingAuthorizationMode RecordingForbidden { get; set; }
        public bool SystemDataUpdated { get; set; }

        public DateTime WrapupStarted { get; set; }
        public bool WrapupExtension { get; set; }
        public bool WrapupHandled { get; set; }

        public string ProgressDescription { get; private set; }
        public DateTime ProgressStartTime { get; private set; }
        public int ProgressMaxValue { get; private set; }
        public string ProgressUnits { get; private set; }
        public bool ExtendEnabled { get; set; }
        public bool? ExtendActive { get; set; }

        /// <summary>
        /// Starts the progress shown for the contact (e.g. the wrap-up or auto-dial countdown)
        /// </summary>
        public void SetProgressStart(string description, int maxValue, string units, bool extendEnabled, bool? extendActive = null)
        {
            ProgressDescription = description;
            ProgressStartTime = DateTime.Now;
            ProgressMaxValue = maxValue;
            ProgressUnits = units;
            ExtendEnabled = extendEnabled;
            ExtendActive = extendActive;
        }

        public void ResetProgressStart()
        {
            SetProgressStart(string.Empty, -1, "sec", false);
        }

        /// <summary>
        /// The contact as one line of the agent's state: "Id=..&amp;Media=..&amp;State=.." and its data
        /// </summary>
        public void ToString(StringBuilder sb)
        {
            sb.Append("Id=").Append(Id).Append("&Media=").Append(Media).Append("&State=").Append(OnHold && State == 'C' ? 'H' : State);
            sb.Append("&Direction=").Append(GlobalObject.escape(Direction));
            sb.Append("&Activity=").Append(GlobalObject.escape(ActivityId));
            sb.Append("&Queue=").Append(GlobalObject.escape(Queue));
            sb.Append("&From=").Append(GlobalObject.escape(Origin));
            sb.Append("&To=").Append(GlobalObject.escape(Destination));
            sb.Append("&Customer=").Append(GlobalObject.escape(CustomerId));
            sb.Append("&ContactListId=").Append(GlobalObject.escape(ContactListId));
            sb.AppendLine();
        }

        public ApiModels.AgentContactInfo ToApiModel()
        {
            return new ApiModels.AgentContactInfo()
            {
                Media = Media == 'V' ? ApiModels.MediaType.Phone : Media == 'M' ? ApiModels.MediaType.Email : Media == 'C' ? ApiModels.MediaType.Chat : ApiModels.MediaType.None,
                ContactId = Id,
                State = State == 'P' ? ContactState.Preview : State == 'A' ? ContactState.OnRinging : State == 'C' ? (OnHold ? ContactState.OnHold : ContactState.Connected)
                    : State == 'D' ? ContactState.AgentWrapup : State == 'X' ? ContactState.Closed : ContactState.Unknown,
                Origin = Origin,
                Destination = Destination,
                UUI = UUI,
                Language = Language,
                ActivityId = ActivityId,
                QueueId = Queue,
                Direction = Direction == "I" ? ApiModels.ContactDirection.Inbound : Direction == "O" ? ApiModels.ContactDirection.Outbound : ApiModels.ContactDirection.None,
                Context = Context,
                CustomerId = CustomerId,
                CustomerDescription = CustomerDescription,
                InternalId = ContactListId,
                Script = Script,
                CampaignId = CampaignId,
                ScriptParams = ScriptParams
            };
        }

        /// <summary>
        /// Takes back the data a workflow may have changed
        /// </summary>
        public void UpdateFromApiModel(ApiModels.AgentContactInfo model)
        {
            if (model == null)
                return;
            Origin = model.Origin;
            Destination = model.Destination;
            UUI = model.UUI;
            Language = model.Language;
            ActivityId = model.ActivityId;
            Queue = model.QueueId;
            Context = model.Context;
            CustomerId = model.CustomerId;
            CustomerDescription = model.CustomerDescription;
            ContactListId = model.InternalId;
            Script = model.Script;
            CampaignId = model.CampaignId;
            ScriptParams = model.ScriptParams;
        }
    }
}
