/*
 * Serves an application's files over HTTP. Requests whose file name contains ".nsp" are read from
 * disk and may record a contact qualification or save posted record fields. They are then rendered
 * by replacing <%=...%> tags, while any other name with an extension goes to a static file
 * processor. Load reads the files root and settings, and Start must find the dispatcher and admin
 * access modules before ProcessRequest can use them. ProcessRequest gathers ids from the query,
 * calls SetQualification, applies posted fields through UpdateHelper, reads the contact's record
 * from the campaign database and hands it to ReplaceTags, which builds the qualification menu
 * through QualificationsList and the recursive BuildSubMenu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Data;
using System.Data.SqlClient;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;

using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Admin;
using ZalriRex.Translations;
using System.Text;

namespace ZalriRex
{
	/// <summary>
	/// Per-request state lives in locals of ProcessRequest; the fields only hold configuration and
	/// modules set once in Load and Start.
	/// </summary>
	public class CrBaseDataScript : ZalriRex.ApplicationServer.BaseApplication
	{
		
		/// <summary>
		/// Runs the base Load first and stops with false if it fails. Each setting read is wrapped
		/// so that a missing "filesPath" or "filesSettings" entry, or a path GetFullPath rejects,
		/// leaves the field null instead of failing the load; a relative filesPath is resolved
		/// against the process's current directory.
		/// </summary>
		public override bool Load(string appID, IApplicationDefinition appDefinition)
		{
			Monitoring.Log(String.Format("Loading application..."), "CrBaseDataScript", MonitoringLevel.Info);
			if(!base.Load(appID,appDefinition))
				return false;
			try
			{
				m_StaticFilesPath= Path.GetFullPath(appDefinition.Settings["filesPath"]);;
			}
			catch
			{
			}
			try
			{
				m_StaticFilesSettings = appDefinition.Settings["filesSettings"];
			}
			catch
			{
			}
			// The logged path is empty when filesPath could not be read, which makes a missing
			// setting visible at load time.
			Monitoring.Log(String.Format("Files path: {0}",m_StaticFilesPath), "CrBaseDataScript", MonitoringLevel.Info);
			return true;
		}

		private static char[] QuerySeparator = new char[]{'&'};
		private static char[] ValueSeparator = new char[]{'='};
		
		/// <summary>
		/// Both modules are looked up by name in the shared Domain; a missing one, or one of
		/// another type (the as cast then yields null), makes Start return false without calling
		/// base.Start. Admin access is checked first, so only its message is logged when both are
		/// absent.
		/// </summary>
		public override bool Start()
		{
			m_Dispatcher = Domain["Dispatcher"] as IDispatcher;
			m_AdminAccess = Domain["AdminAccess"] as AdminAccess;
			if(m_AdminAccess == null)
			{
				Monitoring.Log("Could not start script because there is no available admin access module","CRBaseDataScript");
				return false;
			}
			if(m_Dispatcher == null)
			{
				Monitoring.Log("Could not start script because there is no available dispatcher module","CRBaseDataScript");
				return false;
			}
			Monitoring.Log(String.Format("Starting application..."), "CrBaseDataScript", MonitoringLevel.Info);
			return base.Start();
		}

		public override bool Unload()
		{
			return base.Unload();
		}

		IDispatcher m_Dispatcher = null;
		/// <summary>
		/// Absolute root for every file this application serves, set in Load; request path segments
		/// are joined onto it.
		/// </summary>
		private string m_StaticFilesPath;
		private string m_StaticFilesSettings;
		private AdminAccess m_AdminAccess;
		/// <summary>
		/// Created on the first request for a non-.nsp file and reused for every later one.
		/// </summary>
		private ZalriRex.ApplicationServer.Applications.StaticFilesProcessor m_StaticFilesProcessor = null;
		
		/// <summary>
		/// Handles one request and ends with a 404, a rendered page or a hand-off to the static
		/// processor. For .nsp pages the steps run in a fixed order: header, query ids, contact
		/// lookup, qualification, POST update, tag replacement; the update must come before the
		/// database read so the page shows the values just saved.
		/// </summary>
		public override void ProcessRequest(IHttpRequest request)
		{
			string strAgId = null;
			string strCtlstId = null;
			string strCtid = null;
			string strCustomerId = null;
			string strAcid = null;
			string strRequireQualification = null;
			string strCallbackTel = null;
			string strCallbackDate = null;
			string strQualifLabel = null;
			string strPostQualifUrl = null;
			string strPostQualifCallbackUrl = null;
			string strAutoExec = null;
			string oApplicationPath = m_StaticFilesPath;
			Uri requestPath = request.Url;
			// One UpdateHelper per request collects the posted Data. fields until ApplyUpdate is
			// called.
			UpdateHelper uh = new UpdateHelper(m_AdminAccess);
			// Starts at segment 2 to skip the leading "/" and the application's own segment. For
			// /app/scripts/page.nsp the segments are "/", "app/", "scripts/", "page.nsp", so the
			// path becomes root\scripts\page.nsp; each trailing '/' becomes '\' and any leading
			// one is trimmed.
			for(int i=2;i<requestPath.Segments.Length;i++)
			{
				oApplicationPath = Path.Combine(oApplicationPath,requestPath.Segments[i].Replace('/','\\').TrimStart('\\'));
			}
			// A last segment without a dot is answered with 404. The .nsp test is a
			// case-insensitive substring match, so "Page.NSP" and "a.nsp.old" both take the
			// server-side branch.
			if(Path.GetFileName(oApplicationPath).IndexOf('.') < 0)
			{
				request.Reject((int)System.Net.HttpStatusCode.NotFound);
			}
			else if(Path.GetFileName(oApplicationPath).IndexOf(".nsp",StringComparison.OrdinalIgnoreCase) >= 0)
			{
				//Server side processing
				string filePath = oApplicationPath;
				if(!File.Exists(filePath))
				{
					request.Reject((int)System.Net.HttpStatusCode.NotFound);
				}
				else
				{
					// The whole page is read as text on each request; the headers mark it as UTF-8
					// HTML and make it expire at once, so a browser refetches it after every
					// qualification or post.
					string content = File.ReadAllText(filePath);
					string nowqs = DateTime.UtcNow.ToString("r");
					request.Response.Headers.Add("content-type", "text/html; charset=utf-8");
					request.Response.Headers.Add("accept-charset", "utf-8");
					request.Response.Headers.Add("Date", nowqs);
					request.Response.Headers.Add("Cache-Control", "no-cache");
					request.Response.Headers.Add("Expires", nowqs);		
					// An optional "<%@ ... %>" header names the pages qualification links point
					// to, e.g. <%@ PostQualifPage=done.nsp PostQualifCallbackPage=cb.nsp %>.
					// Attributes are split on spaces, then on the first '=', so a value cannot
					// contain spaces; unknown attributes are ignored.
					if(content.StartsWith("<%@"))
					{
						int closingTag = content.IndexOf("%>",2);
						if(closingTag > 0)
						{
							string strNspHeader = content.Substring("<%@".Length,closingTag - "<%@".Length);
							string[] strNspHeaderContent = strNspHeader.Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries);
							for(int i=0;i<strNspHeaderContent.Length;i++)
							{
								string[] attrEq = strNspHeaderContent[i].Split(new char[]{'='},2,StringSplitOptions.RemoveEmptyEntries);
								if(attrEq.Length >= 2)
								{
									if(attrEq[0].Equals("PostQualifPage"))
									{
										strPostQualifUrl = attrEq[1];
									}
									else if(attrEq[0].Equals("PostQualifCallbackPage"))
									{
										strPostQualifCallbackUrl = attrEq[1];
									}
								}
							}
							// The header is cut from the page so it never reaches the browser;
							// when its closing "%>" is missing the content is kept whole and only
							// a log entry is written.
							content = content.Substring(closingTag + "%>".Length);
						}
						else
						{
							BaseApplication.Monitoring.Log("Invalid nsp file content (unclosed nsp header)", "BrateVex");
						}
					}
					// Uri.Query keeps its leading '?', hence the split on both '?' and '&'. This
					// pass reads four URL-unescaped values by prefix match, so "CallbackTelHome=x"
					// is read as CallbackTel, and a later duplicate key overwrites an earlier one.
					// A bare "Autoexec=" splits into a single element because empty entries are
					// removed, and is logged as invalid.
					if(!String.IsNullOrEmpty(requestPath.Query))
					{
						string[] querySplit = requestPath.Query.Split(new char[]{'?','&'},StringSplitOptions.RemoveEmptyEntries);
						for(int i=0;i<querySplit.Length;i++)
						{
							if(querySplit[i].StartsWith("RequireQualification"))
							{
								string[] attrEq = querySplit[i].Split(new char[]{'='},2,StringSplitOptions.RemoveEmptyEntries);
								if(attrEq.Length == 2)
								{
									string value = attrEq[1];
									value = Uri.UnescapeDataString(value);
									strRequireQualification = value;
								}
								else
								{
									BaseApplication.Monitoring.Log(String.Format("Invalid parameter while trying to set qualification ({0})", requestPath.Query), "BrateVex");
								}
							}
							if(querySplit[i].StartsWith("CallbackDte"))
							{
								string[] attrEq = querySplit[i].Split(new char[]{'='},2,StringSplitOptions.RemoveEmptyEntries);
								if(attrEq.Length == 2)
								{
									string value = attrEq[1];
									value = Uri.UnescapeDataString(value);
									strCallbackDate = value;
								}
								else
								{
									BaseApplication.Monitoring.Log(String.Format("Invalid parameter while trying to set callback time ({0})", requestPath.Query), "BrateVex");
								}
							}
							if(querySplit[i].StartsWith("CallbackTel"))
							{
								string[] attrEq = querySplit[i].Split(new char[]{'='},2,StringSplitOptions.RemoveEmptyEntries);
								if(attrEq.Length == 2)
								{
									string value = attrEq[1];
									value = Uri.UnescapeDataString(value);
									strCallbackTel = value;
								}
								else
								{
									BaseApplication.Monitoring.Log(String.Format("Invalid parameter while trying to set callback tel ({0})", requestPath.Query), "BrateVex");
								}
							}
							if(querySplit[i].StartsWith("Autoexec"))
							{
								string[] attrEq = querySplit[i].Split(new char[]{'='},2,StringSplitOptions.RemoveEmptyEntries);
								if(attrEq.Length == 2)
								{
									string value = attrEq[1];
									value = Uri.UnescapeDataString(value);
									strAutoExec = value;
								}
								else
								{
									BaseApplication.Monitoring.Log(String.Format("Invalid parameter while trying to set autoexec ({0})", requestPath.Query), "BrateVex");
								}
							}
						}
						// The second pass reads the ids as raw text, without unescaping. AgId is
						// also stored in the session under "ScAgentId", replacing any earlier
						// value, so later requests in that session can find the agent.
						querySplit = requestPath.Query.Split(new char[]{'?','&'},System.StringSplitOptions.RemoveEmptyEntries);
						for(int i=0;i<querySplit.Length;i++)
						{
							if(querySplit[i].StartsWith("AcId"))
							{
								string[] attrEq = querySplit[i].Split(new char[]{'='},2,StringSplitOptions.RemoveEmptyEntries);
								if(attrEq.Length >= 2)
								{
									strAcid = attrEq[1];
								}
							}
							else if(querySplit[i].StartsWith("AgId"))
							{
								string[] attrEq = querySplit[i].Split(new char[]{'='},2,StringSplitOptions.RemoveEmptyEntries);
								if(attrEq.Length >= 2)
								{
									strAgId = attrEq[1];
									if(request.Session != null)
									{
										if(request.Session.ContainsKey("ScAgentId"))
											request.Session["ScAgentId"] = strAgId;
										else
											request.Session.Add("ScAgentId",strAgId);
									}
									else
										BaseApplication.Monitoring.Log("No session available when trying to store the agent id","BrateVex",MonitoringLevel.Warning);
								}
							}
							else if(querySplit[i].StartsWith("CtId"))
							{
								string[] attrEq = querySplit[i].Split(new char[]{'='},2,StringSplitOptions.RemoveEmptyEntries);
								if(attrEq.Length >= 2)
								{
									strCtid = attrEq[1];
								}
							}
						}
					}
					//Get contact data
					if(!String.IsNullOrEmpty(strCtid))
					{
						// The dispatcher returns values in the order of the requested names, so
						// index 0 is the contact list id and index 1 the customer id; a non-string
						// value becomes null.
						object[] data = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact,strCtid,new string[]{"@@ContactListId","@@CustomerId"});
						if(data != null)
						{
							strCtlstId = data[0] as string;
							strCustomerId = data[1] as string;
						}
					}
					//Process qualification
					if(!String.IsNullOrEmpty(strRequireQualification))
					{
						// SetQualification returns false only when a callback date cannot be
						// parsed; other problems are logged there and still return true.
						if(!SetQualification(strRequireQualification, strAgId, strCtid, strCallbackDate, strCallbackTel))
							strAutoExec = String.Empty;	//En cas d'erreur pendant la qualification on bloque le script
						// The label only feeds the Qualification.Description tag; any failure in
						// the lookup leaves it null, which renders as nothing.
						try
						{
							strQualifLabel= this.m_AdminAccess.GetQualification(strRequireQualification).Description;
						}
						catch
						{
						}
					}
					// Update
					if(request.Verb.Equals("POST",StringComparison.OrdinalIgnoreCase))
					{
						// Posted fields are read only once the body is complete; if the wait with
						// argument 5000 fails or no body arrived, nothing is updated and the page
						// still renders.
						if(request.WaitForCompletion(5000))
						{
							if(request.RawData != null)
							{
								// The body holds one "name=value" per line. Names starting with
								// "Data." in any case become updated fields named by the rest,
								// values taken verbatim without URL-decoding. The update is
								// applied only if the "_Internal_" line equals "é" after decoding,
								// which shows whether the decoding matched the sender's.
								Boolean bInternalFlagFound = false;
								//Try UTF-8
								String strReq = System.Text.Encoding.UTF8.GetString(request.RawData);
								BaseApplication.Monitoring.Log(strReq, "CrBaseDataScript");
								// Splitting on both CR and LF leaves empty strings between CRLF
								// pairs; they contain no '=' and are skipped.
								string[] strParts = strReq.Split(new char[]{'\r','\n'});
								for(int i=0;i<strParts.Length;i++)
								{
									string[] fieldInfo = strParts[i].TrimEnd(new char[]{'\r','\n'}).Split(new char[]{'='},2); 
									if(fieldInfo.Length > 1)
									{
										if(fieldInfo[0].StartsWith("Data.",StringComparison.OrdinalIgnoreCase))
										{
											string strName = fieldInfo[0].Substring("Data.".Length);							
											string strValue = fieldInfo[1];
											uh.AddUpdatedField(strName,strValue);
										}
										else if(fieldInfo[0].Equals("_Internal_"))
										{
											bInternalFlagFound = fieldInfo[1].Equals("é");
										}
									}
								}
								
								//Try ISO-8859-1
								if(!bInternalFlagFound)
								{
									// Reached when UTF-8 did not yield "é": a Latin-1 form sends é
									// as the single byte 0xE9, which UTF-8 turns into a
									// replacement character while ISO-8859-1 reads it back as é.
									// Fields gathered by the first pass are cleared before
									// reparsing.
									uh.ClearUpdatedField();
									strReq = Encoding.GetEncoding("iso-8859-1").GetString(request.RawData);
									BaseApplication.Monitoring.Log(strReq, "CrBaseDataScript");
									strParts = strReq.Split(new char[]{'\r','\n'});
									for(int i=0;i<strParts.Length;i++)
									{
										string[] fieldInfo = strParts[i].TrimEnd(new char[]{'\r','\n'}).Split(new char[]{'='},2); 
										if(fieldInfo.Length > 1)
										{
											if(fieldInfo[0].StartsWith("Data.",StringComparison.OrdinalIgnoreCase))
											{
												string strName = fieldInfo[0].Substring("Data.".Length);							
												string strValue = fieldInfo[1];
												uh.AddUpdatedField(strName,strValue);
											}
											else if(fieldInfo[0].Equals("_Internal_"))
											{
												bInternalFlagFound = fieldInfo[1].Equals("é");
											}
										}
									}								
								}
								
								// Without the flag under either encoding, the parsed fields are
								// never applied.
								if(bInternalFlagFound)
								{
									// A contact without a record id gets a new 32-character hex
									// GUID ("N" format), stored on the contact first so the update
									// and the later database read use the same id; the Char(32)
									// parameter below matches that length.
									if(String.IsNullOrEmpty(strCtlstId))
									{
										strCtlstId = Guid.NewGuid().ToString("N");
										m_Dispatcher.SetItemData(DispatcherItemTypes.Contact,strCtid,"@@ContactListId",strCtlstId);
									}
									uh.ApplyUpdate(strAcid,strCtlstId,strCustomerId);
								}
							}
						}
					}
					// Applique les ReplaceTags
					if(!String.IsNullOrEmpty(strAcid))
					{
						// Tags are replaced only when an activity id was given and its campaign is
						// found; otherwise the page is sent with its <%=...%> tags untouched.
						IActivity iActivity =  m_AdminAccess.GetActivity(strAcid);
						string strCampId = iActivity.CampaignId;
						if(!String.IsNullOrEmpty(strCampId))
						{
							Campaign oCampaign = m_AdminAccess.GetCampaign(strCampId);
							if(oCampaign != null)
							{
								//Get outbound source field
								string strOutboundSource = null;
								if(oCampaign.DataFieldsConfiguration != null)
								{
									// The first field configured with the OutboundSource meaning
									// names the column holding the customer id.
									foreach(DataFieldsConfiguration.FieldConfig fieldConfig in oCampaign.DataFieldsConfiguration.Fields)
									{
										if(fieldConfig.FieldMeaning == FieldMeanings.OutboundSource)
										{
											strOutboundSource = fieldConfig.Name;
											break;
										}
									}
									if(!String.IsNullOrEmpty(strOutboundSource))
									{
										//Grab associated record	
										SqlConnection connection = null;
										SqlCommand cmd = null;
										SqlDataReader reader = null;
										try
										{
											//Use SQL connection
											connection = oCampaign.ConnectionProperties.CreateConnection();
											connection.Open();
											cmd = new SqlCommand();
											cmd.Connection = connection;
											// The record is looked up by contact list id on
											// Internal__Id__ first, and by customer id on the
											// outbound source column only when no list id is
											// known; with neither, reader stays null and Data tags
											// render empty.
											if(!String.IsNullOrEmpty(strCtlstId))
											{
												cmd.CommandText = String.Format("SELECT Data.*, SystemData.* FROM Data LEFT JOIN SystemData ON Data.Internal__Id__=SystemData.Internal__Id__ WHERE Data.Internal__Id__=@InternalID");
												SqlParameter oParamInternalID = cmd.CreateParameter();
												oParamInternalID.ParameterName = "@InternalID";
												oParamInternalID.SqlValue = strCtlstId;
												oParamInternalID.SqlDbType = SqlDbType.Char;
												oParamInternalID.Size = 32;
												cmd.Parameters.Add(oParamInternalID);
												reader = cmd.ExecuteReader(CommandBehavior.SingleRow);
											}
											else if(!String.IsNullOrEmpty(strCustomerId))
											{
												// The column name is bracket-quoted with any ']'
												// doubled, so a column Cust]Id becomes [Cust]]Id];
												// the customer id itself is passed as a parameter.
												cmd.CommandText = String.Format("SELECT Data.*, SystemData.* FROM Data LEFT JOIN SystemData ON Data.Internal__Id__=SystemData.Internal__Id__ WHERE [{0}]=@CustomerID", strOutboundSource.Replace("]", "]]"));
												SqlParameter oParamCustomerID = cmd.CreateParameter();
												oParamCustomerID.ParameterName = "@CustomerID";
												oParamCustomerID.SqlValue = strCustomerId;
												cmd.Parameters.Add(oParamCustomerID);
												reader = cmd.ExecuteReader(CommandBehavior.SingleRow);
											}
											// SingleRow means only the first matching row is used;
											// with no row, Data tags render empty, as with a null
											// reader.
											if(reader != null && reader.Read())
											{
												content = ReplaceTags(content,reader,iActivity.Qualification,strAutoExec,requestPath.Query,strPostQualifUrl,strPostQualifCallbackUrl,strQualifLabel);
											}
											else
											{
												content = ReplaceTags(content,null,iActivity.Qualification,strAutoExec,requestPath.Query,strPostQualifUrl,strPostQualifCallbackUrl,strQualifLabel);
											}
										}
										catch(Exception e)
										{
											// Any failure opening, querying or reading is logged
											// and the page is still rendered, only without record
											// data.
											BaseApplication.Monitoring.Log(e.ToString(),"CrBaseDataScript");
											content = ReplaceTags(content,null,iActivity.Qualification,strAutoExec,requestPath.Query,strPostQualifUrl,strPostQualifCallbackUrl,strQualifLabel);
										}
										finally
										{
											// Connection and reader are closed whether or not the
											// query succeeded.
											if(connection != null)
												connection.Close();
											if(reader != null)
												reader.Close();	
										}
									}
									else
									{
										content = ReplaceTags(content,null,iActivity.Qualification,strAutoExec,requestPath.Query,strPostQualifUrl,strPostQualifCallbackUrl,strQualifLabel);
									}
								}
								else
								{
									content = ReplaceTags(content,null,iActivity.Qualification,strAutoExec,requestPath.Query,strPostQualifUrl,strPostQualifCallbackUrl,strQualifLabel);
								}
							}
						}
					}				
					// Sent as the response body; the headers were added before any processing.
					request.Response.SendText(content);
				}
			}
			else
			{
				//Static file processing
				if(m_StaticFilesProcessor == null)
					m_StaticFilesProcessor = new ZalriRex.ApplicationServer.Applications.StaticFilesProcessor(this.m_StaticFilesPath,this.m_StaticFilesSettings);
				// Every file with an extension other than .nsp is delegated; the processor gets
				// the same root and settings that Load read.
				m_StaticFilesProcessor.ProcessRequest(request);			
			}
		}

		/// <summary>
		/// Builds the HTML menu from the children of the activity's qualification; a null
		/// qualification gives an empty string. Each active child becomes a link: a leaf sends its
		/// id to the next page, a parent with active children toggles a hidden block filled by
		/// BuildSubMenu. With postQualifUrl "done.nsp", query "?CtId=5" and id 7 the leaf link is
		/// done.nsp?CtId=5&amp;RequireQualification=7.
		/// </summary>
		private string QualificationsList(Qualification qualif, string postQualifUrl, string postQualifCallbackUrl, string requestUriQuery)
		{
			StringBuilder retVal = new StringBuilder();			
			string strQualifUri = null;
			if(qualif != null)
			{
				foreach(Qualification q in qualif.Children)
				{
					if(q.Active)
					{
						// A qualification with no children is a leaf; leaves whose action is one
						// of the two callback actions link to the callback page instead of the
						// post-qualification page.
						if(q.Children == null || q.Children.Length == 0)
						{
							if(q.ActionValue != QualificationAction.DoNotRetryRequestWithCallback && q.ActionValue != QualificationAction.DoNotRetryRequestWithCallbackCall)
							{
								strQualifUri = String.Format("{0}{1}",postQualifUrl,requestUriQuery);
							}
							else
							{
								strQualifUri = String.Format("{0}{1}",postQualifCallbackUrl,requestUriQuery);
							}
							retVal.AppendFormat("<div><A class=\"qualificationLeaf\" href=\"{2}&RequireQualification={1}\">{0}</A></div>\n", 
								HttpUtility.HtmlEncode(q.Description), q.Id, strQualifUri);							
						}
						else
						{
							// A parent whose children are all inactive or null has nothing to
							// open, so it is rendered as a leaf link and can be chosen itself.
							bool bHasActiveChildren =false;
							for(int i=0;i<q.Children.Length;i++)
							{
								if(q.Children[i] != null && q.Children[i].Active)
								{
									bHasActiveChildren = true;
									break;
								}
							}
							if(bHasActiveChildren)
							{
								// The toggle refers to the parent's id, the same id BuildSubMenu
								// gives the hidden DIV holding its children.
								retVal.AppendFormat("<div><A class=\"qualification\" href=\"#\" onclick=\"ToggleDivVisibility('{1}', this)\">{0}</A></div>\n", 
								HttpUtility.HtmlEncode(q.Description), q.Id);
							}
							else
							{
								if(q.ActionValue != QualificationAction.DoNotRetryRequestWithCallback && q.ActionValue != QualificationAction.DoNotRetryRequestWithCallbackCall)
								{
									strQualifUri = String.Format("{0}{1}",postQualifUrl,requestUriQuery);
								}
								else
								{
									strQualifUri = String.Format("{0}{1}",postQualifCallbackUrl,requestUriQuery);
								}
								retVal.AppendFormat("<div><A class=\"qualificationLeaf\" href=\"{2}&RequireQualification={1}\">{0}</A></div>\n", 
									HttpUtility.HtmlEncode(q.Description), q.Id, strQualifUri);							
							}
						}						
						// Called for every active child, leaves included; BuildSubMenu writes
						// nothing when the array is null or has no active entry.
						BuildSubMenu(retVal,q.Children,q.Id, postQualifUrl, postQualifCallbackUrl, requestUriQuery);
					}
				}
			}
			return retVal.ToString();
		}

		/// <summary>
		/// Appends the active entries of qualifs inside one hidden DIV whose id is the parent's id,
		/// recursing into each active entry's children so the nesting of DIVs follows the
		/// qualification tree. The DIV is opened at the first active entry and closed only if
		/// opened, so a parent without active children yields no empty block. Leaf, parent and
		/// callback rules match QualificationsList.
		/// </summary>
		private void BuildSubMenu(StringBuilder builder, Qualification[] qualifs, string strParentQualifId, string postQualifUrl, string postQualifCallbackUrl, string requestUriQuery)
		{
			string strQualifUri = null;
			Boolean bSubQualifOpened = false;
			if(qualifs != null)
			{				
				foreach( Qualification q in qualifs)
				{
					if(q.Active)
					{
						if(!bSubQualifOpened)
						{
							builder.AppendFormat("<DIV id=\"{0}\" class=\"subQualif\" style=\"display:none;\">",strParentQualifId);
							bSubQualifOpened = true;
						}
						if(q.Children == null || q.Children.Length == 0)
						{
							if(q.ActionValue != QualificationAction.DoNotRetryRequestWithCallback && q.ActionValue != QualificationAction.DoNotRetryRequestWithCallbackCall)
							{
								strQualifUri = String.Format("{0}{1}",postQualifUrl,requestUriQuery);
							}
							else
							{
								strQualifUri = String.Format("{0}{1}",postQualifCallbackUrl,requestUriQuery);
							}
							builder.AppendFormat("<div><A class=\"qualificationLeaf\" href=\"{2}&RequireQualification={1}\">{0}</A></div>\n", 
								HttpUtility.HtmlEncode(q.Description), q.Id,strQualifUri);							
						}
						else
						{
							bool bHasActiveChildren =false;
							for(int i=0;i<q.Children.Length;i++)
							{
								if(q.Children[i] != null && q.Children[i].Active)
								{
									bHasActiveChildren = true;
									break;
								}
							}
							if(bHasActiveChildren)
							{
								builder.AppendFormat("<div><A class=\"qualification\" href=\"#\" onclick=\"javascript:ToggleDivVisibility('{1}', this)\">{0}</A></div>\n", 
									HttpUtility.HtmlEncode(q.Description), q.Id);
							}
							else
							{
								if(q.ActionValue != QualificationAction.DoNotRetryRequestWithCallback && q.ActionValue != QualificationAction.DoNotRetryRequestWithCallbackCall)
								{
									strQualifUri = String.Format("{0}{1}",postQualifUrl,requestUriQuery);
								}
								else
								{
									strQualifUri = String.Format("{0}{1}",postQualifCallbackUrl,requestUriQuery);
								}
								
								builder.AppendFormat("<div><A class=\"qualificationLeaf\" href=\"{2}&RequireQualification={1}\">{0}</A></div>\n",HttpUtility.HtmlEncode(q.Description),q.Id,strQualifUri);							
							}							
						}						
						if(q.Children != null)
							BuildSubMenu(builder,q.Children,q.Id, postQualifUrl, postQualifCallbackUrl, requestUriQuery);
					}
				}
				if(bSubQualifOpened)
					builder.Append("</DIV>");
			}			
		}

		/// <summary>
		/// Copies Content while replacing each "&lt;%=name%&gt;" tag; text outside tags is copied
		/// unchanged, and a "&lt;%=" with no later "%&gt;" is copied as plain text with the rest.
		/// Names are matched exactly without trimming, so "&lt;%= Data.Name %&gt;" is not
		/// recognised and, like any unknown tag, is replaced by nothing.
		/// </summary>
		private string ReplaceTags(string Content, IDataReader reader, Qualification qualif, string autoexecValue, string requestUriQuery, string PostQualifUrl, string PostQualifCallbackUrl, string currentQualificationDescription)
		{
			int nCurrentIndex = 0;
			int nStartIndex=-1;
			int nEndIndex=-1;
			StringBuilder sbContent = new StringBuilder();
			while(true)
			{
				// Each round copies the literal text since nCurrentIndex, resolves one tag and
				// moves nCurrentIndex just past its "%>". For "Hi <%=Data.Name%>!" with Name "A&B"
				// the result is "Hi A&amp;B!".
				nStartIndex = Content.IndexOf("<%=",nCurrentIndex);
				if(nStartIndex >= 0)
				{
					nEndIndex   = Content.IndexOf("%>",nStartIndex);
					if(nEndIndex >= 0)
					{
						sbContent.Append(Content.Substring(nCurrentIndex,nStartIndex-nCurrentIndex));
						string strTagName = Content.Substring(nStartIndex+"<%=".Length,nEndIndex - (nStartIndex+"<%=".Length));
						string strReplacementValue = null;
						// Data.X reads column X from the current row, HTML-encoded; a missing
						// column is logged and, like NULL or a null reader, renders empty.
						if(strTagName.StartsWith("Data."))
						{
							strTagName = strTagName.Substring("Data.".Length);
							if(reader != null)
							{
								object oValue = null;
								try
								{
									oValue = reader[strTagName];
								}
								catch(Exception e)
								{
									BaseApplication.Monitoring.Log(e.ToString());
								}
								if(oValue != null && oValue != DBNull.Value)
									strReplacementValue = HttpUtility.HtmlEncode(oValue.ToString());
							}
						}
						// General.UrlParameters gives the raw query with its leading '?', and
						// General.Autoexec the unescaped Autoexec value, empty after a failed
						// qualification; both are HTML-encoded.
						if(strTagName.StartsWith("General."))
						{
							strTagName = strTagName.Substring("General.".Length);
							if(strTagName.Equals("UrlParameters"))
							{
								strReplacementValue = HttpUtility.HtmlEncode(requestUriQuery);
							}
							else if(strTagName.Equals("Autoexec"))
							{
								strReplacementValue = HttpUtility.HtmlEncode(autoexecValue);
							}
						} 
						// The menu is inserted as HTML without encoding; the query is
						// attribute-encoded first because it ends up inside href values.
						if(strTagName.Equals("Qualifications.List"))
						{
							strReplacementValue = QualificationsList(qualif, PostQualifUrl, PostQualifCallbackUrl, HttpUtility.HtmlAttributeEncode(requestUriQuery));
						}
						if(strTagName.Equals("Qualification.Description"))
						{
							strReplacementValue = HttpUtility.HtmlEncode(currentQualificationDescription);
						}
						
						// Appending a null string adds nothing, which is how unknown tags and
						// missing values vanish from the page.
						sbContent.Append(strReplacementValue);
						nCurrentIndex = nEndIndex+"%>".Length;
					}
					else
					{
						sbContent.Append(Content.Substring(nCurrentIndex));
						break;
					}
				}
				else
				{
					sbContent.Append(Content.Substring(nCurrentIndex));
					break;
				}
			}
			return sbContent.ToString();
		}

		private bool SetQualification(string RequireQualification, string AgentId, string ContactId, string CallbackDate, string CallbackPhone)
		{
			//Retrieves the qualification
			Qualification oQualif = m_AdminAccess.GetQualification(RequireQualification);
			if(oQualif != null)
			{
				if(!String.IsNullOrEmpty(AgentId) && !String.IsNullOrEmpty(ContactId))
				{
					ContactQualification oCqo			= new ContactQualification();
					oCqo.Argued					= oQualif.Argued;
					oCqo.ContactId				= ContactId;
					oCqo.ContactQualificationId	= oQualif.Id;
					oCqo.OriginatorId			= AgentId;
					oCqo.OriginatorType			= OriginatorType.Agent;
					oCqo.Positive				= oQualif.Positive;
					oCqo.SystemMapping			= oQualif.SystemMapping;
					oCqo.Action					= oQualif.Action;
					oCqo.ServerId = "";
					oCqo.SiteId = "";
					// Date and phone are joined with ';', a missing one becoming empty, so no date
					// and phone "555" gives ";555".
					oCqo.Parameters = CallbackDate + ";" + CallbackPhone;
					m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact,ContactId,"@@StatEvent",oCqo);
					BaseApplication.Monitoring.Log("Trigger @@DialerQualificationGiven","CrBaseDataScript");
					m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact,ContactId,"@@DialerQualificationGiven",new object[]{RequireQualification,oQualif.Argued,oQualif.Positive,oQualif.Exportable});
					// None, and any action without a branch below, raises no further event.
					if(oQualif.ActionValue == QualificationAction.None)
					{
						//Don't do anything
					}
					else if(oQualif.ActionValue == QualificationAction.DoNotRetryRequest)
					{
						BaseApplication.Monitoring.Log("Trigger @@DialerDoNotRetryRequest","CrBaseDataScript");
						// Marks the contact as Qualified with no further attempt requested.
						m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact,ContactId,"@@DialerDoNotRetryRequest",new object[]{null,ContactState.Qualified});						
					}
                    else if(oQualif.ActionValue == QualificationAction.ChangeActivity)
                    {
                        BaseApplication.Monitoring.Log("Trigger @@DialerActivityChangeRequest","CrBaseDataScript");
                        // Passes the qualification's ActionParameters and the agent id along with
                        // the Qualified state.
                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact,ContactId,"@@DialerActivityChangeRequest",new object[]{ContactState.Qualified,oQualif.ActionParameters,null,AgentId});
                    }
					else if(oQualif.ActionValue == QualificationAction.RetryAt)
					{
						BaseApplication.Monitoring.Log("Trigger @@DialerRetryAtRequest","CrBaseDataScript");
						// The retry time is local now plus Delay seconds, so a Delay of 3600 asks
						// for a retry one hour after qualifying.
						m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact,ContactId,"@@DialerRetryAtRequest",new object[]{ContactState.Qualified,DateTime.Now.AddSeconds(oQualif.Delay),0,AgentId, oQualif.NewActivity});						
					}
					else if(oQualif.ActionValue == QualificationAction.RetryNotBefore)
					{
						BaseApplication.Monitoring.Log("Trigger @@DialerRetryNotBeforeRequest","CrBaseDataScript");
						m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact,ContactId,"@@DialerRetryNotBeforeRequest",new object[]{ContactState.Qualified,DateTime.Now.AddSeconds(oQualif.Delay),0,AgentId, oQualif.NewActivity, oQualif.NewActivity});						
					}
					else if(oQualif.ActionValue == QualificationAction.DoNotRetryRequestWithCallback)
					{
						// Callback actions need both a date and a phone; without either, no
						// callback event is raised and true is still returned.
						if(!String.IsNullOrEmpty(CallbackDate) && !String.IsNullOrEmpty(CallbackPhone))
						{
							//20060403094444
							// yyyy mm dd hh mm ss
							DateTime cbDate;
							try
							{
								// Fixed-width digits: 0-3 year, 4-5 month, 6-7 day, 8-9 hour,
								// 10-11 minute; anything after is ignored and seconds are set to
								// 0. A string shorter than 12 characters, non-digits or an
								// out-of-range part throws, and returning false makes the caller
								// clear Autoexec.
								cbDate = new DateTime(Int32.Parse(CallbackDate.Substring(0,4)), 
									Int32.Parse(CallbackDate.Substring(4,2)),
									Int32.Parse(CallbackDate.Substring(6,2)),
									Int32.Parse(CallbackDate.Substring(8,2)),
									Int32.Parse(CallbackDate.Substring(10,2)),
									0);
							}
							catch(Exception)
							{
								return false;
							}
							BaseApplication.Monitoring.Log("Trigger @@DialerCallbackRequest","CrBaseDataScript");
							// This variant passes null as the second element; the callback-call
							// variant below passes the agent id there instead.
							m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact,ContactId,"@@DialerCallbackRequest",new object[]{AgentId, null, CallbackPhone, cbDate, null, 3, oQualif.NewActivity});
						}
					}
					else if(oQualif.ActionValue == QualificationAction.DoNotRetryRequestWithCallbackCall)
					{
						if(!String.IsNullOrEmpty(CallbackDate) && !String.IsNullOrEmpty(CallbackPhone))
						{
							//20060403094444
							// yyyy mm dd hh mm ss
							DateTime cbDate;
							try
							{
								cbDate = new DateTime(Int32.Parse(CallbackDate.Substring(0,4)), 
								Int32.Parse(CallbackDate.Substring(4,2)),
								Int32.Parse(CallbackDate.Substring(6,2)),
								Int32.Parse(CallbackDate.Substring(8,2)),
								Int32.Parse(CallbackDate.Substring(10,2)),
								0);
							}
							catch(Exception)
							{
								return false;
							}
							BaseApplication.Monitoring.Log("Trigger @@DialerCallbackRequest","CrBaseDataScript");
							// Same date rule and event as the callback case above, with the agent
							// id also filling the second element.
							m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact,ContactId,"@@DialerCallbackRequest",new object[]{AgentId, AgentId, CallbackPhone, cbDate, null, 3, oQualif.NewActivity});
						}
					}
				}
				else
				{
					BaseApplication.Monitoring.Log("Could not trigger qualification due to invalid active contact id or invalid agent id","",MonitoringLevel.Error);
				}
			}
			else
			{
				BaseApplication.Monitoring.Log("Could not trigger qualification due to invalid agent session object or invalid qualification","",MonitoringLevel.Error);
			}
			return true;
		}
	}
}
