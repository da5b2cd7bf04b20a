// Stand-in for the SIP server's Microsoft.Rtc.Sip API (the server is not to be had here): the
// server's SIP side. It listens for SIP over TCP on 127.0.0.1, on the port that the environment
// variable SIPSERVER_NEAR_PORT names (default 5060; origin NEAR) and on SIPSERVER_FAR_PORT (default
// 5061; origin FAR), and hands each message that arrives to the application as one event.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Microsoft.Rtc.Sip
{
    public enum ConnectionDroppedReason { AppDisabled, AppShutdown, ReconnectTimedOut, ServerAgentDisposed, ServerDisconnect }

    public delegate void ConnectionDroppedEventHandler(object sender, ConnectionDroppedEventArgs e);

    public class ConnectionDroppedEventArgs : EventArgs
    {
        internal ConnectionDroppedEventArgs(ConnectionDroppedReason reason)
        {
            Reason = reason;
        }

        public ConnectionDroppedReason Reason { get; private set; }
    }

    public class ServerNotFoundException : Exception
    {
        internal ServerNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// Nothing in this stub throws UnauthorizedException. The real ServerAgent constructor throws
    /// it when the process is not allowed to connect to the server.
    /// </summary>
    public class UnauthorizedException : Exception { }

    public class ServerAgent : IDisposable
    {
        private readonly object application;
        private readonly ApplicationManifest manifest;
        private readonly Type transactionType;
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<Connection> connections = new List<Connection>();
        private readonly ConcurrentQueue<Message> events = new ConcurrentQueue<Message>();
        private readonly Semaphore waitHandle = new Semaphore(0, int.MaxValue);

        // Client transactions waiting for responses, by Call-ID and CSeq.
        internal readonly ConcurrentDictionary<string, ClientTransaction> Pending = new ConcurrentDictionary<string, ClientTransaction>();

        public event ConnectionDroppedEventHandler ConnectionDropped;

        /// <summary>Throws ServerNotFoundException when a port cannot be opened.</summary>
        public ServerAgent(object application, ApplicationManifest manifest)
        {
            this.application = application;
            this.manifest = manifest;
            transactionType = application.GetType().Assembly.GetTypes()
                .FirstOrDefault(t => t.IsDefined(typeof(DefaultRTCClassAttribute), false)) ?? typeof(ServerTransaction);
            try
            {
                Listen("SIPSERVER_NEAR_PORT", 5060, AuthenticationInfo.MessageOrigin.NEAR);
                Listen("SIPSERVER_FAR_PORT", 5061, AuthenticationInfo.MessageOrigin.FAR);
            }
            catch (SocketException e)
            {
                listeners.ForEach(l => l.Stop());
                throw new ServerNotFoundException(e.Message);
            }
        }

        /// <summary>Released once for each event that waits for ProcessEvent.</summary>
        public WaitHandle WaitHandle { get { return waitHandle; } }

        /// <summary>Handles one event: a request goes to the application, a response to its client transaction.</summary>
        public void ProcessEvent(object state)
        {
            Message msg;
            if (!events.TryDequeue(out msg)) return;
            try
            {
                Request request = msg as Request;
                if (request == null)
                {
                    ClientTransaction transaction;
                    string key = Connection.Key(msg);
                    if (((Response)msg).StatusCode < 200 ? Pending.TryGetValue(key, out transaction) : Pending.TryRemove(key, out transaction))
                        transaction.Receive((Response)msg);
                    else
                        msg.Connection.Send(msg);
                }
                else if (!manifest.Accepts(request.Method))
                {
                    msg.Connection.Send(msg);
                }
                else
                {
                    ServerTransaction transaction = (ServerTransaction)Activator.CreateInstance(transactionType);
                    transaction.Request = request;
                    application.GetType().GetMethod(manifest.Dispatch)
                        .Invoke(application, new object[] { this, new RequestReceivedEventArgs(request, transaction) });
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Message dropped: " + (e is TargetInvocationException ? e.InnerException : e));
            }
        }

        /// <summary>Closes the ports and connections, then raises ConnectionDropped.</summary>
        public void Dispose()
        {
            listeners.ForEach(l => l.Stop());
            lock (connections)
            {
                connections.ForEach(c => c.Close());
            }
            // ConnectionDropped is raised only here, always with ServerAgentDisposed; a connection
            // that breaks in Receive raises nothing. The real agent uses this event to report a
            // lost link to the server as well.
            ConnectionDroppedEventHandler handler = ConnectionDropped;
            if (handler != null)
            {
                handler(this, new ConnectionDroppedEventArgs(ConnectionDroppedReason.ServerAgentDisposed));
            }
        }

        private void Listen(string setting, int defaultPort, AuthenticationInfo.MessageOrigin origin)
        {
            string port = Environment.GetEnvironmentVariable(setting);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port == null ? defaultPort : int.Parse(port));
            listener.Start();
            listeners.Add(listener);
            new Thread(() => Accept(listener, origin)) { IsBackground = true }.Start();
        }

        private void Accept(TcpListener listener, AuthenticationInfo.MessageOrigin origin)
        {
            try
            {
                while (true)
                {
                    Connection connection = new Connection(this, listener.AcceptTcpClient(), origin);
                    lock (connections)
                    {
                        connections.Add(connection);
                    }
                    new Thread(() => Receive(connection)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Receive(Connection connection)
        {
            try
            {
                Message msg;
                while ((msg = Message.Read(connection.Input)) != null)
                {
                    msg.Connection = connection;
                    msg.AuthenticationInfo = new AuthenticationInfo { Origin = connection.Origin };
                    if (msg is Request)
                    {
                        MarkVia((Request)msg, connection.Source);
                    }
                    events.Enqueue(msg);
                    waitHandle.Release();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Connection from {0} closed: {1}", connection.Source, e.Message);
            }
            connection.Close();
            lock (connections)
            {
                connections.Remove(connection);
            }
        }

        // RFC 3261 and 3581: "received" where the top Via's sent-by host is not the source address
        // or the Via asks for rport; an empty "rport" gets the source port.
        private static void MarkVia(Request request, IPEndPoint source)
        {
            Header via = request.AllHeaders.FindFirst(Header.StandardHeaderType.VIA);
            if (via == null) return;
            string host = Regex.Match(via.Value, @"^\S+\s+([^;:\s]+)").Groups[1].Value;
            string rport = via.Parameters.Get("rport");
            string address = source.Address.ToString();
            if (host != address || rport == "")
            {
                via.Value += ";received=" + address;
            }
            if (rport == "")
            {
                via.Value = Regex.Replace(via.Value, @";\s*rport(?=\s*(;|$))", ";rport=" + source.Port, RegexOptions.IgnoreCase);
            }
        }
    }

    internal class Connection
    {
        private readonly TcpClient client;
        internal readonly ServerAgent Agent;
        internal readonly AuthenticationInfo.MessageOrigin Origin;
        internal readonly IPEndPoint Source;
        internal readonly Stream Input;

        internal Connection(ServerAgent agent, TcpClient client, AuthenticationInfo.MessageOrigin origin)
        {
            this.client = client;
            Agent = agent;
            Origin = origin;
            Source = (IPEndPoint)client.Client.RemoteEndPoint;
            Input = new BufferedStream(client.GetStream());
        }

        internal static string Key(Message msg)
        {
            return msg.AllHeaders.FindFirst(Header.StandardHeaderType.CALL_ID).Value + "|" +
                   msg.AllHeaders.FindFirst(Header.StandardHeaderType.CSEQ).Value;
        }

        internal void Send(Message msg)
        {
            byte[] bytes = msg.GetBytes();
            lock (this)
            {
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
        }

        internal void Close()
        {
            client.Close();
        }
    }
}
