// Stand-in for the SIP server's Microsoft.Rtc.Sip API (the server is not to be had here): the SIP
// messages that the server hands to an application, read from and written to a TCP connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Rtc.Sip
{
    public class AuthenticationInfo
    {
        public enum MessageOrigin { NEAR, FAR }

        public MessageOrigin Origin { get; internal set; }
    }

    public class Header
    {
        public enum StandardHeaderType
        {
            TO, FROM, CSEQ, CALL_ID, CONTENT_TYPE, CONTENT_LENGTH, VIA,
            ToHeader = TO, FromHeader = FROM, CSeqHeader = CSEQ, CallIdHeader = CALL_ID
        }

        // The header names, indexed by StandardHeaderType.
        internal static readonly string[] Names = { "To", "From", "CSeq", "Call-ID", "Content-Type", "Content-Length", "Via" };

        /// <summary>
        /// Header.Name can only be set inside this stub, and neither Header nor HeaderCollection
        /// has a public way to create or add a header. An application here can therefore read and
        /// change header values but cannot add headers. The real API has a Header(name, value)
        /// constructor and HeaderCollection.Add for this.
        /// </summary>
        internal string Name;

        public string Value { get; set; }

        public ParameterCollection Parameters { get { return new ParameterCollection(Value); } }
    }

    /// <summary>The ";name=value" parameters of a header value, after any "&lt;uri&gt;".</summary>
    public class ParameterCollection
    {
        private readonly string value;

        internal ParameterCollection(string value)
        {
            this.value = value;
        }

        /// <summary>The parameter's value, "" for a parameter without one, null where it is absent.</summary>
        public string Get(string name)
        {
            string[] parts = value.Substring(value.LastIndexOf('>') + 1).Split(';');
            for (int i = 1; i < parts.Length; i++)
            {
                string[] pair = parts[i].Split(new char[] { '=' }, 2);
                if (string.Equals(pair[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Length > 1 ? pair[1].Trim() : "";
                }
            }
            return null;
        }
    }

    public class HeaderCollection
    {
        internal readonly List<Header> List = new List<Header>();

        /// <summary>The first header of that type, or null.</summary>
        public Header FindFirst(Header.StandardHeaderType type)
        {
            return List.Find(h => string.Equals(h.Name, Header.Names[(int)type], StringComparison.OrdinalIgnoreCase));
        }
    }

    public abstract class Message
    {
        internal Connection Connection;

        public HeaderCollection AllHeaders { get; } = new HeaderCollection();

        public string RawContent { get; set; } = "";

        public object AuthenticationInfo { get; internal set; }

        internal abstract string StartLine { get; }

        internal byte[] GetBytes()
        {
            StringBuilder text = new StringBuilder(StartLine + "\r\n");
            foreach (Header h in AllHeaders.List)
            {
                text.Append(h.Name + ": " + h.Value + "\r\n");
            }
            return Encoding.UTF8.GetBytes(text.Append("\r\n").Append(RawContent).ToString());
        }

        /// <summary>
        /// Reads one message: the start line, the headers up to a blank line, then as many bytes
        /// of body as Content-Length says. Null at the end of the stream.
        /// </summary>
        internal static Message Read(Stream stream)
        {
            string line;
            do
            {
                if ((line = ReadLine(stream)) == null) return null;
            } while (line == "");

            string[] start = line.Split(new char[] { ' ' }, 3);
            if (start.Length < 3) throw new FormatException("Bad start line: " + line);
            Message msg;
            if (start[0].StartsWith("SIP/"))
            {
                msg = new Response { StatusCode = int.Parse(start[1]), ReasonPhrase = start[2] };
            }
            else
            {
                msg = new Request { Method = start[0], RequestUri = start[1] };
            }

            while ((line = ReadLine(stream)) != null && line != "")
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) throw new FormatException("Bad header: " + line);
                msg.AllHeaders.List.Add(new Header { Name = line.Substring(0, colon).Trim(), Value = line.Substring(colon + 1).Trim() });
            }

            Header length = msg.AllHeaders.FindFirst(Header.StandardHeaderType.CONTENT_LENGTH);
            byte[] body = new byte[length == null ? 0 : int.Parse(length.Value)];
            for (int read = 0, n; read < body.Length; read += n)
            {
                if ((n = stream.Read(body, read, body.Length - read)) == 0) throw new EndOfStreamException();
            }
            msg.RawContent = Encoding.UTF8.GetString(body);
            return msg;
        }

        private static string ReadLine(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                line.WriteByte((byte)b);
            }
            if (b < 0 && line.Length == 0) return null;
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }
    }

    public class Request : Message
    {
        public enum StandardMethodType { INVITE, PUBLISH, REGISTER, SUBSCRIBE, Other }

        public string Method { get; internal set; }

        public string RequestUri { get; internal set; }

        public StandardMethodType StandardMethod
        {
            get
            {
                int i = Array.IndexOf(new string[] { "INVITE", "PUBLISH", "REGISTER", "SUBSCRIBE" }, Method);
                return i < 0 ? StandardMethodType.Other : (StandardMethodType)i;
            }
        }

        internal override string StartLine { get { return Method + " " + RequestUri + " SIP/2.0"; } }
    }

    public class Response : Message
    {
        public int StatusCode { get; internal set; }

        public string ReasonPhrase { get; internal set; }

        internal override string StartLine { get { return "SIP/2.0 " + StatusCode + " " + ReasonPhrase; } }
    }
}
