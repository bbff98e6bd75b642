/*
 * Serves a set of TCP client channels from one worker thread. Add starts the thread lazily with
 * the first client. Each pass of the thread drops channels whose sockets are gone, disconnects
 * channels idle longer than their service Timeout, and waits in Socket.Select for readable
 * sockets. Data is then read from those sockets into a shared buffer and passed to the channel's
 * ProcessIncomingData. Readable sockets with nothing available are treated as closed, and their
 * channels are removed both here and from the owning TcpServer. When the list empties, the thread
 * clears m_GroupThread and exits, so a later Add starts a new thread. Locks are taken on the group
 * and then on the channel, in that order.
 */
using System;
using System.Net.Sockets;
using System.Collections;

using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Threading;

namespace ZalriRex.ApplicationServer
{
    class TcpClientGroup : IClientChannelGroup
    {
        TcpServer m_Server;
        ControlledThread m_GroupThread;
        /// <summary>
        /// Read once from the AppDomain's "Monitoring" data slot and shared by every group.
        /// </summary>
        static IMonitoring Monitoring = null;

        static TcpClientGroup()
        {
            Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
        }

        /// <summary>
        /// Guarded by lock(this) on every access, both here and in the worker thread.
        /// </summary>
        ArrayList m_Clients = new ArrayList();

        private TcpClientGroup()
        {
        }

        internal TcpClientGroup(TcpServer server)
        {
            m_Server = server;
        }

        /// <summary>
        /// Runs on m_GroupThread. The loop continues while ownerThread.Wait(0) returns true.
        /// SocketList and badClients are reused on every pass and cleared at the top of it.
        /// </summary>
        protected void ClientGroupThread(ControlledThread ownerThread)
        {
            ArrayList SocketList = new ArrayList();
            ArrayList badClients = new ArrayList();
            byte[] buffer = new byte[4096];

            while(ownerThread.Wait(0))
            {
                SocketList.Clear();
                badClients.Clear();

                lock(this)
                {
                    // Clearing m_GroupThread under the same lock that Add takes means a client
                    // added after this point triggers a fresh thread instead of joining a thread
                    // that is exiting.
                    if(m_Clients.Count == 0)
                    {
                        // kill this thread
                        m_GroupThread = null;
                        return;
                    }

                    // clean out the clients who have gone dead
                    DateTime timeNow = DateTime.UtcNow;
                    // Each pass sorts every client into one of three cases: live, idle past
                    // Timeout, or socket gone.
                    for(int I=0; I<m_Clients.Count; I++)
                    {
                        IClientChannel co = (IClientChannel)m_Clients[I];
                        lock(co)
                        {
                            try
                            {
                                // A client whose socket is null or no longer connected goes to
                                // badClients and is removed after the lock is released.
                                if(co.Socket != null && co.Socket.Connected)
                                {
                                    // If ServerState is not an IpService, service is null; the
                                    // resulting exception is caught below and the client is
                                    // skipped on this pass.
                                    IpService service = co.ServerState as IpService;
                                    // Timeout is in seconds: with Timeout 30 and the last activity
                                    // 31 seconds ago, the client is disconnected. The client stays
                                    // in the list until a later pass finds its socket unconnected.
                                    if((timeNow-co.LastActivity).TotalSeconds > service.Timeout)
                                    {
                                        // if they are inactive, close them
                                        try
                                        {
                                            co.Disconnect();
                                        }
                                        catch(Exception ex)
                                        {
                                            Monitoring.Log(ex);
                                        }
                                    }
                                    else
                                        SocketList.Add(co.Socket);
                                }
                                else
                                    badClients.Add(co);
                            }
                            catch(Exception ioe)
                            {
                                Monitoring.Log(ioe);
                                continue;
                            }
                        }
                    }
                }

                // Each removal takes the lock separately and updates both this group's list and
                // the server's.
                if(badClients.Count > 0)
                {
                    foreach(IClientChannel co in badClients)
                    {
                        lock(this)
                        {
                            m_Clients.Remove(co);
                            m_Server.RemoveClient(co);
                        }
                    }
                    badClients.Clear();
                }

                // With no live sockets, the thread pauses through ownerThread.Wait(10) rather than
                // calling Select on an empty list.
                if(SocketList.Count == 0)
                {
                    ownerThread.Wait(10);
                    continue;
                }

                // look for clients with data to process
                try
                {
                    // The timeout argument is in microseconds, so Select waits at most 10 ms. On
                    // return, SocketList holds only the readable sockets.
                    Socket.Select(SocketList, null, null, 10000);
                    if(SocketList.Count > 0)
                    {
                        // an inbound packet is ready for reading 
                        lock(this)
                        {
                            // Channels are matched by socket reference; a channel whose Socket
                            // became null since the scan is skipped.
                            foreach(IClientChannel co in m_Clients)
                            {
                                // if this channel was selected and
                                // if this channel has been created and
                                // if this channel was not disposed while we were here...
                                if(co.Socket != null && SocketList.Contains(co.Socket))
                                    badClients.Add(co);
                            }
                        }

                        // badClients is reused here to hold the channels that have readable
                        // sockets, not dead ones.
                        foreach(IClientChannel co in badClients)
                        {
                            try
                            {
                                int bytesToRead = -1;
                                lock(co)
                                {
                                    // A socket that is readable but has zero bytes available has
                                    // been closed by its peer; a null or disconnected socket also
                                    // yields zero.
                                    bytesToRead = 
                                        co.Socket == null || !co.Socket.Connected
                                        ? 0 : co.Socket.Available;
                                }

                                // Each zero-byte channel is disconnected and removed from both
                                // lists; a failed Disconnect is logged and removal still proceeds.
                                if(bytesToRead == 0)
                                {
                                    // close all connections in the select that 
                                    // have zero bytes waiting
                                    try
                                    {
                                        try
                                        {
                                            co.Disconnect();
                                        }
                                        catch(Exception ex)
                                        {
                                            Monitoring.Log(ex);
                                        }

                                        lock(this)
                                        {
                                            // remove this client from "my" client list
                                            m_Clients.Remove(co);
                                            m_Server.RemoveClient(co);
                                        }
                                    }
                                    catch(Exception ex)
                                    {
                                        Monitoring.Log(ex);
                                    }
                                }
                                else
                                {
                                    // receive and pass the current datagram up to the server
                                    try
                                    {
                                        // Reads are capped at the 4096-byte buffer; any bytes
                                        // beyond that stay queued for the next pass.
                                        if(bytesToRead > buffer.Length)
                                            bytesToRead = buffer.Length;
                                        int buffered = co.Socket.Receive(buffer, bytesToRead, SocketFlags.None);
                                        // Receiving fewer bytes than Available reported is taken
                                        // as a broken connection, and the channel is dropped
                                        // instead of processed.
                                        if(buffered != bytesToRead)
                                        {
                                            try
                                            {
                                                co.Disconnect();
                                            }
                                            catch(Exception ex)
                                            {
                                                Monitoring.Log(ex);
                                            }

                                            lock(this)
                                            {
                                                // remove this client from "my" client list
                                                m_Clients.Remove(co);
                                                m_Server.RemoveClient(co);
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // The same buffer is passed on every call and is
                                                // overwritten by the next receive, for this or any
                                                // other client.
                                                co.ProcessIncomingData(buffer, 0, buffered);
                                            }
                                            catch(Exception ex)
                                            {
                                                Monitoring.Log(ex);
                                            }
                                        }
                                    }
                                    catch(Exception ex)
                                    {
                                        Monitoring.Log(ex);
                                    }
                                }
                            }
                            catch(Exception ioe)
                            {
                                Monitoring.Log(ioe);
                            }
                        }
                    }
                }
                catch(Exception ioe)
                {
                    Monitoring.Log(ioe);
                }
            }
        }

