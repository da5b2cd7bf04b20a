/*
 * Sends one ILP request to sipfw over a short-lived TCP connection and parses the reply into a
 * Response. ProcessMessage runs Connect, SendRequest, ReceiveResponse and CloseSocket in that
 * order, and the helpers share the socket through the clientSocket field. Each helper logs its own
 * failure and rethrows it as SomeSocketException. ProcessMessage turns that exception, or a reply
 * that cannot be parsed, into a "500 Server Internal Error" response rather than throwing.
 * GetEndPoint builds the endpoint the constructor needs from a host string and a port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Galvetro.Mediator.Ilp;

namespace Galvetro.Mediator {
	/// <summary>
	/// Client that sends ILP requests to sipfw over TCP.
	/// </summary>
	public class SipfwClient {
		/// <summary>
		/// Size of the receive buffer. Reading stops once the buffer is full, so any reply longer
		/// than this is cut off at this many bytes.
		/// </summary>
		const int MAX_ILP_MESSAGE_SIZE = 3096;
		IPEndPoint endPoint;
		Socket clientSocket;

		public SipfwClient(IPEndPoint endPoint) {
			this.endPoint = endPoint;
			clientSocket = null;
		}

		/// <summary>
		/// Process a request to sipfw and get the response.
		/// </summary>
		/// <param name="req"></param>
		/// <returns></returns>
		public Response ProcessMessage(Request req) {
			Response res = null;

			// A fresh connection is opened for every request and closed afterwards, so no
			// connection is kept between calls.
			try {
				Connect();
				byte[] requestData = req.GetBytes();
				SendRequest(requestData);
				byte[] responseData = ReceiveResponse();
				res = Response.Create(responseData);
				if (res == null) {
                    res = Response.CreateError("500 Server Internal Error");
				}
				else {
					TraceHelper.TraceVerbose("Received: \r\n{0}", Encoding.ASCII.GetString(responseData));
				}
			}
			catch (SomeSocketException) {
                res = Response.CreateError("500 Server Internal Error");
			}
			catch (Exception e) {
				// Any other exception still closes the socket before it propagates to the caller.
				CloseSocket();
				throw e;
			}

			CloseSocket();
			return res;
		}

		/// <summary>
		/// Helper function to create an IPEndPoint-object from a host string and a port
		/// </summary>
		/// <returns></returns>
		public static IPEndPoint GetEndPoint(string hostString, int port) {
			IPAddress addr = null;
			IPEndPoint endpoint = null;

			try {
				addr = IPAddress.Parse(hostString);
			}
			catch (ArgumentNullException) {
			}
			catch (System.FormatException) {
			}

			if (addr == null) {
				try {
					IPHostEntry ipdns = Dns.Resolve(hostString);
					// Only the first resolved address is used; any others are ignored.
					addr = ipdns.AddressList[0];
				}
				catch (SocketException) {
					throw;
				}
				catch (ArgumentNullException) {
					throw;
				}
				catch (System.Security.SecurityException) {
					throw;
				}
			}

			if (addr != null) {
				endpoint = new IPEndPoint(addr, port);
			}

			return endpoint;
		}

		#region helpers

		protected void Connect() {
			Socket socket = null;
			try {
				socket = new System.Net.Sockets.Socket(endPoint.AddressFamily, SocketType.Stream,
					System.Net.Sockets.ProtocolType.Tcp);
				socket.Connect(endPoint);
				if (socket.Connected) {
					clientSocket = socket;
				}
			}
			catch (Exception e) {
				if (socket != null) {
					socket.Close();
				}
                TraceHelper.TraceError("Connect to {0}:{1} failed with: \"{2}\"", 
                    endPoint.Address.ToString(), endPoint.Port, e.Message);
				throw new SomeSocketException("Create or connect failed");
			}
		}

		protected void SendRequest(byte[] data) {
			try {
				clientSocket.Send(data, data.Length, SocketFlags.None);
                // Shutting down the sending side tells the peer that the request is complete.
                // ReceiveResponse then reads until the peer closes its side.
                clientSocket.Shutdown(System.Net.Sockets.SocketShutdown.Send);
			}
			catch (Exception e) {

				TraceHelper.TraceError("Send request to f{0}:{1} failed with: \"{2}\"",
                    endPoint.Address.ToString(), endPoint.Port, e.Message);
				throw new SomeSocketException("SendRequest failed");
			}
		}

		protected byte[] ReceiveResponse() {
			byte[] tempResponse = new byte[MAX_ILP_MESSAGE_SIZE];
			int bytes;
			int length = 0;
            

			try {
				/* Receive the response and save it. */
				length += bytes = clientSocket.Receive(tempResponse);
				// The loop ends when Receive returns 0, meaning the peer closed, or when the
				// buffer is full. For example, reads of 1200 bytes and then 0 bytes leave length
				// at 1200.
				while(bytes > 0 && length < tempResponse.Length) {
					length += bytes = clientSocket.Receive(tempResponse, length, tempResponse.Length - length, SocketFlags.None);
				}
			}
			catch (Exception e) {
				TraceHelper.TraceError("Receive data failed with: \"" + e.Message + "\"");
				throw new SomeSocketException("ReceiveResponse failed");
			}

			// Copies only the bytes actually received, so the caller gets an array exactly as long
			// as the reply.
			byte[] response = new byte[length];
			for (int i = 0; i < length; i++) {
				response[i] = tempResponse[i];
			}

			return response;
		}

		protected void CloseSocket() {
			if (clientSocket != null) {
				clientSocket.Close();
                clientSocket = null;
			}
		}
        #endregion

		/// <summary>
		/// Marks socket failures that a helper has already traced; ProcessMessage maps this
		/// exception to a 500 response.
		/// </summary>
		private class SomeSocketException : Exception {
			public SomeSocketException(string message) : base(message) {
			}
		}
    }
}
