/*
 * Checks an agent's password against a directory, picking the method from the app's settings. If
 * authMode is missing or "DS", it validates through a PrincipalContext; if it is "LDAP", it binds
 * an LdapConnection; any other value fails. Both paths try the agent's Account first, then its
 * ExternalEmployeeId, with the same password. When server is set, it is used as the target instead
 * of domain.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Net;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace Belnolia.Applications
{
	/// <summary>
	/// The values are distinct powers of two so they combine with bitwise OR; for example,
	/// TrustIdentification | NoEncryption gives 9.
	/// </summary>
	[Flags]
	public enum LoginOptions
	{
		None = 0,
		TrustIdentification = 1,
		UseComputerName = 2,
		CustomIdentification = 4,
		NoEncryption = 8
	}
	public class LdapAuthenticationApp : AuthenticationApp
	{
		public LdapAuthenticationApp(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings)
		{
		}
		public override bool AuthenticateUser(Agent agent, string password, bool trustedAuthentication)
		{
			ContextType contextType;
			// A missing or unparsable contextType falls back to the local machine store.
			if (!Enum.TryParse<ContextType>(this.Settings["contextType"], out contextType))
				contextType = ContextType.Machine;
			// An empty password is rejected here, before any directory is contacted.
			string pwd = Uri.UnescapeDataString(password);
			if (string.IsNullOrEmpty(pwd))
				return false;
			if (this.Settings["authMode"] == null || this.Settings["authMode"].Equals("DS", StringComparison.OrdinalIgnoreCase))
			{
				ContextOptions contextOptions;
				PrincipalContext context = null;

				if (!Enum.TryParse<ContextOptions>(this.Settings["contextOptions"], out contextOptions))
					contextOptions = ContextOptions.Negotiate;

				// Server takes precedence over domain; with neither set, the context uses the
				// default target for its contextType.
				if (this.Settings["server"] == null)
				{
					if (this.Settings["domain"] == null)
					{
						context = new PrincipalContext(contextType);
					}
					else
					{
						context = new PrincipalContext(contextType, this.Settings["domain"]);
					}
				}
				else
				{
					context = new PrincipalContext(contextType, this.Settings["server"]);
				}
				try
				{
					if (context.ValidateCredentials(agent.Account, pwd, contextOptions))
						return true;
					// Runs only when the Account check fails, giving the second identity a chance
					// with the same password.
					return context.ValidateCredentials(agent.ExternalEmployeeId, pwd, contextOptions);
				}
				finally
				{
					context.Dispose();
				}
			}
			else if (this.Settings["authMode"].Equals("LDAP", StringComparison.OrdinalIgnoreCase))
			{
				AuthType authType;
				// The same contextOptions setting is parsed here as an AuthType, with Negotiate as
				// the fallback.
				if (!Enum.TryParse<AuthType>(this.Settings["contextOptions"], out authType))
					authType = AuthType.Negotiate;
				LdapDirectoryIdentifier directoryIdentifier;
				NetworkCredential cred = new NetworkCredential(agent.Account, pwd, this.Settings["domain"]);
				if (this.Settings["server"] == null)
				{
					directoryIdentifier = new LdapDirectoryIdentifier(this.Settings["domain"]);
				}
				else
				{
					directoryIdentifier = new LdapDirectoryIdentifier(this.Settings["server"]);
				}

				using (LdapConnection connection = new LdapConnection(directoryIdentifier, cred, authType))
				{
					// For Kerberos and Negotiate, sealing and signing are set on the session before
					// Bind is called.
					if (authType == AuthType.Kerberos || authType == AuthType.Negotiate)
					{
						connection.SessionOptions.Sealing = true;
						connection.SessionOptions.Signing = true;
					}
					try
					{
						connection.Bind();
						return true;
					}
					catch (LdapException e)
					{
						// Only error code 49 triggers the retry with ExternalEmployeeId; any other
						// LDAP failure propagates to the caller.
						if (e.ErrorCode == 49)
						{
							try
							{
								connection.Credential = new NetworkCredential(agent.ExternalEmployeeId, pwd, this.Settings["domain"]);
								connection.Bind();
								return true;
							}
							catch(LdapException e2)
							{
								if (e2.ErrorCode == 49)
								{
									return false;
								}
								else
									throw;
							}

						}
						else
							throw;
					}
				}

			}
			// Reached when authMode is neither DS nor LDAP.
			return false;
		}
	}
}
