/*
 * Wraps an admin inbound or outbound activity for the dialer and owns the contacts provider built
 * for it. Update copies the admin values, builds campaign filters, disposes any previous provider,
 * creates a new one (the database provider or a type named in settings), then takes its data
 * sources; a failure there leaves an empty source list. Several getters return fixed values for
 * inbound activities. For outbound activities, the cached planning can override Paused and Mode at
 * the moment of each call. The second namespace hooks the app domain's resolve events so an
 * assembly is loaded from an embedded resource.
 */
using System;
using System.Collections.Specialized;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;

namespace ZalriRex.Dialer
{
    public class DialerActivity : IDisposable
    {
        #region Private Members

        string id;
        string campaignId;
        string description;
        bool active;
        string queueId;
        int adminCategories = 0;
        /// <summary>
        /// Set by Update only when the provider implements IBlackListVerifier; otherwise it keeps
        /// its previous value.
        /// </summary>
        bool contactProviderVerifiesBlackList = false;
        bool enqueueCallbacks;
        bool paused;
        bool inbound;
        string locationId;
        DialingMode mode;
        AbandonRateMode abandonRateMode;
        int maxAbandons;
        int maxDialingPerAgent;
        int dialPerAgent;
        MediaType type;
        string callbackActivityId;
        IContactsDataSource[] dsList;
        
        readonly ApplicationServer.Diagnostics.IMonitoring monitoring;
        readonly DialerEngine engine;
        IContactsProvider cp;

        #endregion

        #region Constructor

        /// <summary>
        /// Act as a wrapper object
        /// </summary>
        public DialerActivity(DialerEngine engine, IActivity adminData, ApplicationServer.Diagnostics.IMonitoring monitoring)
        {
            this.engine = engine;
            this.monitoring = monitoring;
            // All setup happens in Update, which reads engine and monitoring, so both must be
            // assigned first.
            this.Update(adminData);         
        }

        #endregion

        #region Public Accessors

        public bool ContactProviderVerifiesBlackList
        {
            get
            {
                return this.contactProviderVerifiesBlackList;
            }
        }

        public int AdminActivityCategories
        {
            get
            {
                return this.adminCategories;
            }
        }

        public string Id
        {
            get { return this.id; }
        }

        public bool EnqueueCallbacks
        {
            get { return this.enqueueCallbacks; }
        }

        public string CampaignId
        {
            get { return this.campaignId; }
        }

        public string Description
        {
            get { return this.description; }
        }

        public bool Active
        {
            get { return this.active; }
        }

        public bool Paused
        {
            get 
            {
                // Inbound activities are never paused here. For outbound ones, a Paused closing
                // action in the cached planning at this moment wins over the stored flag.
                if (!this.inbound)
                {
                    if (this.engine.Admin.CheckCachedPlanning(this.Id, DateTime.Now)?.OutboundClosingActionValue == OutboundClosingAction.Paused)
                        return true;
                    return this.paused;
                }
                return false;
            }
        }



        public string QueueId
        {
            get { return this.queueId; }
        }

        public string LocationId
        {
            // Inbound activities have no location; outbound ones return the copied value.
            get { return this.inbound == true ? null : this.locationId; }
        }

        public DialingMode Mode
        {
            get 
            { 
                if (!this.inbound)
                {
                    ClosedAction ca = this.engine.Admin.CheckCachedPlanning(this.Id, DateTime.Now);
                    // A Mode closing action carries the mode in Param as the enum's integer value,
                    // and int.Parse throws if Param is not an integer. Inbound activities always
                    // return Direct.
                    if (ca?.OutboundClosingActionValue == OutboundClosingAction.Mode)
                        return (DialingMode)int.Parse(ca.Param);
                    return this.mode;
                }
                else return DialingMode.Direct;
            }
        }

        public AbandonRateMode AbandonRateMode
        {
            get { return this.inbound == true ? AbandonRateMode.AbandonRate : this.abandonRateMode; }
        }

        public MediaType Media
        {
            get { return this.type; }
        }

        public int MaxAbandonRate
        {
            // For inbound activities the value is fixed at 0, and the two per-agent getters below
            // are fixed at 1.
            get { return this.inbound == true ? 0 : this.maxAbandons; }
        }

        public int MaxDialingPerAgent
        {
            get { return this.inbound == true ? 1 : this.maxDialingPerAgent; }
        }

        public int DialPerAgent
        {
            get { return this.inbound == true ? 1 : this.dialPerAgent; }
        }

        public IContactsDataSource[] ContactsDataSources
        {
            get { return this.dsList; }
            set { this.dsList = value; }
        }

