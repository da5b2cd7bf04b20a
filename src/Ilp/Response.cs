/*
 * A reply from sipfw: the line "ILP/1.0 <status code> <reason>", a Content-Length header, a blank
 * line and the content, which is the replacement SIP body (none when the length is 0).
 */
using System;
using System.Text;

namespace Galvetro.Mediator.Ilp {
	/// <summary>
	/// The reply of sipfw to an ILP request.
	/// </summary>
	public class Response : Message {
		string status;
		string contentLength;
		string rawContent = "";

		/// <summary>
		/// The status code and reason, such as "200 OK".
		/// </summary>
		public string Status { get { return status; } }

		/// <summary>
		/// The Content-Length header as sipfw wrote it.
		/// </summary>
		public string ContentLength { get { return contentLength; } }

		public string RawContent { get { return rawContent; } }

		/// <summary>
		/// Parses a reply. Returns null when the status line or the Content-Length header is
		/// missing.
		/// </summary>
		public static Response Create(byte[] data) {
			string text = Encoding.ASCII.GetString(data);
			int headerEnd = text.IndexOf("\r\n\r\n");
			if (headerEnd < 0) {
				return null;
			}

			string[] lines = text.Substring(0, headerEnd).Split(new string[] { "\r\n" }, StringSplitOptions.None);
			if (!lines[0].StartsWith(version + " ")) {
				return null;
			}

			Response res = new Response();
			res.status = lines[0].Substring(version.Length + 1);
			for (int i = 1; i < lines.Length; i++) {
				if (lines[i].StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) {
					res.contentLength = lines[i].Substring("Content-Length:".Length).Trim();
				}
			}
			if (res.contentLength == null) {
				return null;
			}

			res.rawContent = text.Substring(headerEnd + 4);
			return res;
		}

		/// <summary>
		/// A reply with the given status, such as "500 Server Internal Error", and no content.
		/// </summary>
		public static Response CreateError(string status) {
			Response res = new Response();
			res.status = status;
			res.contentLength = "0";
			return res;
		}
	}
}
