using System;
using System.Net;
using Microsoft.Rtc.Sip;

namespace Galvetro.Mediator
{
    /// <summary>
    /// Far-end NAT traversal: tells from the top Via of a request whether its sender is behind
    /// NAT, keeps the sender's public address on the transaction and hands it on as the receiver's
    /// address for the responses of that transaction.
    /// </summary>
    public class Fent
    {
        protected const int defaultSipPort = 5060;

        protected bool enabled;

        public Fent(bool enabled)
        {
            this.enabled = enabled;
        }

        /// <summary>
        /// The server adds "received" to the top Via when the request came from another address
        /// than its sent-by host, and fills an empty "rport" with the port it came from (RFC 3261
        /// and 3581). Either one differing from the sent-by means the sender is behind NAT.
        /// </summary>
        public FentInfo ProcessRequest(Request request, ServerTransaction serverTransaction)
        {
            if (!enabled)
            {
                return new FentInfo(null, null);
            }

            IPEndPoint sfent = null;
            Header via = request.AllHeaders.FindFirst(Header.StandardHeaderType.VIA);
            if (via != null)
            {
                // For example "SIP/2.0/UDP 192.168.1.20:5060;branch=z9hG4bK1;rport=5062"
                string sentBy = via.Value.Split(';')[0].Trim();
                sentBy = sentBy.Substring(sentBy.LastIndexOfAny(new char[] { ' ', '\t' }) + 1);
                string host = sentBy;
                int port = defaultSipPort;
                int colon = sentBy.LastIndexOf(':');
                if (colon >= 0)
                {
                    host = sentBy.Substring(0, colon);
                    port = Int32.Parse(sentBy.Substring(colon + 1));
                }

                string received = via.Parameters.Get("received");
                string rport = via.Parameters.Get("rport");
                string publicHost = received != null ? received : host;
                int publicPort = rport != null && rport != "" ? Int32.Parse(rport) : port;
                if (publicHost != host || publicPort != port)
                {
                    sfent = new IPEndPoint(IPAddress.Parse(publicHost), publicPort);
                }
            }

            FentInfo fentInfo = new FentInfo(sfent, null);
            ((ServerTransactionWithCtx)serverTransaction).fentInfo = fentInfo;
            return fentInfo;
        }

        /// <summary>
        /// A response goes back to the sender of the request, so the request's sender is its
        /// receiver.
        /// </summary>
        public FentInfo ProcessResponse(Response response, ServerTransaction serverTransaction)
        {
            if (!enabled)
            {
                return new FentInfo(null, null);
            }

            return new FentInfo(null, ((ServerTransactionWithCtx)serverTransaction).fentInfo.sfent);
        }
    }
}