        public IContactsDataSource[] OrderedContactsDataSources
        {
            get 
            {
                if (this.dsList != null)
                {
                    // Sorts a copy, so the order of ContactsDataSources, which
                    // GetContactDatasourceIndex uses, is left untouched. Array.Sort needs the
                    // sources to be comparable and throws InvalidOperationException otherwise. A
                    // null list gives an empty array.
                    IContactsDataSource[] ds = new IContactsDataSource[this.dsList.Length];
                    Array.Copy(this.dsList, ds, ds.Length);
                    Array.Sort(ds);
                    return ds;
                }
                else
                    return new IContactsDataSource[0];
            }
        }

        public IContactsDataSource GetContactDatasource(string contactListId)
        {
            // Looks for an exact Id match first. With no match, a null contactListId falls back to
            // the only source when there is exactly one.
            for (int i = 0; i < this.dsList.Length; i++)
            {
                if (this.dsList[i].Id.Equals(contactListId))
                {
                    return this.dsList[i];
                }
            }

            if (contactListId == null && this.dsList.Length == 1)
                return this.dsList[0];

            return null;
        }

        public int GetContactDatasourceIndex(string contactListId)
        {
            // The index is into the unsorted dsList, not into OrderedContactsDataSources; -1 means
            // no match.
            for (int i = 0; i < this.dsList.Length; i++)
            {
                if (this.dsList[i].Id.Equals(contactListId))
                {
                    return i;
                }
            }
            return -1;
        }

        public bool IsInbound
        {
            get { return this.inbound; }
        }

        public string CallbackActivityId
        {
            // Only inbound activities carry a callback activity; outbound ones return null.
            get { return this.inbound == true ? this.callbackActivityId : null; }
        }

        #endregion

        #region Public Methods

        public void Update(IActivity adminData)
        {
            // Anything that is not an InboundActivity is cast to OutboundActivity below, so any
            // other IActivity type throws InvalidCastException before the provider is touched.
            this.inbound = adminData is InboundActivity;

            this.id = adminData.Id;
            this.campaignId = adminData.CampaignId;
            this.description = adminData.Description;
            this.active = adminData.Active;
            this.queueId = adminData.QueueId;
            this.type = adminData.Type;

            if (this.inbound)
            {
                // For inbound activities, the outbound-only fields keep their earlier values, and
                // the getters hide most of them.
                this.callbackActivityId = ((InboundActivity)adminData).CallbackActivityId;
            }
            else
            {
                this.adminCategories = ((OutboundActivity)adminData).BlackListCategory;
                this.enqueueCallbacks = ((OutboundActivity)adminData).EnqueueCallbacks;
                this.paused = ((OutboundActivity)adminData).Paused;
                this.locationId = ((OutboundActivity)adminData).LocationId;
                this.mode = ((OutboundActivity)adminData).Mode;
                this.abandonRateMode = ((OutboundActivity)adminData).AbandonRateInterpretation;
                this.maxAbandons = ((OutboundActivity)adminData).MaxAbandons;
                this.maxDialingPerAgent = ((OutboundActivity)adminData).MaxDialPerAgent;
                this.dialPerAgent = ((OutboundActivity)adminData).DialPerAgent;
            }
            
            NameValueCollection ccFilters = new NameValueCollection();

            Campaign cpg = null;
            try
            {
                // A failed campaign lookup is swallowed, and the provider then receives an empty
                // filter collection.
                cpg = this.engine.Admin.GetCampaign(adminData.CampaignId);
            }
            catch
            {
            }

            if (cpg != null)
            {
                // The filter keys are fixed names. Numeric and boolean campaign settings are
                // passed as strings.
                ccFilters.Add("AppointmentsContext", cpg.AppointmentsContext);
                ccFilters.Add("SystemTable", cpg.SystemTable);
                ccFilters.Add("QuotasTable", cpg.QuotasTable);
                ccFilters.Add("QuotasTimeRelatedField", cpg.QuotasTimeRelatedField);
                ccFilters.Add("QuotasGranularity", cpg.QuotasGranularity.ToString());
                ccFilters.Add("CampaignId", cpg.Id);
                ccFilters.Add("QuotasMinimumDelay", cpg.QuotasMinimumDelay.ToString());
                ccFilters.Add("QuotasMaximumDelay", cpg.QuotasMaximumDelay.ToString());
                ccFilters.Add("QuotasTimeRelatedFieldIsNow", cpg.QuotasTimeRelatedFieldIsNow.ToString());
            }

            if (this.cp != null)
            {
                // The old provider is disposed before the new one is built.
                this.cp.Dispose();
            }

            try 
            {
                // An empty ContactsProviderType selects the built-in DBContactsProvider.
                if (string.IsNullOrEmpty(this.engine.DialerSettings.ContactsProviderType))
                    this.cp = new DBContactsProvider(
                        adminData.DataSources, adminData.Type, 
                        this.engine.DialerSettings, adminData.Id, 
                        ccFilters, this.engine.Admin);
                else
                {
                    try
                    {
                        // First tries a constructor that takes the admin access as a sixth
                        // argument, then falls back to the five-argument one. A type that does not
                        // implement IContactsProvider yields null, which fails at the Monitoring
                        // assignment and lands in the outer catch.
                        cp = Activator.CreateInstance(Type.GetType(this.engine.DialerSettings.ContactsProviderType), new object[] {
                            adminData.DataSources, adminData.Type, 
                            this.engine.DialerSettings, adminData.Id, 
                            ccFilters, this.engine.Admin }) as IContactsProvider;
                    }
                    catch
                    {
                        cp = Activator.CreateInstance(Type.GetType(this.engine.DialerSettings.ContactsProviderType), new object[] {
                            adminData.DataSources, adminData.Type, 
                            this.engine.DialerSettings, adminData.Id, 
                            ccFilters}) as IContactsProvider;
                    }
                }

                if (this.cp is IBlackListVerifier)
                {
                    // The engine supplies the blacklist provider for this activity id, used
                    // together with the outbound categories.
                    contactProviderVerifiesBlackList = ((IBlackListVerifier)cp).InitBlackListVerification(
                        this.engine.GetBlackListProvider(adminData.Id), this.adminCategories);
                }
                this.cp.Monitoring = this.monitoring;
                this.dsList = this.cp.DataSources;
            }
            catch (Exception ex)
            {
                // Any failure leaves the activity with no data sources instead of throwing; the
                // exception only goes to trace output.
                this.dsList = new IContactsDataSource[0];
                System.Diagnostics.Trace.WriteLine(ex);
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Exceptions raised while disposing the provider are ignored.
            try
            {
                if (this.cp != null)
                {
                    this.cp.Dispose();
                }
            }
            catch
            {
                 // never mind
            }
        }

        #endregion
    }
}

namespace A
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.Versioning;
    using System.Security.Permissions;

