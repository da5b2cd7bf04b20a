// Stand-in for the SIP server's Microsoft.Rtc.Sip API (the server is not to be had here): the
// transactions through which an application answers and forwards messages. The stand-in does not
// route: whatever is sent goes back on the connection the request came from.
using System;

namespace Microsoft.Rtc.Sip
{
    public delegate void ResponseReceivedEventHandler(object sender, ResponseReceivedEventArgs e);

    public class RequestReceivedEventArgs : EventArgs
    {
        internal RequestReceivedEventArgs(Request request, ServerTransaction serverTransaction)
        {
            Request = request;
            ServerTransaction = serverTransaction;
        }

        public Request Request { get; private set; }

        public ServerTransaction ServerTransaction { get; private set; }
    }

    public class ResponseReceivedEventArgs : EventArgs
    {
        internal ResponseReceivedEventArgs(Response response, ClientTransaction clientTransaction)
        {
            Response = response;
            ClientTransaction = clientTransaction;
        }

        public Response Response { get; private set; }

        public ClientTransaction ClientTransaction { get; private set; }
    }

    public class ServerTransaction
    {
        public Request Request { get; internal set; }

        public ClientTransaction CreateBranch()
        {
            return new ClientTransaction(this);
        }

        public void SendResponse(Response response)
        {
            Request.Connection.Send(response);
        }
    }

    public class ClientTransaction
    {
        internal ClientTransaction(ServerTransaction serverTransaction)
        {
            ServerTransaction = serverTransaction;
        }

        public event ResponseReceivedEventHandler ResponseReceived;

        public ServerTransaction ServerTransaction { get; private set; }

        /// <summary>
        /// Writes the request as it now stands; a response with its Call-ID and CSeq then comes
        /// to this transaction.
        /// </summary>
        public void SendRequest(Request request)
        {
            Connection connection = ServerTransaction.Request.Connection;
            connection.Agent.Pending[Connection.Key(request)] = this;
            connection.Send(request);
        }

        internal void Receive(Response response)
        {
            ResponseReceivedEventHandler handler = ResponseReceived;
            if (handler != null)
            {
                handler(this, new ResponseReceivedEventArgs(response, this));
            }
            else
            {
                ServerTransaction.SendResponse(response);
            }
        }
    }
}
