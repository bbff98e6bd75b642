using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace Belnolia.Applications
{
	/// <summary>
	/// Sign-on application of a domain (service "signon"), asked by the agents' clients:
	/// ?action=settings, ?action=authenticate&amp;account=[&amp;password=] and
	/// ?action=changePassword&amp;account=&amp;oldPassword=&amp;newPassword=. By default it checks
	/// the passwords of the administration data; derived applications check them elsewhere.
	/// </summary>
	public class AuthenticationApp : BaseApplication, IAuthenticationApp
	{
		private static char[] QuerySeparator = new char[] { '&' };
		private static char[] ValueSeparator = new char[] { '=' };

		private HttpDomainSettings m_DomainSettings;

		public AuthenticationApp(IDomain domain, HttpDomainSettings domainSettings)
		{
			m_DomainSettings = domainSettings;
		}

		protected AdminAccess AdminAccess
		{
			get { return Domain["AdminAccess"] as AdminAccess; }
		}

		/// <summary>
		/// Checks the password of an agent against the administration data: a trusted password is
		/// compared as stored, another one is encrypted first
		/// </summary>
		public virtual bool AuthenticateUser(Agent agent, string password, bool trustedAuthentication)
		{
			AdminAccess adminAccess = AdminAccess;
			if (adminAccess == null)
				return false;
			string pwd = Uri.UnescapeDataString(password ?? string.Empty);
			return adminAccess.VerifyAgentPassword(agent, trustedAuthentication ? pwd : adminAccess.EncryptPassword(pwd));
		}

		/// <summary>
		/// Replaces the password kept in the administration data once the old one is checked
		/// </summary>
		public virtual bool ChangePassword(Agent agent, string oldPassword, string newPassword)
		{
			AdminAccess adminAccess = AdminAccess;
			if (adminAccess == null || !AuthenticateUser(agent, oldPassword, false))
				return false;
			agent.Password = adminAccess.EncryptPassword(Uri.UnescapeDataString(newPassword ?? string.Empty));
			return true;
		}

		public override void ProcessRequest(IHttpRequest request)
		{
			SortedDictionary<string, string> values = new SortedDictionary<string, string>();
			if (!string.IsNullOrEmpty(request.Url.Query))
			{
				foreach (string part in request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries))
				{
					string[] keyVal = part.Split(ValueSeparator, 2);
					values[keyVal[0].ToLowerInvariant()] = keyVal.Length > 1 ? keyVal[1] : string.Empty;
				}
			}

			string action, account, password;
			values.TryGetValue("action", out action);
			values.TryGetValue("account", out account);
			Agent agent = null;
			if (!string.IsNullOrEmpty(account) && AdminAccess != null)
				agent = AdminAccess.GetAgentByAccount(Uri.UnescapeDataString(account));

			StringBuilder sb = new StringBuilder();
			XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings() { OmitXmlDeclaration = true });
			switch ((action ?? string.Empty).ToLowerInvariant())
			{
				case "settings":
					// The password is checked by the service itself, so the client sends it as typed.
					writer.WriteStartElement("settings");
					writer.WriteAttributeString("options", Settings["options"] ?? "None");
					writer.WriteElementString("sendpassword", string.Empty);
					if (!string.IsNullOrEmpty(Settings["complexityCheck"]))
						writer.WriteElementString("complexitycheck", Settings["complexityCheck"]);
					if (!string.IsNullOrEmpty(Settings["secureTransport"]))
						writer.WriteElementString("securetransport", Settings["secureTransport"]);
					writer.WriteEndElement();
					break;
				case "authenticate":
					if (string.IsNullOrEmpty(account))
					{
						request.Reject((int)HttpStatusCode.BadRequest);
						return;
					}
					if (!values.TryGetValue("password", out password))
					{
						// First step: the salt of the account
						writer.WriteStartElement("Crypto");
						using (MD5 md5 = MD5.Create())
							writer.WriteElementString("Salt", Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(account).ToLowerInvariant()))));
						writer.WriteEndElement();
						break;
					}
					if (agent == null || !agent.Active || !AuthenticateUser(agent, password, false))
					{
						request.Reject((int)HttpStatusCode.Forbidden);
						return;
					}
					writer.WriteStartElement("AgentLogin");
					writer.WriteStartElement("agent");
					writer.WriteAttributeString("id", agent.Id);
					writer.WriteAttributeString("account", agent.Account);
					writer.WriteEndElement();
					writer.WriteEndElement();
					break;
				case "changepassword":
					string oldPassword, newPassword;
					values.TryGetValue("oldpassword", out oldPassword);
					values.TryGetValue("newpassword", out newPassword);
					if (agent == null || string.IsNullOrEmpty(newPassword) || !ChangePassword(agent, oldPassword, newPassword))
					{
						request.Reject((int)HttpStatusCode.Forbidden);
						return;
					}
					request.Reject((int)HttpStatusCode.NoContent);
					return;
				default:
					request.Reject((int)HttpStatusCode.BadRequest);
					return;
			}
			writer.Flush();
			request.Response.Headers.Add("content-type", "text/xml");
			request.Response.SendText(sb.ToString());
		}
	}
}