    internal class EmbeddedResourceResolver
    {
        /// <summary>
        /// Assembly loaded by the static constructor; OnResourceResolve serves resources from it.
        /// </summary>
        static readonly Assembly ass;

        static EmbeddedResourceResolver()
        {
            // The handlers are registered before the Assembly.Load below, so that load is answered
            // by OnAssemblyResolve.
            AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(EmbeddedResourceResolver.OnResourceResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(EmbeddedResourceResolver.OnAssemblyResolve);
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string txt = EmbeddedResourceResolver.GetResourceName(executingAssembly);
            EmbeddedResourceResolver.ass = Assembly.Load(txt);
        }

        public EmbeddedResourceResolver()
        {
        }

        /// <summary>
        /// Empty; calling it touches the type, which runs the static constructor first.
        /// </summary>
        internal static void Initialize()
        {
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string text = EmbeddedResourceResolver.GetResourceName(executingAssembly);
            // Only requests for the generated name are served. Returning null leaves the request
            // to normal resolution or other handlers.
            if (args.Name.StartsWith(text))
            {
                Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(text);
                // Passes the resource stream and 97L to KQ.A, and loads the returned bytes as an
                // assembly.
                byte[] bytes = KQ.A(97L, manifestResourceStream);
                return Assembly.Load(bytes);
            }
            return null;
        }

        private static string GetResourceName(Assembly assembly)
        {
            string fullName = assembly.FullName;
            int num = fullName.IndexOf(',');
            if (num >= 0)
            {
                fullName = fullName.Substring(0, num);
            }
            return fullName + "&";
        }

        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            // Returns the loaded assembly only if it has a resource with exactly the requested
            // name; otherwise returns null.
            if (EmbeddedResourceResolver.ass != null)
            {
                string[] manifestResourceNames = EmbeddedResourceResolver.ass.GetManifestResourceNames();
                string[] array = manifestResourceNames;
                int num = 0;
                while (num < array.Length)
                {
                    string b = array[num];
                    if (b == args.Name)
                    {
                        return EmbeddedResourceResolver.ass;
                    }
                    num++;
                }
                return null;
            }
            // Reached only when ass is null, so this returns null.
            return EmbeddedResourceResolver.ass;
        }
    }
}