        public IIpServer Server
        {
            get
            {
                return m_Server;
            }
        }

        public int Count
        {
            get
            {
                lock(this)
                {
                    return m_Clients.Count;
                }
            }
        }

        /// <summary>
        /// The client is added under the same lock the worker checks when deciding to exit, so a
        /// client is never left in the list with no thread running.
        /// </summary>
        public void Add(IClientChannel client)
        {
            lock(this)
            {
                if(m_GroupThread == null)
                {
                    m_GroupThread = new ControlledThread(new ControlledThreadStart(ClientGroupThread),
                        "Socket client group thread");
                    m_GroupThread.Start();
                }

                m_Clients.Add(client);
            }
        }

        /// <summary>
        /// Removes the client only from this group's list; the server's list is left unchanged.
        /// </summary>
        public void Remove(IClientChannel client)
        {
            lock(this)
            {
                m_Clients.Remove(client);
            }
        }

        /// <summary>
        /// Stops the worker first, swallowing any failure, including the case where no thread
        /// exists. It then disconnects and removes each remaining client from both this group and
        /// the server.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                m_GroupThread.Stop(5000);
            }
            catch
            {
            }
            
            lock(this)
            {
                // Removal is from index 0 until the list is empty, so a failing Disconnect is
                // logged and does not stop the loop.
                while(m_Clients.Count > 0)
                {
                    IClientChannel co = m_Clients[0] as IClientChannel;
                    try
                    {
                        co.Disconnect();
                    }
                    catch(Exception ex)
                    {
                        Monitoring.Log(ex);
                    }

                    m_Clients.RemoveAt(0);
                    m_Server.RemoveClient(co);
                }

                m_GroupThread = null;
            }
        }
    }
}
