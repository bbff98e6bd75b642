using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using Belnolia.Api.Admin.Models;
using ZalriRex.Data;

namespace Belnolia.Api.Admin
{
    /// <summary>
    /// Writes to the admin database (the AdminAccess tables, through the data layer), directly or
    /// within a transaction: a transaction holds the writes until it is committed.
    /// </summary>
    public partial class AdminApi
    {
        private class PendingTransaction
        {
            public string User;
            public Transaction Info;
            public List<Action> Operations = new List<Action>();
        }

        private Dictionary<string, PendingTransaction> m_Transactions = new Dictionary<string, PendingTransaction>(StringComparer.OrdinalIgnoreCase);

        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        private static T Clone<T>(T item)
        {
            return (T)CloneMethod.Invoke(item, null);
        }

        private static string Ref(object identifier)
        {
            return identifier == null ? null : ((Identifier)identifier).Id;
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Runs a write now, or keeps it for the commit of the transaction named.
        /// </summary>
        private void Run(string transactionId, Action operation)
        {
            if (string.IsNullOrEmpty(transactionId))
            {
                operation();
                Admin.Refresh();
                return;
            }
            lock (m_Transactions)
            {
                PendingTransaction transaction;
                if (!m_Transactions.TryGetValue(transactionId, out transaction))
                    throw new ArgumentException("Unknown transaction " + transactionId, "transactionId");
                transaction.Operations.Add(operation);
            }
        }

        private void Save<T>(T item, bool insert)
        {
            DataManager manager = new DataManager(DatabasePurpose.All, null, m_ApiApp.AdminConnectionProperties, typeof(T));
            if (insert)
            {
                AddManager add = manager.CreateAddManager();
                add.SetObject(item);
                add.Execute();
            }
            else
            {
                UpdateManager update = manager.CreateUpdateManager();
                update.SetObject(item);
                update.Execute();
            }
            if (manager.ErrorHasOccured)
                throw new InvalidOperationException(typeof(T).Name + " could not be written to the admin database");
        }

        private void Remove<T>(params KeyValuePair<string, object>[] filters)
        {
            DataManager manager = new DataManager(DatabasePurpose.All, null, m_ApiApp.AdminConnectionProperties, typeof(T));
            RetrieveAndDeleteManager delete = manager.CreateRetrieveAndDeleteManager();
            Filter(delete, filters);
            delete.Execute();
            if (manager.ErrorHasOccured)
                throw new InvalidOperationException(typeof(T).Name + " could not be deleted from the admin database");
        }

        /// <summary>
        /// The rows of an admin table read now, those whose properties have the values given (all
        /// rows without filters; the skills table holds the languages too); null when it can't be read.
        /// </summary>
        private List<T> Rows<T>(params KeyValuePair<string, object>[] filters)
        {
            DataManager manager = new DataManager(DatabasePurpose.All, null, m_ApiApp.AdminConnectionProperties, typeof(T));
            RetrieveManager retrieve = manager.CreateRetrieveManager();
            Filter(retrieve, filters);
            object[] rows = retrieve.Execute();
            return manager.ErrorHasOccured ? null : rows.Cast<T>().ToList();
        }

        private static void Filter(RetrieveManager manager, KeyValuePair<string, object>[] filters)
        {
            for (int i = 0; i < filters.Length; i++)
            {
                if (i > 0)
                    manager.AddBoolOperation(BoolOperation.And);
                manager.AddFilter(filters[i].Key, filters[i].Value);
            }
        }

        private static KeyValuePair<string, object> By(string propertyName, object value)
        {
            return new KeyValuePair<string, object>(propertyName, value);
        }

        private TransactionSummary TransactionSummary(Transaction t)
        {
            return new TransactionSummary { Id = t.Id, Uri = t.Uri, Description = t.Id };
        }

        public IEnumerable<TransactionSummary> GetTransactionsList(string authenticatedUser)
        {
            lock (m_Transactions)
                return m_Transactions.Values.Where(t => t.User == authenticatedUser).Select(t => TransactionSummary(t.Info)).ToList();
        }

        public Transaction GetTransaction(string authenticatedUser, string tranactionId)
        {
            PendingTransaction transaction;
            lock (m_Transactions)
                return tranactionId != null && m_Transactions.TryGetValue(tranactionId, out transaction) && transaction.User == authenticatedUser ? transaction.Info : null;
        }

        public Transaction CreateTransaction(string authenticatedUser)
        {
            string id = NewId();
            PendingTransaction transaction = new PendingTransaction { User = authenticatedUser };
            transaction.Info = new Transaction { Id = id, Uri = m_UriBuilder == null ? null : m_UriBuilder.BuildTransactionUri(id), Created = DateTime.Now, CreatedBy = new UserSummary { Id = authenticatedUser, Description = authenticatedUser } };
            lock (m_Transactions)
                m_Transactions[id] = transaction;
            return transaction.Info;
        }

        public bool RollbackTransaction(string authenticatedUser, string transactionId)
        {
            lock (m_Transactions)
                return GetTransaction(authenticatedUser, transactionId) != null && m_Transactions.Remove(transactionId);
        }

        /// <summary>
        /// Runs the transaction's writes in their order; the transaction ends even when one fails.
        /// </summary>
        public bool CommitTransaction(string authenticatedUser, string transactionId)
        {
            PendingTransaction transaction;
            lock (m_Transactions)
            {
                if (GetTransaction(authenticatedUser, transactionId) == null)
                    return false;
                transaction = m_Transactions[transactionId];
                m_Transactions.Remove(transactionId);
            }
            try
            {
                foreach (Action operation in transaction.Operations)
                    operation();
            }
            finally
            {
                Admin.Refresh();
            }
            return true;
        }

        #region Mapping
        private Models.User ToModel(ZalriRex.Admin.AdminUser u)
        {
            return new Models.User { Id = u.Id, State = State(u.State > 0), Login = u.Login, FirstName = u.FirstName, LastName = u.LastName, Profile = Summary<UserProfileSummary>(u.ProfileId, u.ProfileId, b => b.BuildUserProfileUri(u.ProfileId)) };
        }

        private static void Apply(ZalriRex.Admin.AdminUser u, dynamic d)
        {
            u.Login = d.Login ?? u.Login;
            u.Password = d.Password ?? u.Password;
            u.FirstName = d.FirstName ?? u.FirstName;
            u.LastName = d.LastName ?? u.LastName;
            u.ProfileId = Ref(d.Profile) ?? u.ProfileId;
        }

        private static Models.Language ToLanguage(ZalriRex.Admin.Skill x)
        {
            return new Models.Language { Id = x.Id, State = AdminObjectState.Active, LanguageCode = x.Id, Description = x.Description };
        }

        private CampaignField ToModel(string campaignId, ZalriRex.Admin.DataFieldsConfiguration.FieldConfig f)
        {
            return new CampaignField { Id = f.Name, State = AdminObjectState.Active, Campaign = CampaignSummary(campaignId), Name = f.Name, Description = f.Name, DataType = f.DBType.ToString(), Length = f.Length, Unique = f.UniqueConstraint };
        }

        /// <summary>
        /// Writes a field into a copy of the campaign's FieldsConfig and saves the campaign: the field
        /// named fieldId (a new one when null) takes the values given, or goes when data is null.
        /// DBType is written as its number.
        /// </summary>
        private CampaignField WriteCampaignField(string transactionId, ZalriRex.Admin.Campaign campaign, string fieldId, dynamic data)
        {
            ZalriRex.Admin.Campaign c = Clone(campaign);
            XmlDocument doc = c.FieldsConfig == null ? new XmlDocument() : (XmlDocument)c.FieldsConfig.CloneNode(true);
            XmlNode root = doc.SelectSingleNode("FieldsConfig") ?? doc.AppendChild(doc.CreateElement("FieldsConfig"));
            XmlNode field = fieldId == null ? root.AppendChild(doc.CreateElement("FieldConfig"))
                : root.SelectNodes("FieldConfig").Cast<XmlNode>().First(n => n.SelectSingleNode("NewFieldName")?.InnerText == fieldId);
            if (data == null)
                root.RemoveChild(field);
            else
            {
                SetText(field, "NewFieldName", data.Name);
                SetText(field, "DBType", data.DataType == null ? null : (object)(int)Enum.Parse(typeof(ZalriRex.Admin.DataFieldsConfiguration.DBTypes), (string)data.DataType, true));
                SetText(field, "Length", data.Length);
                SetText(field, "UniqueConstraint", data.Unique);
            }
            c.FieldsConfig = doc;
            Run(transactionId, () => Save(c, false));
            return data == null ? null : ToModel(c.Id, new ZalriRex.Admin.DataFieldsConfiguration.FieldConfig(field));
        }

        private static void SetText(XmlNode node, string name, object value)
        {
            if (value != null)
                (node.SelectSingleNode(name) ?? node.AppendChild(node.OwnerDocument.CreateElement(name))).InnerText = value.ToString();
        }

        private Models.Agent ToModel(ZalriRex.Admin.Agent a)
        {
            return new Models.Agent { Id = a.Id, State = State(a.Active), Account = a.Account, FirstName = a.FirstName, LastName = a.LastName, Description = a.Description, GroupKey = a.GroupKey, Team = TeamSummary(a.TeamId) };
        }

        private static void Apply(ZalriRex.Admin.Agent a, dynamic d)
        {
            a.Account = d.Account ?? a.Account;
            a.Password = d.Password ?? a.Password;
            a.FirstName = d.FirstName ?? a.FirstName;
            a.LastName = d.LastName ?? a.LastName;
            a.Description = d.Description ?? a.Description;
            a.GroupKey = d.GroupKey ?? a.GroupKey;
            a.TeamId = Ref(d.Team) ?? a.TeamId;
        }

        private Models.Team ToModel(ZalriRex.Admin.Team t)
        {
            return new Models.Team { Id = t.Id, State = State(t.Active), Description = t.Description, GroupKey = t.GroupKey, WrapupTime = t.WrapupTime, AutoReadyDelay = t.AutoReadyDelay };
        }

        private static void Apply(ZalriRex.Admin.Team t, dynamic d)
        {
            t.Description = d.Description ?? t.Description;
            t.GroupKey = d.GroupKey ?? t.GroupKey;
            t.WrapupTime = d.WrapupTime ?? t.WrapupTime;
            t.AutoReadyDelay = d.AutoReadyDelay ?? t.AutoReadyDelay;
        }

        private Models.Queue ToModel(ZalriRex.Admin.Queue q)
        {
            return new Models.Queue { Id = q.Id, State = State(q.Active), Description = q.Description, GroupKey = q.GroupKey, ShortCode = q.ShortCode, Campaign = CampaignSummary(q.CampaignId), WaitResource = q.WaitResource };
        }

        private static void Apply(ZalriRex.Admin.Queue q, dynamic d)
        {
            q.Description = d.Description ?? q.Description;
            q.GroupKey = d.GroupKey ?? q.GroupKey;
            q.ShortCode = d.ShortCode ?? q.ShortCode;
            q.CampaignId = Ref(d.Campaign) ?? q.CampaignId;
            q.WaitResource = d.WaitResource ?? q.WaitResource;
        }

        private Models.Pause ToModel(ZalriRex.Admin.Pause p)
        {
            return new Models.Pause { Id = p.Id, State = State(p.Active), Description = p.Description, GroupKey = p.GroupKey, Team = TeamSummary(p.TeamId) };
        }

        private static void Apply(ZalriRex.Admin.Pause p, dynamic d)
        {
            p.Description = d.Description ?? p.Description;
            p.GroupKey = d.GroupKey ?? p.GroupKey;
            p.TeamId = Ref(d.Team) ?? p.TeamId;
        }

        private Models.Campaign ToModel(ZalriRex.Admin.Campaign c)
        {
            return new Models.Campaign { Id = c.Id, State = State(c.Active), Description = c.Description, GroupKey = c.GroupKey, DatabaseName = c.DatabaseName, UserTable = c.UserTable, SystemTable = c.SystemTable, QuotasTable = c.QuotasTable,
                QuotasGranularity = c.QuotasGranularity, QuotasMinimumDelay = c.QuotasMinimumDelay, QuotasMaximumDelay = c.QuotasMaximumDelay, QuotasTimeRelatedField = c.QuotasTimeRelatedField, QuotasTimeRelatedFieldIsNow = c.QuotasTimeRelatedFieldIsNow,
                ExternalData = c.ExternalData == null || m_UriBuilder == null ? null : m_UriBuilder.ToObject(c.ExternalData.OuterXml) };
        }

        private static void Apply(ZalriRex.Admin.Campaign c, dynamic d)
        {
            c.Description = d.Description ?? c.Description;
            c.GroupKey = d.GroupKey ?? c.GroupKey;
            c.UserTable = d.UserTable ?? c.UserTable;
            c.SystemTable = d.SystemTable ?? c.SystemTable;
            c.QuotasTable = d.QuotasTable ?? c.QuotasTable;
            c.QuotasTimeRelatedField = d.QuotasTimeRelatedField ?? c.QuotasTimeRelatedField;
            c.QuotasTimeRelatedFieldIsNow = d.QuotasTimeRelatedFieldIsNow ?? c.QuotasTimeRelatedFieldIsNow;
            c.QuotasGranularity = d.QuotasGranularity ?? c.QuotasGranularity;
            c.QuotasMinimumDelay = d.QuotasMinimumDelay ?? c.QuotasMinimumDelay;
            c.QuotasMaximumDelay = d.QuotasMaximumDelay ?? c.QuotasMaximumDelay;
            c.WorkflowId = Ref(d.Workflow) ?? c.WorkflowId;
            c.NumberFormat = Ref(d.NumberFormat) ?? c.NumberFormat;
            c.AppointmentsContext = Ref(d.AppointmentsContext) ?? c.AppointmentsContext;
        }

        private Models.InboundActivity ToModel(ZalriRex.Admin.InboundActivity a)
        {
            return new Models.InboundActivity { Id = a.Id, State = State(a.Active), Campaign = CampaignSummary(a.CampaignId), Description = a.Description, GroupKey = a.GroupKey, ShortCode = a.ShortCode, Queue = QueueSummary(a.QueueId) };
        }

        private static void Apply(ZalriRex.Admin.InboundActivity a, dynamic d)
        {
            a.Description = d.Description ?? a.Description;
            a.GroupKey = d.GroupKey ?? a.GroupKey;
            a.ShortCode = d.ShortCode ?? a.ShortCode;
            a.QueueId = Ref(d.Queue) ?? a.QueueId;
        }

        private Models.OutboundActivity ToModel(ZalriRex.Admin.OutboundActivity a)
        {
            return new Models.OutboundActivity { Id = a.Id, State = State(a.Active), Campaign = CampaignSummary(a.CampaignId), Description = a.Description, GroupKey = a.GroupKey, Queue = QueueSummary(a.QueueId), DialingMode = a.Mode.ToString() };
        }

        private static void Apply(ZalriRex.Admin.OutboundActivity a, dynamic d)
        {
            a.Description = d.Description ?? a.Description;
            a.GroupKey = d.GroupKey ?? a.GroupKey;
            a.QueueId = Ref(d.Queue) ?? a.QueueId;
            if (d.DialingMode != null)
                a.DialMode = (int)(ZalriRex.Admin.DialingMode)Enum.Parse(typeof(ZalriRex.Admin.DialingMode), (string)d.DialingMode, true);
        }
        #endregion

        #region Objects
        /// <summary>
        /// Update of an object: validate sees its current state (null when missing); it is
        /// written only when it exists and validate agrees.
        /// </summary>
        private TModel Update<TItem, TModel>(string transactionId, TItem current, Func<TItem, TModel> toModel, Action<TItem> apply, Func<TModel, bool> validate)
            where TItem : class where TModel : class
        {
            TModel model = current == null ? null : toModel(current);
            if (!validate(model) || current == null)
                return model;
            TItem item = Clone(current);
            apply(item);
            Run(transactionId, () => Save(item, false));
            return toModel(item);
        }

        /// <summary>
        /// Creation (current null) or replacement of an object under the id given.
        /// </summary>
        private TModel CreateOrReplace<TItem, TModel>(string transactionId, TItem current, TItem item, Func<TItem, TModel> toModel, Action<TItem> apply, Func<TModel, bool> validate)
            where TItem : class where TModel : class
        {
            if (!validate(current == null ? null : toModel(current)))
                return null;
            apply(item);
            Run(transactionId, () => Save(item, current == null));
            return toModel(item);
        }

        private TModel Create<TItem, TModel>(string transactionId, TItem item, Func<TItem, TModel> toModel, Action<TItem> apply)
            where TItem : class
        {
            apply(item);
            Run(transactionId, () => Save(item, true));
            return toModel(item);
        }

        private bool Delete<TItem, TModel>(string transactionId, TItem current, Func<TItem, TModel> toModel, Func<TModel, bool> validate, string id)
            where TItem : class where TModel : class
        {
            if (current == null || !validate(toModel(current)))
                return false;
            Run(transactionId, () => Remove<TItem>(By("Id", id)));
            return true;
        }
        #endregion
    }
}
