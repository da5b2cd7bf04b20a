/*
 * Runs the mediator under mono-service and, where a test asks for it, the sipfw program, both
 * given the server's near and far ports through the environment. Each test sends SIP over TCP to
 * those ports and checks what comes back, what sipfw printed and the trace file. Each test gets
 * its own free ports and temp directory. Start commits registry settings pointing the service at
 * sipfw, and Dispose restores the earlier settings, stops both processes and deletes the
 * directory. Parallel runs are off for the assembly, so tests that commit registry settings never
 * overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvetro.Mediator.Tests
{
    /// <summary>
    /// The service under mono-service, attached to the SIP server stand-in, with the sipfw
    /// stand-in as its peer; SIP is sent to the server's ports as a client would.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        // The braces in the session name go into the verbose trace with the rest of the body.
        const string Sdp = "v=0\r\no=a 1 1 IN IP4 192.168.1.20\r\ns={1}\r\nc=IN IP4 192.168.1.20\r\nt=0 0\r\nm=audio 4000 RTP/AVP 0\r\n";
        /// <summary>
        /// sipfw writes its own address over each c= line, so this is the body expected after
        /// anchoring; both strings are ASCII, so Length is also the byte count put in
        /// Content-Length.
        /// </summary>
        static readonly string AnchoredSdp = Sdp.Replace("c=IN IP4 192.168.1.20", "c=IN IP4 127.0.0.1");

        readonly MediatorRegistrySettings saved = new MediatorRegistrySettings();
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Each port comes from binding port 0 and releasing it; the service's near and far
        /// listeners and sipfw then use them.
        /// </summary>
        readonly int nearPort = FreePort(), farPort = FreePort(), sipfwPort = FreePort();
        /// <summary>
        /// Filled line by line from sipfw's standard output; SipfwSaw splits it into one block per
        /// request.
        /// </summary>
        readonly StringBuilder sipfwOutput = new StringBuilder();
        Process sipfw, service;

        /// <summary>Starts the service; unless the server is missing, waits for its ports.</summary>
        void Start(bool detectNat, bool withSipfw, bool serverUp = true)
        {
            MediatorRegistrySettings reg = new MediatorRegistrySettings();
            reg.MediatorAddress = "127.0.0.1";
            // The registered mediator address and port are sipfw's, so the service sends its ILP
            // requests there; level 4 makes the trace verbose.
            reg.MediatorPort = sipfwPort;
            reg.DetectNAT = detectNat;
            reg.TraceFilename = Path.Combine(dir, "trace.log");
            reg.TraceLevel = 4;
            reg.Commit();

            if (withSipfw)
            {
                sipfw = Run("mono", Bin("sipfw.exe") + " 127.0.0.1 " + sipfwPort, sipfwOutput);
                // The service's first ILP connection would be refused if sipfw were not yet
                // listening.
                WaitFor(() => sipfwOutput.ToString().Contains("listening"));
            }
            service = Run("mono-service", "--no-daemon -l:" + Path.Combine(dir, "lock") + " " + Bin("Mediator.exe"), new StringBuilder());
            if (serverUp)
            {
                // StartWithoutServer passes false and waits on the trace instead of the ports.
                WaitFor(() => Listening(nearPort) && Listening(farPort));
            }
        }

        /// <summary>Starts the service with the server's far port taken; returns once the service has found the server missing.</summary>
        TcpListener StartWithoutServer()
        {
            TcpListener taken = new TcpListener(IPAddress.Loopback, farPort);
            taken.Start();
            Start(true, false, false);
            // The service logs "Trying to connect" while it cannot reach the server; the file may
            // not exist yet at the first checks.
            WaitFor(() => File.Exists(Trace) && File.ReadAllText(Trace).Contains("Trying to connect"));
            return taken;
        }

        [Fact]
        public void Service_retries_until_the_server_can_be_reached()
        {
            // Releasing the held port lets the service's next attempt succeed, after which both
            // ports listen.
            StartWithoutServer().Stop();
            WaitFor(() => Listening(nearPort) && Listening(farPort));

            string options = Sip("OPTIONS sip:bob@b.example SIP/2.0", "127.0.0.1:5070", "1 OPTIONS", "");
            using (TcpClient client = new TcpClient("127.0.0.1", nearPort))
            {
                Assert.Equal(options, Exchange(client, options));
            }
        }

        [Fact]
        public void Service_stopped_while_the_server_is_missing_stops_cleanly()
        {
            TcpListener taken = StartWithoutServer();
            Stop();
            taken.Stop();

            // Stop sends the kill signal while the service is still retrying; exit code 0 shows it
            // ended normally.
            Assert.Equal(0, service.ExitCode);
        }

        [Fact]
        public void Invite_and_its_answer_get_the_media_address_of_sipfw()
        {
            Start(true, true);
            string invite, answer;
            using (TcpClient client = new TcpClient("127.0.0.1", nearPort))
            {
                invite = Exchange(client, Sip("INVITE sip:bob@b.example SIP/2.0", "192.168.1.20:5060", "1 INVITE", Sdp));
                answer = Exchange(client, Sip("SIP/2.0 200 OK", "192.168.1.20:5060;received=127.0.0.1", "1 INVITE", Sdp));
            }

            Assert.StartsWith("INVITE sip:bob@b.example SIP/2.0\r\n", invite);
            Assert.EndsWith("Content-Length: " + AnchoredSdp.Length + "\r\n\r\n" + AnchoredSdp, invite);
            Assert.StartsWith("SIP/2.0 200 OK\r\n", answer);
            Assert.EndsWith("Content-Length: " + AnchoredSdp.Length + "\r\n\r\n" + AnchoredSdp, answer);
            string[] seen = SipfwSaw(2);
            Assert.Contains("ILP/1.0 IN\nTransaction-Id: ", seen[0]);
            Assert.Contains("\nSFent: 127.0.0.1:5060\nINVITE", seen[0]);
            Assert.Contains("\nDFent: 127.0.0.1:5060\nSIP/2.0 200 OK", seen[1]);
            // The second printed line of each block is the Transaction-Id header, so the answer
            // reuses the INVITE's transaction id.
            Assert.Equal(seen[0].Split('\n')[1], seen[1].Split('\n')[1]);
        }

        [Fact]
        public void Requests_with_nothing_to_replace_come_back_unchanged()
        {
            Start(true, true);
            string subscribe = Sip("SUBSCRIBE sip:bob@b.example SIP/2.0", "127.0.0.1:5070", "1 SUBSCRIBE", "");
            string message = Sip("MESSAGE sip:bob@b.example SIP/2.0", "127.0.0.1:5070", "2 MESSAGE", "hello");
            using (TcpClient client = new TcpClient("127.0.0.1", nearPort))
            {
                Assert.Equal(subscribe, Exchange(client, subscribe));
                Assert.Equal(message, Exchange(client, message));
            }

            // Only the SUBSCRIBE shows up at sipfw, without an SFent header; the MESSAGE, whose
            // body is not SDP, is not printed there.
            string[] seen = SipfwSaw(1);
            Assert.Single(seen);
            Assert.DoesNotContain("SFent", seen[0]);
            Assert.Contains("\nSUBSCRIBE", seen[0]);
        }

        [Fact]
        public void Far_side_request_goes_out_with_the_port_it_came_from()
        {
            Start(true, true);
            string register;
            int clientPort;
            using (TcpClient client = new TcpClient("127.0.0.1", farPort))
            {
                // The client's own port; the Via carries a bare rport, which the reply fills with
                // this port and follows with received.
                clientPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                register = Exchange(client, Sip("REGISTER sip:b.example SIP/2.0", "127.0.0.1:5070;rport", "1 REGISTER", ""));
            }

            Assert.Contains("127.0.0.1:5070;rport=" + clientPort + ";branch=z9hG4bK1;received=127.0.0.1\r\n", register);
            string seen = SipfwSaw(1)[0];
            Assert.StartsWith("ILP/1.0 OUT\n", seen);
            // The far-side request goes out as ILP OUT with SFent naming that client port.
            Assert.Contains("\nSFent: 127.0.0.1:" + clientPort + "\n", seen);
        }

        [Fact]
        public void Without_nat_detection_no_fent_is_sent()
        {
            Start(false, true);
            using (TcpClient client = new TcpClient("127.0.0.1", nearPort))
            {
                Exchange(client, Sip("INVITE sip:bob@b.example SIP/2.0", "192.168.1.20:5060", "1 INVITE", Sdp));
                Exchange(client, Sip("SIP/2.0 200 OK", "192.168.1.20:5060;received=127.0.0.1", "1 INVITE", Sdp));
            }

            string[] seen = SipfwSaw(2);
            // With DetectNAT off, neither SFent nor DFent appears in either block.
            Assert.DoesNotContain("Fent", seen[0] + seen[1]);
        }

        [Fact]
        public void Without_sipfw_the_invite_goes_on_unchanged_and_stop_closes_the_ports()
        {
            Start(true, false);
            string invite = Sip("INVITE sip:bob@b.example SIP/2.0", "127.0.0.1:5070", "1 INVITE", Sdp);
            using (TcpClient client = new TcpClient("127.0.0.1", nearPort))
            {
                Assert.Equal(invite, Exchange(client, invite));
            }

            Stop();
            Assert.False(Listening(nearPort) || Listening(farPort));
            string trace = File.ReadAllText(Trace);
            // Trace lines may end in CRLF, so carriage returns are removed before matching; the
            // 500 line shows the failed sipfw exchange was traced while the INVITE still passed
            // unchanged.
            Assert.Contains("Sending to sipfw:\n  ILP/1.0 IN\n", trace.Replace("\r", ""));
            Assert.Contains("Got 500 Server Internal Error from sipfw.", trace);
        }

        public void Dispose()
        {
            // Restores the registry settings first, then stops the service and kills sipfw, which
            // never exits by itself, before the directory is deleted.
            saved.Commit();
            Stop();
            if (sipfw != null && !sipfw.HasExited)
            {
                sipfw.Kill();
            }
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The tests expect TraceHelper to number trace.log, giving trace-1.log in the fresh
        /// directory.
        /// </summary>
        string Trace { get { return Path.Combine(dir, "trace-1.log"); } }

        void Stop()
        {
            if (service != null && !service.HasExited)
            {
                // kill with no signal option sends SIGTERM; the wait is capped at 10 seconds,
                // after which the test can read ExitCode.
                Process.Start("kill", service.Id.ToString()).WaitForExit();
                service.WaitForExit(10000);
            }
        }

        static string Sip(string startLine, string sentBy, string cseq, string body)
        {
            // The branch takes the CSeq number, so "1 INVITE" gives z9hG4bK1; Content-Type is
            // added only when the body equals Sdp, and Content-Length is the character count,
            // which for ASCII is the byte count.
            return startLine + "\r\nVia: SIP/2.0/TCP " + sentBy + ";branch=z9hG4bK" + cseq.Split(' ')[0] +
                   "\r\nFrom: <sip:alice@a.example>;tag=1\r\nTo: <sip:bob@b.example>\r\nCall-ID: c1\r\nCSeq: " + cseq +
                   (body == Sdp ? "\r\nContent-Type: application/sdp" : "") +
                   "\r\nContent-Length: " + body.Length + "\r\n\r\n" + body;
        }

        /// <summary>Sends a message and reads the one that comes back, by its Content-Length.</summary>
        static string Exchange(TcpClient client, string message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message);
            NetworkStream stream = client.GetStream();
            // A peer that never answers makes ReadByte throw after 10 seconds instead of hanging
            // the test.
            stream.ReadTimeout = 10000;
            stream.Write(bytes, 0, bytes.Length);
            StringBuilder text = new StringBuilder();
            while (!text.ToString().Contains("\r\n\r\n"))
            {
                text.Append((char)stream.ReadByte());
            }
            // Substring(15) skips "Content-Length:", leaving e.g. " 3\r", which int.Parse accepts
            // because leading and trailing white space, carriage return included, is allowed.
            int length = int.Parse(text.ToString().Split('\n').First(l => l.StartsWith("Content-Length:")).Substring(15));
            for (int i = 0; i < length; i++)
            {
                text.Append((char)stream.ReadByte());
            }
            return text.ToString();
        }

        /// <summary>What sipfw printed of each request it got, once it got at least that many.</summary>
        string[] SipfwSaw(int count)
        {
            string[] seen = null;
            // The first line is sipfw's listening line; each request it prints ends in an empty
            // line, so the rest splits on "\n\n" into one block per request.
            WaitFor(() => (seen = sipfwOutput.ToString().Split(new char[] { '\n' }, 2)[1].Split(new string[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)).Length >= count);
            return seen;
        }

        Process Run(string file, string arguments, StringBuilder output)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["SIPSERVER_NEAR_PORT"] = nearPort.ToString();
            info.EnvironmentVariables["SIPSERVER_FAR_PORT"] = farPort.ToString();
            Process process = Process.Start(info);
            // The handler runs on another thread, hence the lock; a null Data at end of output
            // still appends a line break.
            process.OutputDataReceived += (s, e) => { lock (output) output.Append(e.Data + "\n"); };
            process.BeginOutputReadLine();
            return process;
        }

        static string Bin(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool Listening(int port)
        {
            try
            {
                // Connecting succeeds only if something listens; a refused connection throws
                // SocketException.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        static void WaitFor(Func<bool> condition)
        {
            // Up to 300 checks 100 ms apart, about 30 seconds; the final assert fails the test if
            // the condition never held.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
