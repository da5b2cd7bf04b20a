/*
 * Connects this program to an LCS server as a SIP application and passes selected SIP traffic
 * through an external sipfw service before forwarding it. GetLCSAgent returns one shared instance
 * and stores the sipfw endpoint. Start reads the embedded manifest, compiles it, creates the
 * ServerAgent and starts a thread that hands each agent event to the thread pool. RequestHandler
 * runs every request through Fent and sends INVITE, PUBLISH, REGISTER and SUBSCRIBE to sipfw via
 * ProcessGeneric, whose answer may replace the message body. Stop, Dispose and a dropped
 * connection all end in InternalDisconnect.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Rtc.Sip;

namespace Galvetro.Mediator
{
    /// <summary>
    /// Handles communications with LCS server
    /// </summary>
    public class LCSAgent : IDisposable
    {

        //
        // Constants
        //
        protected const string lcsAppName = "LanneRen";
        protected const string lcsAppUri = "http://www.sipmediator.example/LanneRen";
        protected const string manifestResourceFilename = "LanneRen.am";
        /// <summary>
        /// Static and not const because it is passed by ref to WMIRegistrationHelper and
        /// ConnectToServer, which may therefore write it.
        /// </summary>
        protected static string lcsAppGuid = "{DEE5831D-4E17-46c6-8432-E647F41B9119}";

        //
        // Static
        //
        protected static LCSAgent lcsAgent = null;
        /// <summary>
        /// Overwritten by every GetLCSAgent call; ProcessGeneric reads it for each message, so the
        /// latest endpoint given is the one used.
        /// </summary>
        protected static IPEndPoint sipfwEndPoint;
        /// <summary>
        /// Read only when the constructor builds the Fent, so a later GetLCSAgent call with another
        /// value does not change the existing instance.
        /// </summary>
        protected static bool isFentEnabled;

        //
        // Members
        //
        protected Fent fent = null;
        protected ApplicationManifest applicationManifest;
        /// <summary>
        /// Non-null exactly while connected: ConnectToServer sets it and InternalDisconnect clears
        /// it, and the Connected property tests it.
        /// </summary>
        protected ServerAgent serverAgent;

        protected Thread eventManagerThread;
        /// <summary>
        /// Signalled by InternalDisconnect to end EventManagerHandler; it is the second handle in
        /// that thread's WaitAny.
        /// </summary>
        protected AutoResetEvent eventManagerQuit;

        //
        // Static interface
        //

        /// <summary>
        /// Register the mediation server application for WMI events
        /// This may be done during setup
        /// </summary>
        public static void RegisterApp()
        {
            // Both registration calls build the helper from the same name, URI and GUID, so
            // register and unregister refer to the same application.
            WMIRegistrationHelper helper = new WMIRegistrationHelper(LCSAgent.lcsAppName, LCSAgent.lcsAppUri, ref lcsAppGuid);
            helper.Register();
        }

        /// <summary>
        /// Unregister the mediation server application for WMI events.
        /// This may be done during setup.
        /// </summary>
        public static void UnregisterApp()
        {
            WMIRegistrationHelper helper = new WMIRegistrationHelper(LCSAgent.lcsAppName, LCSAgent.lcsAppUri, ref lcsAppGuid);
            helper.Unregister();
        }

        /// <summary>
        /// The static fields are assigned before the null check because the constructor reads
        /// isFentEnabled when it builds the Fent on the first call.
        /// </summary>
        public static LCSAgent GetLCSAgent(IPEndPoint endPoint, bool isFentEnabled)
        {
            LCSAgent.sipfwEndPoint = endPoint;
            LCSAgent.isFentEnabled = isFentEnabled;
            
            if (lcsAgent == null)
            {
                lcsAgent = new LCSAgent();
            }

            return lcsAgent;
        }

        //
        // Public methods
        //

        public void Stop()
        {
            InternalDisconnect();
        }

        public void Start()
        {
            // Get manifest from resource
            string manifest;
            try
            {
                manifest = ReadManifestFromResource();
            }
            catch
            {
                // The exception from ReadManifestFromResource is replaced by a generic one; its
                // message has already been traced there.
                throw new Exception("Cannot connect to server without manifest.");
            }

            // Connect to LCS
            ConnectToServer(manifest, lcsAppName, ref lcsAppGuid);
        }

        //
        // Public properties
        //
        public bool Connected { get { return (serverAgent != null); } }

        //
        // Public event handlers
        //

        /// <summary>
        /// RequestHandler invoked from the ServerAgent object.
        /// Will process SIP message accordingly and forward to sipfw
        /// </summary>
        /// <param name="sender">The object that sent this request</param>
        /// <param name="e">Event arguments</param>
        public void RequestHandler(object sender, RequestReceivedEventArgs e)
        {
            Request sipRequest = e.Request;

            // The branch is created before any processing because the request is forwarded through
            // it at the end, whatever sipfw answers.
            ClientTransaction clientTransaction = e.ServerTransaction.CreateBranch();

            TraceHelper.TraceVerbose("Looking at {0} with hash {1}", sipRequest.Method, ST(e.ServerTransaction).Hash);

            // Fent sees every request, including methods that are not sent to sipfw; its result
            // only travels to sipfw as the SFent and DFent headers.
            FentInfo fentInfo = fent.ProcessRequest(sipRequest, e.ServerTransaction);

            if (sipRequest.StandardMethod == Request.StandardMethodType.INVITE ||
				sipRequest.StandardMethod == Request.StandardMethodType.PUBLISH ||
				sipRequest.StandardMethod == Request.StandardMethodType.REGISTER ||
				sipRequest.StandardMethod == Request.StandardMethodType.SUBSCRIBE)
            {
                // Interesting request, send it to sipfw
                Galvetro.Mediator.Ilp.Response sipfwResponse = ProcessGeneric(sipRequest, ST(e.ServerTransaction).Hash, fentInfo);
                // The status is matched as a text prefix, so "200 OK" passes; any other status is
                // traced and the request goes on unchanged.
                if (sipfwResponse.Status.StartsWith("200"))
                {
                    // Length is compared as text; "0" means sipfw supplied no replacement body and
                    // the original content stays.
                    if (sipfwResponse.ContentLength != "0")
                    {
                        TraceHelper.TraceInfo("Replacing content of request.");
                        // The Content-Length header is set to sipfw's value before the body is
                        // swapped so the forwarded request stays consistent.
                        sipRequest.AllHeaders.FindFirst(Header.StandardHeaderType.CONTENT_LENGTH).Value = sipfwResponse.ContentLength;
                        sipRequest.RawContent = sipfwResponse.RawContent;

                        // ResponseHandler is attached only here, so responses go through sipfw
                        // only for transactions whose request body was replaced.
                        clientTransaction.ResponseReceived +=
                            new ResponseReceivedEventHandler(ResponseHandler);
                    }
                    else
                    {
                        TraceHelper.TraceInfo("Uninteresting request. Will ignore transaction {0}.",
                                              ST(e.ServerTransaction).Hash);
                    }
                }
                else
                {
                    TraceHelper.TraceWarning("Got {0} from sipfw.", sipfwResponse.Status);
                }
            }

            // e.Request is the same object as sipRequest, so any replaced header and body are what
            // is sent.
            clientTransaction.SendRequest(e.Request);
        }

        private void ResponseHandler(object sender, ResponseReceivedEventArgs e)
        {
            Response sipResponse = e.Response;

            TraceHelper.TraceVerbose("Looking at {0} {1} with hash {2}",
                sipResponse.StatusCode, sipResponse.ReasonPhrase, ST(e.ClientTransaction.ServerTransaction).Hash);

            // Passes the server transaction the branch came from, so Fent and the hash tie the
            // response to its request.
            FentInfo fentInfo = fent.ProcessResponse(sipResponse, e.ClientTransaction.ServerTransaction);

            // Every response reaching this handler goes to sipfw whatever its method, using the
            // request's transaction hash.
            Galvetro.Mediator.Ilp.Response sipfwResponse =
                ProcessGeneric(sipResponse, ST(e.ClientTransaction.ServerTransaction).Hash, fentInfo);
            if (sipfwResponse.Status.StartsWith("200"))
            {
                if (sipfwResponse.ContentLength != "0")
                {
                    TraceHelper.TraceInfo("Replacing content of response.");
                    sipResponse.AllHeaders.FindFirst(Header.StandardHeaderType.CONTENT_LENGTH).Value = sipfwResponse.ContentLength;
                    sipResponse.RawContent = sipfwResponse.RawContent;
                }
            }
            else
            {
                TraceHelper.TraceWarning("Got {0} from sipfw.", sipfwResponse.Status);
            }

            // The response is always relayed upstream, with or without a replaced body, even when
            // sipfw reports an error.
            e.ClientTransaction.ServerTransaction.SendResponse(e.Response);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected LCSAgent()
        {
            eventManagerQuit = new AutoResetEvent(false);
            // Reads the static flag that GetLCSAgent assigned just before calling this
            // constructor.
            fent = new Fent(isFentEnabled);
        }

        /// <summary>
        /// Cleanup resources
        /// </summary>
        public void Dispose() // Implements the IDiposable interface - do not remove!
        {
            InternalDisconnect();
        }

        #region sip-callflow
        /// <summary>
        /// Synthezise a pseudo header line 1
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private string SyntheziseLine1(Message msg)
        {
            // Builds the SIP start line sipfw expects, e.g. a 200 response gives "SIP/2.0 200 OK"
            // and an INVITE gives "INVITE <request URI> SIP/2.0".
            if (msg is Response)
            {
                return string.Format("SIP/2.0 {0} {1}", ((Response)msg).StatusCode, ((Response)msg).ReasonPhrase);
            }
            else if (msg is Request)
            {
                return string.Format("{0} {1} SIP/2.0", ((Request)msg).Method, ((Request)msg).RequestUri);
            }
            else
            {
                throw new ApplicationException("Unkown message type \"" + msg.ToString() + "\"");
            }
        }

        /// <summary>
        /// Builds an Ilp request from the message origin, transaction hash, Fent data, start line,
        /// six copied SIP headers and raw body, and returns sipfw's answer to it.
        /// </summary>
        private Galvetro.Mediator.Ilp.Response ProcessGeneric(Message msg, string hash, FentInfo fentInfo)
        {
            Header header;

            Galvetro.Mediator.Ilp.Request ilpRequest = new Galvetro.Mediator.Ilp.Request();

            AuthenticationInfo lcsAuthInfo = (AuthenticationInfo)msg.AuthenticationInfo;
            // NEAR origin maps to direction In and FAR to Out; any other origin aborts processing
            // with an exception.
            switch (lcsAuthInfo.Origin)
            {
                case AuthenticationInfo.MessageOrigin.NEAR:
                    ilpRequest.SetDirection(Galvetro.Mediator.Ilp.Request.Direction.In);
                    break;
                case AuthenticationInfo.MessageOrigin.FAR:
                    ilpRequest.SetDirection(Galvetro.Mediator.Ilp.Request.Direction.Out);
                    break;
                default:
                    throw new ApplicationException(string.Format("Unknown MessageOrigin {0}", lcsAuthInfo.Origin));
            }

            // Add ourselves
            ilpRequest.AddHeader(Galvetro.Mediator.Ilp.Message.HeaderType.TransactionId, hash);

            // Add FENT info
            if (fentInfo.sfent != null)
            {
                // SFent and DFent are each added only when Fent produced them, so either, both or
                // neither may appear.
                ilpRequest.AddHeader(Galvetro.Mediator.Ilp.Message.HeaderType.SFent, fentInfo.sfent.ToString());
            }

            // Add FENT info
            if (fentInfo.dfent != null)
            {
                ilpRequest.AddHeader(Galvetro.Mediator.Ilp.Message.HeaderType.DFent, fentInfo.dfent.ToString());
            }

            // Sip part
            ilpRequest.AddSipHeader(this.SyntheziseLine1(msg));

            // Each header below is copied only when present; a missing one is skipped without
            // error.
            header = msg.AllHeaders.FindFirst(Header.StandardHeaderType.TO);
            if (header != null)
            {
                ilpRequest.AddSipHeader("To", header.Value);
            }

            header = msg.AllHeaders.FindFirst(Header.StandardHeaderType.FROM);
        
            if (header != null)
            {
                ilpRequest.AddSipHeader("From", header.Value);
            }

            header = msg.AllHeaders.FindFirst(Header.StandardHeaderType.CSEQ);
            if (header != null)
            {
                ilpRequest.AddSipHeader("CSeq", header.Value);
            }
        
            header = msg.AllHeaders.FindFirst(Header.StandardHeaderType.CALL_ID);
            if (header != null)
            {
                ilpRequest.AddSipHeader("Call-ID", header.Value);
            }

            header = msg.AllHeaders.FindFirst(Header.StandardHeaderType.CONTENT_TYPE);
            if (header != null)
            {
               ilpRequest.AddSipHeader("Content-Type", header.Value);
            }

            header = msg.AllHeaders.FindFirst(Header.StandardHeaderType.CONTENT_LENGTH);
            if (header != null)
            {
                ilpRequest.AddSipHeader("Content-Length", header.Value);
            }

            ilpRequest.AddSIPContent(msg.RawContent);

            // The check avoids building the full request text when verbose tracing is off.
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.TraceVerbose("Sending to sipfw:\r\n{0}", ilpRequest.ToString());
            }

            // A new client is created per message from the static endpoint.
            SipfwClient sipfwClient = new SipfwClient(LCSAgent.sipfwEndPoint);
            return sipfwClient.ProcessMessage(ilpRequest);
        }
        
        #endregion

        /// <summary>
        /// Read manifest from embedded resource
        /// </summary>
        /// <returns></returns>
        protected string ReadManifestFromResource()
        {
            Assembly me = this.GetType().Assembly;
            try
            {
                // Resource names are prefixed with the assembly name. For an assembly named X the
                // lookup is "X.LanneRen.am". A missing resource returns a null stream, which makes
                // the StreamReader throw.
                Stream manifestStream = me.GetManifestResourceStream(me.GetName().Name + "." + LCSAgent.manifestResourceFilename);
                using (StreamReader streamReader = new StreamReader(manifestStream))
                {
                    return streamReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                TraceHelper.TraceError("Error reading manifest file: \"" + ex.Message + "\"");
                // A bare throw keeps the original exception and stack for Start.
                throw;
            }
        }

        /// <summary>
        /// The ref appGuid parameter is not read here.
        /// </summary>
        protected void ConnectToServer(string manifest, string applicationName, ref string appGuid)
        {
            // LCS server connection
            applicationManifest = ApplicationManifest.CreateFromString(manifest);

            try
            {
                // Compile and the ServerAgent constructor share one try so both compiler and
                // authorization errors are mapped below.
                applicationManifest.Compile();

                serverAgent = new ServerAgent(this, applicationManifest);
            }
            catch (CompilerErrorException ex)
            {
                // Capacity and maximum are both 1024. Example: with 1000 characters collected and
                // a 30-character message, 30+1000+2 is not below 1024, so 1024-1000-1 = 23
                // characters are appended, giving 1023.
                StringBuilder errorMessages = new StringBuilder(1024, 1024);
                foreach (string errorMessage in ex.ErrorMessages)
                {
                    // The extra 2 is for the "\r\n" separator. A message that does not fit is cut
                    // so the total is at most 1023 characters, and no separator follows it.
                    if ((errorMessage.Length + errorMessages.Length + 2) < errorMessages.MaxCapacity)
                    {
                        errorMessages.Append(errorMessage);
                        errorMessages.Append("\r\n");
                    }
                    else
                    {
                        // Append a little less than max capacity and then exit loop since we are done!
                        errorMessages.Append(errorMessage.Substring(0, Math.Min(errorMessage.Length, errorMessages.MaxCapacity - errorMessages.Length - 1)));
                        break;
                    }
                }

                throw new Exception(errorMessages.ToString());
            }
            catch (UnauthorizedException ex)
            {
                if (applicationManifest != null)
                {
                    applicationManifest = null;
                }

                // Rethrown as the framework's UnauthorizedAccessException with a hint appended to
                // the server's message.
                throw new UnauthorizedAccessException(ex.Message + " Is the account running this service part of the \"RTC Server Applications\" group?");
            }

            // Subscribed only after the agent exists, so a failed connect leaves no handler
            // behind.
            serverAgent.ConnectionDropped += new ConnectionDroppedEventHandler(ConnectionDroppedHandler);

            // Clears any quit signal nobody consumed, e.g. after a Join that timed out, so the new
            // thread does not exit at once.
            this.eventManagerQuit.Reset();

            this.eventManagerThread = new Thread(new ThreadStart(EventManagerHandler));
            this.eventManagerThread.Start();
        }      

        /// <summary>
        /// Runs on its own thread for the life of a connection and does no event processing itself;
        /// it only queues work.
        /// </summary>
        protected virtual void EventManagerHandler()
        {
            TraceHelper.TraceVerbose("EventManagerHandler started");

            WaitHandle[] waitHandles = new WaitHandle[2];
            waitHandles[0] = serverAgent.WaitHandle;
            waitHandles[1] = eventManagerQuit;

            // One delegate is built once and reused for every queued event.
            WaitCallback eventHandlerCallback = new WaitCallback(serverAgent.ProcessEvent);

            while (true)
            {
                // WaitAny returns the lowest signalled index, so when both are set the agent's
                // event is queued before quitting.
                int index = WaitHandle.WaitAny(waitHandles);

                if (index == 1)
                {
                    TraceHelper.TraceInfo("Event manager exiting");
                    break; // From while loop
                }
                else
                {
                    // Each signal on the agent's handle queues one ProcessEvent call, so several
                    // events may be handled on pool threads at once.
                    ThreadPool.QueueUserWorkItem(eventHandlerCallback);
                }
            }
        }

        /// <summary>
        /// Idempotent: the checks on serverAgent and eventManagerThread make repeated calls from
        /// Stop, Dispose and the dropped-connection handler do nothing after the first.
        /// </summary>
        protected void InternalDisconnect()
        {
            // Both fields must be set; after a failed ConnectToServer the thread was never created
            // and nothing is done.
            if (serverAgent != null && eventManagerThread != null)
            {
                // The quit event is set and the thread joined before the agent is disposed, so the
                // thread stops waiting on the agent's handle first.
                this.eventManagerQuit.Set();
                // Waits at most one second; the thread reference is dropped even if it is still
                // running.
                this.eventManagerThread.Join(1000);
                this.eventManagerThread = null;
                try
                {
                    // Disposing may raise ConnectionDropped with ServerAgentDisposed, which
                    // re-enters this method; serverAgent is still set at that point, but
                    // eventManagerThread is not, so that call does nothing.
                    serverAgent.Dispose();
                }
                catch (Exception e)
                {
                    TraceHelper.TraceVerbose("Ignoring serverAgent.Dispose exception: \"" + e.Message + "\"");
                }
                serverAgent = null;

                // Clearing both fields makes Connected false and lets a later Start connect again.
                applicationManifest = null;
            }
        }

        protected void ConnectionDroppedHandler(object sender, ConnectionDroppedEventArgs cde)
        {
            switch (cde.Reason)
            {
                case (ConnectionDroppedReason.AppDisabled):
                    TraceHelper.TraceWarning("Connection to LCS dropped.\r\nThe application has been disabled on the Live Communications Server.");
                    break;
                case (ConnectionDroppedReason.AppShutdown):
                    TraceHelper.TraceWarning("Connection to LCS dropped.\r\nThe application has been disconnected from the Live Communications Server.");
                    break;
                case (ConnectionDroppedReason.ReconnectTimedOut):
                    TraceHelper.TraceWarning("Connection to LCS dropped.\r\nThe application timed out while attempting to reconnect to the Live Communications Server.");
                    break;
                case (ConnectionDroppedReason.ServerAgentDisposed):
                    TraceHelper.TraceWarning("Connection to LCS dropped.\r\nThe ServerAgent instance for this application had Dispose called on it.");
                    break;
                case (ConnectionDroppedReason.ServerDisconnect):
                    TraceHelper.TraceWarning("Connection to LCS dropped.\r\nThe Live Communications Server was shut down unexpectedly.");
                    break;
                default:
                    TraceHelper.TraceWarning("Connection to LCS dropped.\r\nThe connection to the Live Communications Server was dropped for unknown reason.");
                    break;
            }

            // Every reason, known or not, ends in the same disconnect; no reconnect is tried here.
            InternalDisconnect();
        }

        /// <summary>
        /// Transactions handed to this class are expected to be ServerTransactionWithCtx; any other
        /// type makes the cast throw InvalidCastException.
        /// </summary>
        private static ServerTransactionWithCtx ST(ServerTransaction st)
        {
            return (ServerTransactionWithCtx)st;
        }
    }
}
