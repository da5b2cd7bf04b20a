// Stand-in for sipfw, the SIP firewall, which is not to be had here. Usage: sipfw <address> <port>.
// It listens there, reads one ILP request per connection (up to the end of the client's sending
// side), prints its first line, its ILP headers and the SIP start line, and answers: where the SIP
// part's Content-Type is application/sdp, each "c=IN IP4 <address>" line of the body gets the
// stand-in's own address (it anchors the media) and the answer is 200 OK with the new body; any
// other SIP part gets 200 OK with Content-Length 0; what is no ILP request gets 400 Bad Request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Sipfw
{
    public static class Program
    {
        private static readonly string[] crlf = { "\r\n" };

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("sipfw stand-in listening on {0}", listener.LocalEndpoint);
            while (true)
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        MemoryStream request = new MemoryStream();
                        client.GetStream().CopyTo(request);
                        byte[] reply = Encoding.ASCII.GetBytes(Answer(Encoding.ASCII.GetString(request.ToArray()), args[0]));
                        client.GetStream().Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException e)
                {
                    Console.WriteLine("Connection failed: " + e.Message);
                }
            }
        }

        private static string Answer(string request, string address)
        {
            // The ILP part, the SIP part and the SIP content, separated by blank lines.
            string[] parts = request.Split(new string[] { "\r\n\r\n" }, 3, StringSplitOptions.None);
            string[] ilp = parts[0].Split(crlf, StringSplitOptions.None);
            if (parts.Length < 3 || !Regex.IsMatch(ilp[0], "^ILP/1.0 (IN|OUT)$"))
            {
                Console.WriteLine("No ILP request: 400 Bad Request\n");
                return "ILP/1.0 400 Bad Request\r\nContent-Length: 0\r\n\r\n";
            }

            string[] sip = parts[1].Split(crlf, StringSplitOptions.None);
            Console.WriteLine(string.Join("\n", ilp) + "\n" + sip[0] + "\n");
            string body = "";
            if (sip.Any(h => Regex.IsMatch(h, @"^Content-Type:\s*application/sdp", RegexOptions.IgnoreCase)))
            {
                body = Regex.Replace(parts[2], @"^c=IN IP4 \S+", "c=IN IP4 " + address, RegexOptions.Multiline);
            }
            return "ILP/1.0 200 OK\r\nContent-Length: " + Encoding.ASCII.GetByteCount(body) + "\r\n\r\n" + body;
        }
    }
}
