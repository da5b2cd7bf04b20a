/*
 * An ILP request to sipfw: the line "ILP/1.0 IN" or "ILP/1.0 OUT", the ILP headers, a blank line,
 * the SIP start line and the SIP headers that were added, a blank line and the SIP content. The
 * request ends where the client shuts down its sending side.
 */
using System.Text;

namespace Galvetro.Mediator.Ilp {
	/// <summary>
	/// A request to sipfw for one SIP message.
	/// </summary>
	public class Request : Message {
		public enum Direction { In, Out }

		Direction direction = Direction.In;
		StringBuilder sipPart = new StringBuilder();
		string sipContent = "";

		public void SetDirection(Direction direction) {
			this.direction = direction;
		}

		/// <summary>
		/// Adds a whole line to the SIP part, such as the SIP start line.
		/// </summary>
		public void AddSipHeader(string line) {
			sipPart.Append(line + "\r\n");
		}

		public void AddSipHeader(string name, string value) {
			AddSipHeader(name + ": " + value);
		}

		public void AddSIPContent(string content) {
			sipContent = content;
		}

		public byte[] GetBytes() {
			return Encoding.ASCII.GetBytes(ToString());
		}

		public override string ToString() {
			return version + " " + direction.ToString().ToUpper() + "\r\n" + headers + "\r\n" + sipPart + "\r\n" + sipContent;
		}
	}
}
