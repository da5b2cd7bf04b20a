using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Microsoft.Rtc.Sip;

namespace Galvetro.Mediator
{
    /// <summary>
    /// Windows service that attaches an application to a server.
    /// </summary>
    public class MediatorService : System.ServiceProcess.ServiceBase
    {
        static void Main()
        {
            // More than one service may be run in this executable.
            // Just specify one.

            ServiceBase[] ServicesToRun;
	
            ServicesToRun = new ServiceBase[] { new MediatorService() };
        
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        protected LCSAgent lcsAgent = null;
        protected Thread connectThread = null;
        protected ManualResetEvent stopping = new ManualResetEvent(false);

        public MediatorService()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        // This method is required for Windows services support.
        private void InitializeComponent()
        {
            // note: name cannot contain spaces since it may be used while installing
            this.ServiceName = "Galvetro Mediator";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if (disposing)
            {
                // Empty name and level 0 switch file tracing off before the service object goes
                // away.
                TraceHelper.GetHelper().ChangeTracing("", 0);
              
                if (components != null) 
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        protected override void OnStart(string[] args)
        {
            MediatorRegistrySettings reg = new MediatorRegistrySettings();
            
            // The trace file name comes from GetNextFilename, so each start may write to a
            // different file derived from the configured name.
            string filename = TraceHelper.GetNextFilename(reg.TraceFilename);
            TraceHelper.MaybeCreateDirectory(filename);
            TraceHelper.GetHelper().ChangeTracing(filename, reg.TraceLevel);

            TraceHelper.TraceAlways("Mediator service starting\r\n" + 
                                    "Service version {4}\r\n" +
                                    "Mediator address: {0}\r\n" +
                                    "Mediator port: {1}\r\n" +
                                    "Trace filename: {3}\r\n" +
                                    "Trace level: {2}\r\n" +
                                    "Detect NAT: {5}",
                                    reg.MediatorAddress, reg.MediatorPort, reg.TraceLevel, filename,
                                    (this.GetType().Assembly.GetName().Version.ToString()), reg.DetectNAT.ToString());

            IPEndPoint ipep = null;
            try
            {
                // An empty MediatorAddress, which is the registry default, ends up in one of these
                // two catch blocks and stops the start.
                ipep = SipfwClient.GetEndPoint(reg.MediatorAddress, reg.MediatorPort);
            }
            catch (SocketException)
            {
                TraceHelper.TraceError(String.Format("Bad address to Mediator ({0}:{1}). Check registry settings at {2}", reg.MediatorAddress, reg.MediatorPort, "HKEY_LOCAL_MACHINE\\SOFTWARE\\Galvetro\\Mediator"));
                throw new Exception("Address for the Mediator can not be resolved. Se file trace for details.");
            }
            catch (Exception ex)
            {
                TraceHelper.TraceError("Error creating ip-endpoint for sipfw: \"" + ex.Message + "\"");
                throw new Exception("Address settings for the Mediator are wrong. Se file trace for details.");
            }

            // The NAT setting takes effect only when the agent is first created in this process.
            lcsAgent = LCSAgent.GetLCSAgent(ipep, reg.DetectNAT);

			// Retries once per second with no limit while the server cannot be found, on a thread of
			// its own so that OnStart returns at once. OnStop ends the retries.
			stopping.Reset();
			connectThread = new Thread(new ThreadStart(delegate
			{
				while (true)
				{
					try
					{
						lcsAgent.Start();
					}
					catch (ServerNotFoundException)
					{
						// Try again after one second, unless the service is stopping
						TraceHelper.TraceError("Trying to connect to Live Communications Server.");
						if (stopping.WaitOne(1000, false))
						{
							return;
						}
						continue;
					}
					catch (Exception ex)
					{
						TraceHelper.TraceError("Unexpected exception of type {0}:\n{1}", ex.GetType().ToString(), ex.Message);
						// The start failed, so the service stops. The type and message are traced above.
						Stop();
						return;
					}

					// No exception; Connected
					break;
				}
			}));
			connectThread.Start();
        }
        
        protected override void OnStop()
        {
            // This throws NullReferenceException if OnStart failed before lcsAgent was assigned.
            // A connect in progress ends first; the connect thread calls Stop itself when it fails.
            stopping.Set();
            if (connectThread != Thread.CurrentThread)
            {
                connectThread.Join();
            }
            lcsAgent.Stop();
            TraceHelper.GetHelper().ChangeTracing("", 0);
        }
    }

}
