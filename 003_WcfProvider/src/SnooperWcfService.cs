using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Net.Security;

namespace WcfProvider
{
    /// <summary>
    /// Contract between SnooperWcfService and SnooperWcfCLient
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ICallback))]
    public interface IProvider
    {
        /// <summary>
        /// Let's a client subscribe to Snooper events like PCM data or Event Info
        /// </summary>
        /// <param name="subscription">Name of the subscription: event_info, pcm_data or all</param>
        [OperationContract(IsOneWay = true, IsInitiating = true)]
        void Subscribe(string subscription);

        /// <summary>
        /// Being initiating, UnSubscribe may also open a session. It is one-way, so the client does
        /// not wait for it.
        /// </summary>
        [OperationContract(IsOneWay = true, IsInitiating = true)]
        void UnSubscribe(string subscription);

        /// <summary>
        /// Execute the snooper command passed in the string
        /// </summary>
        [OperationContract(IsOneWay = false)]
        string Command(string command);
    }

    /// <summary>
    /// Callback defines the methods used to callback to clients that subscribe to different SessionEvents
    /// </summary>
    public interface ICallback
    {
        [OperationContract(IsOneWay = true)]
        void SnooperEvent(string eventType, string eventInfo);
        [OperationContract(IsOneWay = true)]
        void PcmData(int[] data, int rms);
    }

    /// <summary>
    /// WCF Host for the Snooper Service
    /// </summary>
    public class SnooperWcfHost
    {
        ServiceHost host = null;
        int port;

        /// <summary>
        /// Singleton instance. Use SnooperWcfHost.Instance to get a reference to singleton
        /// </summary>
        static SnooperWcfHost instance;
        /// <summary>
        /// The single host is created on first access.
        /// </summary>
        public static SnooperWcfHost Instance
        {
            get
            {
                if (instance == null)
                    instance = new SnooperWcfHost();
                return instance;
            }
        }

        /// <summary>
        /// SnooperWcfHost constructor is private, use SnooperWcfHost.Instance to get a reference
        /// </summary>
        SnooperWcfHost()
        {}

        /// <summary>
        /// Start WCF Host Service (listener on port) 
        /// </summary>
        public void StartWcfService(int port, bool useWindowAuthentication, ILogHandler logHandler, int maxConnections = 20, ICommandHandler commandHandler = null)
        { 
            // Assign log handler
            SnooperWcfService.SetLogHandler(logHandler);
            // Assign what executes the clients' commands
            SnooperWcfService.SetCommandHandler(commandHandler);

            // Start service
            StartWcfServiceThread(port, useWindowAuthentication, maxConnections);
       }

        // Start WcfService
        private void StartWcfServiceThread(int port, bool useWindowAuthentication, int maxConnections)
        {
            this.port = port;

            // First stop service
            StopWcfService();

            // The port is the caller's value. The service path is fixed.
            string tcpaddress = string.Format("net.tcp://localhost:{0}/SnooperService", port);

            Uri tcpbaseAddress = new Uri(tcpaddress);
            this.host = new ServiceHost(typeof(SnooperWcfService), tcpbaseAddress);

            // Setup metadata behavior (http get disabled)
            var metadatabehavior = new ServiceMetadataBehavior();
            metadatabehavior.HttpGetEnabled = false;
            this.host.Description.Behaviors.Add(metadatabehavior);

            // Setup Throttling of the connections
            ServiceThrottlingBehavior throttlingBehavior = new ServiceThrottlingBehavior
            {
                MaxConcurrentSessions = maxConnections
            };
            // This limits the number of concurrent client sessions, 20 unless the caller passes
            // another value.
            this.host.Description.Behaviors.Add(throttlingBehavior);

            // Setup NetTcp 
            var tcpBinding = new NetTcpBinding();
            if (useWindowAuthentication)
            {
                tcpBinding.Security.Mode = SecurityMode.Transport;
                tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
                // Clients are authenticated with Windows credentials, but with
                // ProtectionLevel.None messages are neither signed nor encrypted.
                tcpBinding.Security.Transport.ProtectionLevel = ProtectionLevel.None;
            }
            else
            {
                tcpBinding.Security.Mode = SecurityMode.None;
            }
            // Add service endpoint
            this.host.AddServiceEndpoint(typeof(IProvider), tcpBinding, tcpaddress);
            // Start Metadata exchange for NetTcp (on its own listener, so only where the port can be shared; Mono can't)
            if (Type.GetType("Mono.Runtime") == null)
                this.host.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexTcpBinding(), "mex");

            // The handlers are attached before Open so that host_Opened runs for this start.
            this.host.Faulted += new EventHandler(host_Faulted);
            this.host.Closed += new EventHandler(host_Closed);
            this.host.Opened += new EventHandler(host_Opened);

            // Open the ServiceHost to start listening for messages
            this.host.Open();
        }
       
        void host_Opened(object sender, EventArgs e)
        {
            if (SnooperWcfService.loghandler != null)
                SnooperWcfService.loghandler.Log("INFO", "Snooper remote service open and listening at port: " + port.ToString());
        }

        void host_Closed(object sender, EventArgs e)
        {
            if (SnooperWcfService.loghandler != null)
                SnooperWcfService.loghandler.Log("INFO", "Snooper remote service closed");
        }

        /// <summary>
        /// Close the ServiceHost to free up resources
        /// </summary>
        public void StopWcfService()
        {
            if (this.host != null)
            {
                try
                {
                    // Close waits at most 2 seconds. Errors are ignored and the host is dropped in
                    // any case, so a failed close never blocks a restart.
                    this.host.Close(new TimeSpan(0, 0, 2));
                }
                catch
                {
                }
                this.host = null;
            }
        }


        /// <summary>
        /// Broadcast event info to subscribers
        /// </summary>
        public void BrodcastEventInfo(string eventType, string eventInfo)
        {
            // Delivery errors are swallowed, so the code that broadcasts never sees an exception
            // from a client.
            try
            {
                // Send event out to subscribers
                SnooperWcfService.BrodcastEventInfo(eventType, eventInfo);
            }
            catch
            {
            }
        }
     
        /// <summary>
        /// Broadcast PCM data to subscribers
        /// </summary>
        public void BrodcastPcmData(int []data, int rms)
        {
            try
            {
                // Send event out to subscribers
                SnooperWcfService.BrodcastPcmData(data, rms);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A faulted host is stopped and left stopped. Nothing here reopens it.
        /// </summary>
        void host_Faulted(object sender, EventArgs e)
        {
            if (SnooperWcfService.loghandler != null)
                SnooperWcfService.loghandler.Log("ERROR", "Snooper remote service faulted");
            // Stop the WCF Service
            this.StopWcfService();
        }
    }

    /// <summary>
    /// Service instance handling one client session
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class SnooperWcfService : IProvider
    {
        string sessionId = string.Empty;

        /// <summary>
        /// The events are static and shared by all sessions. Each instance keeps its own delegate
        /// in a field so it can remove exactly that delegate later.
        /// </summary>
        delegate void EventInfoEventHandler(string eventType, string eventInfo);
        static event EventInfoEventHandler EventInfoEvent;
        EventInfoEventHandler eventInfoHandler;

        delegate void PcmDataEventHandler(int[] data, int rms);
        static event PcmDataEventHandler PcmDataEvent;
        PcmDataEventHandler pcmDataEventHandler;

        ICallback callback = null;
        // To protect pcm flow (block new pcm events if one is pending)
        bool blocked;
        bool connected = false;
        string CurrentIpAddress; 


        /// <summary>
        /// Static, so it is shared by the host and all sessions. It may be null, so every use is
        /// checked.
        /// </summary>
        internal static ILogHandler loghandler;
        // Set static log handler
        internal static void SetLogHandler(ILogHandler log)
        {
            loghandler = log;
        }

        static ICommandHandler commandhandler;
        // Set static command handler
        internal static void SetCommandHandler(ICommandHandler handler)
        {
            commandhandler = handler;
        }

        // Publish snooper event info to subscribers
        private void PublishEventInfo(string eventType, string eventInfo)
        {
            try
            {
                callback.SnooperEvent(eventType, eventInfo);
            }
            catch
            {
                // Problem with callback, probably shutting down ....
            }
        }

        // Publish pcm data to subscribers
        private void PublishPcmData(int[] data, int rms)
        {
            // To protect pcm flow skip new pcm event if one is pending
            if (blocked)
                return;
            // The flag is per session. A PCM broadcast that reaches this session while an earlier
            // call is still inside the callback is dropped, not queued.
            blocked = true;

            try
            {
                callback.PcmData(data, rms);
            }
            catch 
            {
                // Probably shutting down
            }
            blocked = false;
        }

        // Subsribe to snooper events
        public void Subscribe(string subscription)
        {
            // Get the callback channel
            callback = OperationContext.Current.GetCallbackChannel<ICallback>();
            LogNewClientIpAddress();
            // Add subscription delegate, in place of one this client already has
            if (subscription.ToLower().Equals("event_info") || subscription.ToLower().Equals("all"))
            {
                // Removing this session's previous delegate before adding the new one means a
                // repeated Subscribe never delivers the same event twice. On the first call the
                // field is null, and removing null from an event changes nothing.
                EventInfoEvent -= eventInfoHandler;
                eventInfoHandler = new EventInfoEventHandler(PublishEventInfo);
                EventInfoEvent += eventInfoHandler;
            }
            if (subscription.ToLower().Equals("pcm_data") || subscription.ToLower().Equals("all"))
            {
                PcmDataEvent -= pcmDataEventHandler;
                pcmDataEventHandler = new PcmDataEventHandler(PublishPcmData);
                PcmDataEvent += pcmDataEventHandler;
            }
      }

        private void LogNewClientIpAddress()
        {
            if (loghandler != null)
            {
                // Session data is recorded and the channel handlers are attached only once per
                // session. Later Subscribe calls neither log again nor add duplicate handlers.
                if (connected) return;
                
                CurrentIpAddress = GetCurrentClientIpAddress();
                sessionId = OperationContext.Current.SessionId;

                loghandler.Log("REMOTE SERVICE", String.Format("Client with IP address {0} and sessionId={1} connected", CurrentIpAddress, sessionId));

                connected = true;

                OperationContext.Current.Channel.Faulted += new EventHandler(Channel_Faulted);
                OperationContext.Current.Channel.Closed += new EventHandler(Channel_Closed);
            }
        }

        // Get the IP address of the calling client
        private static string GetCurrentClientIpAddress()
        {
            OperationContext context = OperationContext.Current;
            MessageProperties prop = context.IncomingMessageProperties;
            RemoteEndpointMessageProperty endpoint =
                prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            // Without that property (Mono's net.tcp) the calling channel's remote address holds the IP
            if (endpoint == null)
                return context.Channel.RemoteAddress.Uri.Host;
            // Here the property is present, and its Address holds the client IP.
            return endpoint.Address;
        }

        // A client gone without unsubscribing is unsubscribed here
        void Channel_Closed(object sender, EventArgs e)
        {
            // The static events hold this session's delegates. Without this unsubscribe,
            // broadcasts would keep calling the callback of a closed channel.
            UnSubscribe("all");
            if (loghandler != null)
                loghandler.Log("REMOTE SERVICE", String.Format("Client with IP address {0} and sessionId={1} disconnected", CurrentIpAddress, sessionId));
        }

        void Channel_Faulted(object sender, EventArgs e)
        {
            // A faulted channel is cleaned up the same way as a closed one.
            UnSubscribe("all");
            if (loghandler != null)
                loghandler.Log("REMOTE SERVICE", String.Format("Client with IP address {0} and sessionId={1} faulted", CurrentIpAddress, sessionId));
       }

        // Unsub to events
        public void UnSubscribe(string subscription)
        {
            // Remove subscription delegate
            if (subscription.ToLower().Equals("event_info") || subscription.ToLower().Equals("all"))
            {
                EventInfoEvent -= eventInfoHandler;
            }
            if (subscription.ToLower().Equals("pcm_data") || subscription.ToLower().Equals("all"))
            {
                PcmDataEvent -= pcmDataEventHandler;
            }
        }

        // Execute command
        public string Command(string command)
        {
            // Without a command handler every command returns null.
            if (commandhandler == null)
                return null;
            return commandhandler.Execute(command);
        }


        // Broadcast event info
        internal static void BrodcastEventInfo(string eventType, string eventInfo)
        {
            // This invokes every subscribed session's delegate in turn, on the caller's thread.
            // The Publish methods catch their own callback errors, so one failing client does not
            // stop delivery to the rest.
            if (EventInfoEvent != null)
                EventInfoEvent(eventType, eventInfo);
        }

        // Broadcast pcm data
        internal static void BrodcastPcmData(int[] data, int rms)
        {
            if (PcmDataEvent != null)
                PcmDataEvent(data, rms);
        }
    }

	/// <summary>
	/// The type is a category string, such as "INFO", "ERROR" or "REMOTE SERVICE".
	/// </summary>
	public interface ILogHandler
	{
		void Log(string type, string message);
	}

	/// <summary>
	/// Executes the commands clients send, in the program hosting the service
	/// </summary>
	public interface ICommandHandler
	{
		string Execute(string command);
	}
}
