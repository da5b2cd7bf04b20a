/*
 * Base of the ILP messages exchanged with sipfw. It keeps the ILP headers, each written as a
 * "Name: value" line with a CRLF line end, in the order they were added.
 */
using System.Text;

namespace Galvetro.Mediator.Ilp {
	/// <summary>
	/// An ILP message and its headers.
	/// </summary>
	public class Message {
		public enum HeaderType { TransactionId, SFent, DFent }

		/// <summary>
		/// The header names on the wire, indexed by HeaderType.
		/// </summary>
		static readonly string[] headerNames = { "Transaction-Id", "SFent", "DFent" };

		protected const string version = "ILP/1.0";
		protected StringBuilder headers = new StringBuilder();

		public void AddHeader(HeaderType type, string value) {
			headers.Append(headerNames[(int)type] + ": " + value + "\r\n");
		}
	}
}
