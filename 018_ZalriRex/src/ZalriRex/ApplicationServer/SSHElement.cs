/*
 * Runs shell commands on one remote host over SSH, queued on a QueueProcessingThread. The
 * constructor parses a user:password@host:port string and treats a password in square brackets as
 * the path of a private key file. Execute only enqueues. HandlePostConversation, the queue's
 * callback, connects on first use through Reset, runs the command and logs the error output or
 * result under PRCC. After an exception it reconnects and tries once more, and Reset replaces the
 * client under m_SyncObject.
 */
using Renci.SshNet;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Threading;
using System;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.ApplicationServer;
using System.Collections;
using Renci.SshNet.Common;
using System.Collections.Generic;

namespace ZalriRex.ApplicationServer {
	public class SSHElement
	{
		private IMonitoring Monitoring;

		private int m_Port = 22;

		private SshClient m_Client = null;
		private string m_User = null;
		private string m_Password = null;
		private string m_PrivateKeyFile = null;
		private string m_Host = null;
		private object m_SyncObject = new object();
		private QueueProcessingThread m_PostConversationHandler;
		public SSHElement(IMonitoring monitoring, string sshSettingsIncludingHost)
		{
			Monitoring = monitoring;
			m_PostConversationHandler = new QueueProcessingThread(HandlePostConversation);
			m_PostConversationHandler.Start();
			// Splits at the first '@'; with no '@', user, password and host stay null and the port
			// stays 22. Example: "bob:pw@host:2222" gives user bob, password pw, host "host" and
			// port 2222; int.Parse throws on a non-numeric port.
			string[] parts = sshSettingsIncludingHost.Split(new char[] { '@' }, 2);
			if (parts.Length == 2)
			{
				string[] final = parts[0].Split(new char[] { ':' }, 2);
				if (final.Length == 2)
				{
					m_User = final[0];
					m_Password = final[1];
				}
				final = parts[1].Split(new char[] { ':' }, 2);
                if (final.Length == 2)
                {
                    m_Port = int.Parse(final[1]);
                }
                m_Host = final[0];
			}
			if (m_Password != null && m_Password.StartsWith("[") && m_Password.EndsWith("]"))
			{
				m_PrivateKeyFile = m_Password.Substring(1, m_Password.Length - 2);
				m_Password = null;
			}
		}

		private void HandlePostConversation(object state)
		{
			string command = state as string;
			if (m_Client == null)
				Reset();
			if (m_Client != null)
			{
				// At most two tries: an exception is logged and Reset reconnects before the second
				// try, while a command that completes stops the loop even if it wrote error
				// output.
				for (int i = 0; i < 2; ++i)
				{
					SshCommand c = null;
					try
					{
						c = m_Client.CreateCommand(command);
						c.Execute();
						if (!string.IsNullOrEmpty(c.Error))
							Monitoring.Log("Error: " + c.Error, "PRCC");
						else
							Monitoring.Log("Success: " + c.Result, "PRCC");
						break;
					}
					catch (Exception ex)
					{
						Monitoring.Log(ex, "SSH");
						Reset();
					}
					finally
					{
						try
						{
							if (c != null)
								c.Dispose();
						}
						catch { }
					}
				}
			}
		}

		/// <summary>
		/// Disposes any current client, ignoring errors, then builds and connects a new one; a
		/// failed Connect propagates to the caller.
		/// </summary>
		private void Reset()
		{
			IDictionary<TerminalModes, uint> terminalModes = new Dictionary<TerminalModes, uint>();
			terminalModes.Add(TerminalModes.ECHO, 53);
			lock (m_SyncObject)
			{
				if (m_Client != null)
				{
					try
					{
						m_Client.Dispose();
					}
					catch { }
					m_Client = null;
				}
				if (m_PrivateKeyFile != null)
				{
					m_Client = new SshClient(m_Host, m_Port, m_User, new PrivateKeyFile(m_PrivateKeyFile));
				}else{
					m_Client = new SshClient(m_Host, m_Port, m_User, m_Password);
				}
				m_Client.Connect();
			}
		}

		public void Execute(string strCommand) {
			m_PostConversationHandler.Enqueue(strCommand);
		}

	}
}
