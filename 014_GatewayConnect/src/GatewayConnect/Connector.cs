/*
 * Keeps a SignalR hub connection to ParentHub alive and moves envelopes between that hub and the
 * application. GatewayConnector runs a timer that tests whether ParentHub answers, logs in through
 * GetCookie to get an auth cookie, and builds a Connector that opens the hub connection with that
 * cookie. The Connector queues incoming envelopes into a BlockingCollection it shares with
 * GatewayConnector, and a background loop hands them to the receiver callback. A second loop
 * drains SendMessageBuffer, but only while NetworkState is Online. SignalR state changes come back
 * through Connector.ConnectorStateChanged, which resends client info on connect and tears the hub
 * down through ClearHub. StartConnection must run first, because it creates the buffers and the
 * timer that everything else uses.
 */
using Common;

using Foundation.Logging;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;


namespace GatewayConnect
{
    /// <summary>
    /// Wraps one HubConnection and its proxy. GatewayConnector builds a new instance for each
    /// connection attempt and drops it in ClearHub, so a reconnect never reuses an old instance.
    /// </summary>
    public class Connector
    {
        /// <summary>
        /// GatewayConnector assigns its own buffer here before ConnectToHub runs. ReciveEnvelope
        /// adds to it, and GatewayConnector.RecieveCallbackTaskHandler takes from it.
        /// </summary>
        public BlockingCollection<Envelope> RecievedMessageBuffer { get; set; }

        /// <summary>
        /// Set by ConnectToHub. GatewayConnector sets both to null when a connection is torn down
        /// or replaced, so code that reads them later must allow for null.
        /// </summary>
        public IHubProxy HubProxy;
        public HubConnection HubConnection;
      
        /// <summary>
        /// Called with this instance on every SignalR state change. The receiver compares the
        /// instance with its current connector to tell current events from stale ones.
        /// </summary>
        public Action<Connector> ConnectorStateChanged;
        /// <summary>
        /// ConnectToHub calls this without a null check, so it must be set first.
        /// </summary>
        public Action<string, LogSeverity> AddHubLog;
        /// <summary>
        /// Taken from the forcelongpolling argument. When true, Start uses LongPollingTransport
        /// instead of letting SignalR negotiate the transport.
        /// </summary>
        public bool ForceLongPolling;

        /// <summary>
        /// The task returned by Invoke is not awaited, so this returns before the server's
        /// "SendMessage" method has run.
        /// </summary>
        internal void SendEnvelope(Envelope envelope)
        {
            HubProxy.Invoke("SendMessage", envelope);
        }

        /// <summary>
        /// Builds the connection to url with the main cookie plus the extra cookies, attaches the
        /// state and message handlers, then starts it. The handlers are attached before Start so
        /// that the Connecting and Connected transitions already reach ConnectorStateChanged. The
        /// method is async void, so the caller gets control back at the first await, before the
        /// connection is up. Exceptions are logged here and never reach the caller.
        /// </summary>
        public async void ConnectToHub(string url, Cookie cookie, bool forcelongpolling, CookieCollection cookies)
        {
            try
            {
                AddHubLog.Invoke(String.Format("--- Main cookie is null: {0}", cookie == null), LogSeverity.TRACE);
                // Only whether the cookie and its value exist is logged; the value itself is
                // masked.
                AddHubLog.Invoke(String.Format("--- Main cookie value: {0}", cookie?.Value == null ? null : "***"), LogSeverity.TRACE);
                ForceLongPolling = forcelongpolling;

                HubConnection = new HubConnection(url);
                
                HubConnection.CookieContainer = new CookieContainer();
                // CheckConnectionState only gets here after GetCookie returned a cookie. If Add
                // throws anyway, the outer handler logs it and no connection is started.
                HubConnection.CookieContainer.Add(cookie);
                foreach (Cookie extraCookie in cookies)
                {
                    // Null entries are skipped, so one bad cookie doesn't stop the connection.
                    if (extraCookie == null)
                    {
                        AddHubLog.Invoke("--- Null cookie found among the extra cookies", LogSeverity.TRACE);
                    }
                    else
                    {
                        HubConnection.CookieContainer.Add(extraCookie);
                    }
                }


                // The hub name "RfHub" and the client method name "ReciveEnvelope" below must
                // match the server's names exactly.
                HubProxy = HubConnection.CreateHubProxy("RfHub");
                HubConnection.StateChanged += connection_StateChanged;

                // Each time the server pushes "ReciveEnvelope", the payload is bound to an
                // Envelope and queued.
                HubProxy.On<Envelope>("ReciveEnvelope", this.ReciveEnvelope);

                try
                {
                    if (ForceLongPolling)
                    {
                        AddHubLog.Invoke("SignalR forcing LongPolling", LogSeverity.WARNING);
                        // On the long-polling path a failed start arrives as an exception in the
                        // catch below.
                        await HubConnection.Start(new LongPollingTransport());

                    }
                    else
                    {
                        AddHubLog.Invoke("SignalR autoConnecting", LogSeverity.TRACE);
                        // ContinueWith logs a faulted start itself, so the await then finishes
                        // normally and the catch below never sees a failed start on this path.
                        await HubConnection.Start().ContinueWith(task =>
                        {
                            if (task.IsFaulted)
                            {
                                AddHubLog.Invoke(String.Format("HUBCOnnect Error2 {0}", task.Exception.GetBaseException()), LogSeverity.CRITICAL);
                            };
                        });

                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions without an inner exception are logged here.
                    if (ex.InnerException == null)
                    {
                        AddHubLog.Invoke(String.Format("HUBCOnnect Error: {0}", ex.Message), LogSeverity.CRITICAL);
                    }
                }
            }

            catch (Exception e)
            {
                AddHubLog.Invoke(String.Format("NewEvent 1009{0}", e.Message), LogSeverity.CRITICAL);
            }
        }

        /// <summary>
        /// Runs on SignalR's receive thread. The buffer is created without a capacity, so Add
        /// returns without blocking.
        /// </summary>
        private void ReciveEnvelope(Envelope envelope)
        {
            RecievedMessageBuffer.Add(envelope);
        }

        /// <summary>
        /// Ignores the StateChange details, because the receiver reads HubConnection.State itself.
        /// Exceptions from the callback are logged here so they don't escape into SignalR's event
        /// raising.
        /// </summary>
        private void connection_StateChanged(StateChange obj)
        {
            try
            {
                if (ConnectorStateChanged != null)
                {
                    ConnectorStateChanged.Invoke(this);
                }
            }
            catch (Exception e)
            {
                AddHubLog.Invoke(String.Format("NetChange error{0}", e.Message), LogSeverity.CRITICAL);
            }
        }

        public Action<GatewayConnector> ClientGatewayStateChanged
        {
            get; set;
        }
    }



    public static class ManagedShareExtensions
    {
        /// <summary>
        /// Returns true only when the share's GatewayConnector is a GatewayConnector whose login
        /// response lists a company with exactly the share's CompanyId, and that company's
        /// AssociationType is CompanyAdministrator. A null share, a missing login response, a null
        /// or empty CompanyId, or no match all give false. Matching is ordinal and case-sensitive,
        /// so CompanyId "A" does not match a listed "a".
        /// </summary>
        public static bool IsUserAdministrator(this ManagedShare share)
        {
            // The as-cast gives null for any other connector type, which leaves sharingCompanies
            // null and the result false.
            var sharingCompanies = (share?.GatewayConnector as GatewayConnector)?.clientLoginResponce?.SharingCompanies;
            if (sharingCompanies == null)
            {
                return false;
            }

            // share can't be null here, because a null share already made sharingCompanies null
            // above.
            if (String.IsNullOrEmpty(share.CompanyId))
            {
                return false;
            }

            // Null entries in the list are tolerated. Only the first company with a matching id is
            // checked.
            var company = sharingCompanies.FirstOrDefault(c => StringComparer.Ordinal.Equals(c?.CompanyId, share.CompanyId));
            return company != null && company.AssociationType == AssociationType.CompanyAdministrator;
        }
    }


    /// <summary>
    /// Drives one connection to one ParentHub. It owns the timer, the two envelope buffers, the
    /// login cookie and the current Connector.
    /// </summary>
    public class GatewayConnector
    {
        /// <summary>
        /// Set true at the end of StartConnection and false in StopConnection. The loops check
        /// _stop, not this field.
        /// </summary>
        public bool IsRunning;
        public DateTime LastReconnect { get; set; }
        /// <summary>
        /// Stamped on every timer tick in LoopTimer.
        /// </summary>
        public DateTime LastPing;
        /// <summary>
        /// Time of the last teardown or connect attempt. CheckConnectionState does nothing until 15
        /// seconds after it.
        /// </summary>
        public DateTime HubLastReset { get; set; }
        public enum NetworkStates
        {
            Offline,
            Connecting,
            Online
        }
        public delegate void MyEventHandler(NetworkStates networkStates);

        /// <summary>
        /// Display text "State - TransportName" for the current connection, refreshed on each of
        /// its state changes.
        /// </summary>
        public string HubConnectionState;
        /// <summary>
        /// Counts timer ticks that find the connection disconnected, reconnecting, or connected
        /// while still Offline. Healthy ticks don't reset it; only ClearHub and StartConnection do.
        /// When it exceeds ReconnectTryMax (5), ClearHub tears the hub down.
        /// </summary>
        public int NotConnectedCounter;
        /// <summary>
        /// Counts Reconnecting events that come within 3 seconds of the previous one. When it
        /// exceeds 5, the next connection is forced to long polling.
        /// </summary>
        public int ReconnectCounter;

        /// <summary>
        /// AddHubLog reads UserDomain.Domain.Url and resendConnectionInfo reads Domain.DomainId, so
        /// this must be set before any logging, including in StartConnection and StopConnection.
        /// </summary>
        public UserDomain UserDomain;

        /// <summary>
        /// Filled by GetCookie from the login reply, even when the login fails.
        /// resendConnectionInfo and IsUserAdministrator read it.
        /// </summary>
        public ClientLoginResponce clientLoginResponce;

        /// <summary>
        /// The Elapsed handler stops the timer during each tick and restarts it afterwards. Several
        /// methods rewrite Interval, and the last value written during a tick sets the delay before
        /// the next one.
        /// </summary>
        public System.Timers.Timer ConnectionCheckTimer;
        private int ReconnectTryMax;

        /// <summary>
        /// Starts Offline. State changes set it to Connecting; ClearHub, TestInternet and
        /// StopConnection set it to Offline. SendTaskHandler sends only while it is Online.
        /// </summary>
        public NetworkStates NetworkState;
        /// <summary>
        /// Sent, escaped, as the token query parameter in non-auth logins, and masked in the log.
        /// </summary>
        public string Token;

        /// <summary>
        /// Set by StopConnection. Each loop exits after its current wait (at most 10 seconds), and
        /// LoopTimer stops calling CheckConnectionState.
        /// </summary>
        bool _stop;


        /// <summary>
        /// The current auth cookie. When it is null or expired, CheckConnectionState logs in again.
        /// </summary>
        private System.Net.Cookie cookie = null;
        /// <summary>
        /// All cookies the login response set for ParentHub. They are passed to ConnectToHub as
        /// extra cookies next to the main cookie.
        /// </summary>
        private CookieCollection cookies = null;
        private Action<GatewayConnector> ClientGatewayStateChanged { get; }
        private Action<GatewayConnector> ClientGatewayLoginOk { get; }
        public string ParentHub { get; }
        BlockingCollection<Envelope> RecievedMessageBuffer;
        BlockingCollection<Envelope> SendMessageBuffer;
        private System.Action<Common.Envelope, GatewayConnector> ReceiverCallbackAction { get; }


        /// <summary>
        /// Set true after more than 5 rapid reconnects and reset to false when a new cookie is
        /// fetched. Each new Connector is built with the current value.
        /// </summary>
        bool ForceLongPolling;

        Task ReSendTask;
        /// <summary>
        /// The current Connector. It is null between ClearHub and the next tick that builds a new
        /// one, and state events from any other instance count as stale.
        /// </summary>
        Connector _connector;
        /// <summary>
        /// Result of the last PingTheNet. LoopTimer checks the hub only when it is true, and
        /// otherwise only retests.
        /// </summary>
        public bool InternetAvalible;
        ClientInfo _clientInfo;

        /// <summary>
        /// Chooses the bearer-token profile endpoint instead of the query-token login page in
        /// GetCookie.
        /// </summary>
        private bool _auth;
        private readonly ITokenHandler _tokenHandler;

        /// <summary>
        /// Asks the token handler for a token on every call, so the retry hook can apply a new one.
        /// Headers.Set replaces any existing Authorization header instead of adding a second.
        /// </summary>
        private void SetAuthorizationHeader(AdvancedWebClient webClient) => webClient.Headers.Set(HttpRequestHeader.Authorization, String.Format("Bearer {0}", _tokenHandler.GetAccessToken(false)));

        /// <summary>
        /// Only sets flags, stops the timer and marks the state Offline. The hub connection itself
        /// is not stopped here.
        /// </summary>
        public void StopConnection()
        {
            IsRunning = false;
            try
            {
                AddHubLog("Hub full stop, application closing", LogSeverity.TRACE);
                _stop = true;
                ConnectionCheckTimer.Stop();
                NetworkState = NetworkStates.Offline;
            }
            catch (Exception e)
            {
                AddHubLog("Failed - Hub full stop: " + e.Message, LogSeverity.TRACE);

            }
        }

        
        private ILog RootLog { get; }

        

        private IMultiItemLogWithSeverity HubLog { get; }
        /// <summary>
        /// Tick counter used only to pick the log level: every 31st tick logs at TRACE and the rest
        /// log at VERBOSE.
        /// </summary>
        private int pinger = 0;

        /// <summary>
        /// parentHub must not be blank, and the three callbacks must not be null. rootLog, hubLog
        /// and tokenHandler are stored without checks.
        /// </summary>
        public GatewayConnector(
            ILog rootLog,
            IMultiItemLogWithSeverity hubLog,
            string parentHub,
            Action<GatewayConnector> clientGatewayStateChanged,
            Action<GatewayConnector> clientGatewayLoginOk,
            Action<Common.Envelope, GatewayConnector> receiverCallbackAction,
            bool auth,
            ITokenHandler tokenHandler)
        {
            if (String.IsNullOrWhiteSpace(parentHub))
            {
                throw new ArgumentException("Parent hub cannot be an empty string.", nameof(parentHub));
            }
            ParentHub = parentHub;
            ClientGatewayStateChanged = clientGatewayStateChanged ?? throw new ArgumentNullException(nameof(clientGatewayStateChanged));
            ClientGatewayLoginOk = clientGatewayLoginOk ?? throw new ArgumentNullException(nameof(clientGatewayLoginOk));
            ReceiverCallbackAction = receiverCallbackAction ?? throw new ArgumentNullException(nameof(receiverCallbackAction));

            RootLog = rootLog;
            HubLog = hubLog;
            NetworkState = NetworkStates.Offline;
            _auth = auth;
            _tokenHandler = tokenHandler;

        }

        /// <summary>
        /// Creates the buffers and the timer before starting the two loops, because the loops take
        /// from the buffers. It then tests reachability and starts the timer. interval is in
        /// milliseconds and only sets the first wait, because LoopTimer rewrites Interval on every
        /// tick. If setup throws, the error is logged and the code after the try block still runs.
        /// </summary>
        public void StartConnection(ClientInfo clientInfo, int interval)
        {
            try
            {

                _clientInfo = clientInfo;
                NotConnectedCounter = 0;
                ReconnectTryMax = 5;
                RecievedMessageBuffer = new BlockingCollection<Envelope>();
                SendMessageBuffer = new BlockingCollection<Envelope>();
                ConnectionCheckTimer = new System.Timers.Timer(interval);
                ConnectionCheckTimer.Elapsed += ConnectionCheckTimer_Elapsed; ;
                // Both loops run on the thread pool until _stop is set. Their tasks are not kept
                // or awaited.
                Task.Factory.StartNew(
                    RecieveCallbackTaskHandler,
                    CancellationToken.None,
                    TaskCreationOptions.DenyChildAttach,
                    TaskScheduler.Default);

                Task.Factory.StartNew(
                    SendTaskHandler,
                    CancellationToken.None,
                    TaskCreationOptions.DenyChildAttach,
                    TaskScheduler.Default);

                RootLog.LogInfo("Hub Starting at {0}", ParentHub);
                AddHubLog("Hub Starting", LogSeverity.TRACE);
            }
            catch (Exception e)
            {
                RootLog.LogException(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, String.Format("Hub Failed!!!! {0}", ParentHub));

            }
            // Tests reachability once up front, so the first tick already knows whether to check
            // the hub or retest.
            TestInternet();
            ConnectionCheckTimer.Start();
            IsRunning = true;
        }

        /// <summary>
        /// Stopping the timer before LoopTimer keeps a slow tick (GetCookie or PingTheNet blocking
        /// on the network) from overlapping the next one. LoopTimer catches its own errors, so this
        /// catch only sees failures from Stop or Start; it replaces the timer with a new 10-second
        /// one.
        /// </summary>
        private void ConnectionCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                ConnectionCheckTimer.Stop();
                LoopTimer();
                ConnectionCheckTimer.Start();
            }
            catch (Exception)
            {
                ConnectionCheckTimer = new System.Timers.Timer(10000);
                ConnectionCheckTimer.Elapsed += ConnectionCheckTimer_Elapsed;
                ConnectionCheckTimer.Start();
                AddHubLog("Connection timer reset.", LogSeverity.CRITICAL);
            }
        }

        /// <summary>
        /// Sets a default 30-second interval first, so calls later in the same tick can shorten or
        /// lengthen it. Example: when the hub is healthy, CheckConnectionState lowers it to 25
        /// seconds. When the net is unreachable, only TestInternet runs, so hub work waits until a
        /// test succeeds.
        /// </summary>
        private void LoopTimer()
        {
            try
            {
                ConnectionCheckTimer.Interval = 30000;
                LastPing = DateTime.Now;
                pinger++;
                // pinger goes 1, 2 … 31. On 31 it logs at TRACE and resets to 0.
                if(pinger > 30)
                {
                    AddHubLog("Long timer elapsed", LogSeverity.TRACE);
                    pinger = 0;
                } else
                {
                    AddHubLog("Short term timer elapsed", LogSeverity.VERBOSE);
                }


                if (InternetAvalible)
                {

                    if (!_stop)
                    {
                        CheckConnectionState();
                    }
                }
                else
                {


                    TestInternet();
                }
            }
            catch (Exception ee)
            {
                RootLog.LogException(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), ee, string.Format("TimerFailed!!!!! {0}", ParentHub));
                AddHubLog(String.Format("TimerFailed: {0}", ee.Message), LogSeverity.TRACE);
            }
        }

        /// <summary>
        /// Updates InternetAvalible. On failure it lowers the interval to 25 seconds and notifies
        /// the client only when leaving a state other than Offline, so repeated failures notify
        /// once. On success it sets the interval to 10 seconds and leaves NetworkState unchanged.
        /// </summary>
        private void TestInternet()
        {
            
            InternetAvalible = PingTheNet();
            if (!InternetAvalible)
            {
                if (NetworkState != NetworkStates.Offline)
                {
                    ConnectionCheckTimer.Interval = 25000;
                    NetworkState = NetworkStates.Offline;
                    ClientGatewayStateChanged(this);

                }
            }
            else
            {

                ConnectionCheckTimer.Interval = 10000;
            }
            AddHubLog("Tested internet:" + InternetAvalible.ToString(), LogSeverity.TRACE);
        }

        /// <summary>
        /// The hub counts as reachable when a network interface is up and OpenRead on ParentHub
        /// returns a stream. The stream is disposed without being read, and any exception counts as
        /// unreachable.
        /// </summary>
        bool PingTheNet()
        {
            try
            {
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return false;

                using (var client = new AdvancedWebClient())
                using (client.OpenRead(this.ParentHub))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Handles state events from every Connector. For the current one it refreshes
        /// HubConnectionState, reacts to the new state and notifies the client only if NetworkState
        /// actually changed. For a replaced one it disposes the transport and drops the references.
        /// </summary>
        private void ConnectorStateChanged(Connector connector)
        {
            try
            {


                if (_connector == connector)
                {
                    var oldState = NetworkState;
                    try
                    {
                        // Transport stays null until negotiation picks one, hence the fallback
                        // text. Failures are ignored because this value is only for display.
                        if (connector.HubConnection != null && connector.HubConnection.Transport != null)
                        {
                            HubConnectionState = connector.HubConnection.State.ToString() + " - " + connector.HubConnection.Transport.Name;
                        }
                        else
                        {
                            HubConnectionState = String.Format("{0} - Not transport/hubconnection", connector.HubConnection.State.ToString());
                        }
                    }
                    catch (Exception)
                    {

                    }

                    switch (connector.HubConnection.State)
                    {
                        // If NetworkState is already Online, this reconnect is only logged.
                        // Otherwise the client info is sent again. NetworkState is not changed
                        // here.
                        case Microsoft.AspNet.SignalR.Client.ConnectionState.Connected:
                            if (NetworkState == NetworkStates.Online)
                            {
                                AddHubLog(string.Format("SignalR Just reconnecting:{0}", connector.HubConnection.Transport.Name), LogSeverity.DEBUG);
                                //No need to do anything, just just lost connection shortly and reconnected right away.
                            }
                            else
                            {
                                resendConnectionInfo();
                            }
                            break;

                        // ClearHub sets _connector to null, so a tick after the 15-second cooldown
                        // builds a new connector.
                        case Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected:
                            ClearHub();
                            AddHubLog("SignalR Offline, timer reset", LogSeverity.TRACE);
                            ConnectionCheckTimer.Interval = 10000;
                            break;
                        case Microsoft.AspNet.SignalR.Client.ConnectionState.Reconnecting:
                            AddHubLog(string.Format("SignalR Reconnecting, try:{0} - {1}", ReconnectCounter, connector.HubConnection.Transport), LogSeverity.DEBUG);
                            // The first event never counts, because LastReconnect starts at its
                            // default value. Example: events at 0, 1, 2, 3, 4, 5 and 6 seconds;
                            // the last six each come within 3 seconds of the one before, so the
                            // count reaches 6 and tears the hub down. A gap longer than 3 seconds
                            // skips the increment but doesn't reset the count.
                            if (LastReconnect.AddSeconds(3) >= DateTime.Now)
                            {
                                ReconnectCounter++;
                            }

                            LastReconnect = DateTime.Now;

                            if (ReconnectCounter > 5)
                            {
                                AddHubLog("SignalR restarting because of short reconnects, normally forcing longpolling", LogSeverity.TRACE);
                                // Carries over to the connector that CheckConnectionState builds
                                // next, until a new cookie fetch resets it.
                                ForceLongPolling = true;
                                ClearHub();

                            }
                            break;

                        case Microsoft.AspNet.SignalR.Client.ConnectionState.Connecting:
                            // Moving to Connecting differs from Offline, so the change check below
                            // notifies the client.
                            NetworkState = NetworkStates.Connecting;
                            AddHubLog(string.Format("SignalR Connecting, network status is {0}", NetworkState), LogSeverity.TRACE);
                            break;

                        default:
                            AddHubLog(String.Format("SignalR unknown status: {0}, network status is {1}", connector.HubConnection.State, NetworkState), LogSeverity.TRACE);
                            break;
                    }

                    // If nothing changed, then don't notify
                    if (NetworkState == oldState)
                    {
                        return;
                    }

                   ClientGatewayStateChanged(this);
                }
                else
                {
                    // A replaced connector is still raising events. Its transport is disposed and
                    // its references dropped so it holds nothing.
                    AddHubLog("Old HUBconnection", LogSeverity.INFO);

                    try
                    {
                        if (connector != null && connector.HubConnection != null)
                        {
                            try
                            {
                                // If this fails, the failure is logged and HubConnection keeps its
                                // reference.
                                connector.HubConnection.Transport.Dispose();

                                connector.HubConnection = null;
                            }
                            catch (Exception)
                            {
                                AddHubLog("null HubConnection failed", LogSeverity.TRACE);
                            }
                        }
                        else
                        {
                            AddHubLog("HubConnection already null", LogSeverity.TRACE);

                        }
                    }
                    catch (Exception)
                    {

                    }

                    try
                    {
                        if (connector != null && connector.HubProxy != null)
                        {
                            try
                            {
                                connector.HubProxy = null;
                            }
                            catch (Exception)
                            {
                                AddHubLog("null HubProxy failed", LogSeverity.TRACE);
                            }
                        }
                        else
                        {
                            AddHubLog("HubProxy already null", LogSeverity.TRACE);

                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            catch (Exception e)
            {
                AddHubLog(e.Message, LogSeverity.FATAL);
            }
        }
        /// <summary>
        /// Copies group ids, share ids and filecache URLs from the login response into _clientInfo.
        /// It then sends a JSON copy, stamped with ParentHub as ConnectionUrl, as a ClientInfo
        /// envelope straight through _connector, not through SendMessageBuffer. Needs _connector
        /// with a chosen transport and UserDomain set.
        /// </summary>
        public void resendConnectionInfo()
        {

                AddHubLog(string.Format("SignalR Online:{0}", _connector.HubConnection.Transport.Name), LogSeverity.TRACE);
                Envelope Envelope = new Envelope();
                if (clientLoginResponce != null)
                {
                    try
                    {
                        if (clientLoginResponce.Groups != null)
                        {
                            // The lists are rebuilt, not appended to, so sending again after a
                            // reconnect doesn't duplicate entries.
                            _clientInfo.GroupList = new System.Collections.Generic.List<string>();

                            foreach (Group group in this.clientLoginResponce.Groups)
                            {
                                _clientInfo.GroupList.Add(group.GroupId);
                            }
                        }

                        if (clientLoginResponce.ManagedShares != null)
                        {
                            _clientInfo.ShareList = new System.Collections.Generic.List<string>();

                            foreach (var share in this.clientLoginResponce.ManagedShares)
                            {
                                // Kiosk shares report their ParentShareId instead of their own
                                // ShareId.
                                if (share.ShareType == ShareType.Kiosk)
                                {
                                    _clientInfo.ShareList.Add(share.ParentShareId);
                                }
                                else
                                {
                                    _clientInfo.ShareList.Add(share.ShareId); 
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                    try
                    {
                        if (clientLoginResponce.FilecacheUrls != null)
                        {
                            if (_clientInfo.DomainFilecaches == null)
                            {
                                _clientInfo.DomainFilecaches = new System.Collections.Generic.Dictionary<string, DomainFilecaches>();
                            }

                            // Only the current domain's entry is replaced; entries for other
                            // domains stay.
                            string domainId = this.UserDomain.Domain.DomainId;
                            if(!_clientInfo.DomainFilecaches.ContainsKey(domainId))
                            {
                                _clientInfo.DomainFilecaches.Add(domainId, null);
                            }
                            _clientInfo.DomainFilecaches[domainId] = new DomainFilecaches { FilecacheList = clientLoginResponce.FilecacheUrls };
                        }

                    }
                    catch (Exception)
                    {
                        
                    }

                }
                ClientInfo sendCI = null;
                var send = false;
                // The JSON round trip gives a separate ClientInfo, so setting ConnectionUrl below
                // leaves _clientInfo untouched. The loop repeats until a round trip succeeds.
                while (!send)
                {
                    try
                    {
                        sendCI = Newtonsoft.Json.JsonConvert.DeserializeObject<ClientInfo>(Newtonsoft.Json.JsonConvert.SerializeObject(_clientInfo));
                        send = true;
                    }
                    catch (Exception)
                    {

                    }
                }

                sendCI.ConnectionUrl = ParentHub;
                Envelope.Message = Newtonsoft.Json.JsonConvert.SerializeObject(sendCI);

                Envelope.RnaSender = _clientInfo.ClientName;
                Envelope.MessageType = MessageType.ClientInfo;
                _connector.SendEnvelope(Envelope);

        }

        /// <summary>
        /// Delivers received envelopes one at a time, in queue order, on this single thread. The
        /// take is at the end of the loop, so an envelope taken in one pass is delivered at the
        /// start of the next. After a 10-second timeout, TryTake leaves envelope null and nothing
        /// is delivered. Callback exceptions are logged and the loop keeps running.
        /// </summary>
        void RecieveCallbackTaskHandler()
        {
            Envelope envelope = null; 
            while (!_stop)
            {
                if (envelope != null)
                {
                    try
                    {
                        ReceiverCallbackAction(envelope, this);
                    }
                    catch (Exception e)
                    {
                        AddHubLog(e.Message, LogSeverity.ERROR);
                    }
                }
                RecievedMessageBuffer.TryTake(out envelope, 10000);
            }

        }
        /// <summary>
        /// While Online, waits up to 10 seconds for an envelope, stamps it and sends it; otherwise
        /// sleeps 10 seconds and leaves queued envelopes alone. Exceptions are swallowed so the
        /// loop keeps running.
        /// </summary>
        void SendTaskHandler()
        {
            while (!_stop)
            {
                try
                {
                    if (NetworkState == NetworkStates.Online)
                    {
                        Envelope envelope;
                        SendMessageBuffer.TryTake(out envelope, 10000);

                        if (envelope != null)
                        {
                            if (UserDomain != null)
                            {
                                AddHubLog($"Envelope ready to send - ReSend:{envelope.ReSendCount}", LogSeverity.DEBUG);
                            }

                            envelope.SendTime = DateTime.Now;
                            // ReSendInterval is in minutes. Example: an interval of 5 sets
                            // ReSendTime to SendTime plus 5 minutes, and 0 leaves ReSendTime
                            // unchanged.
                            if (envelope.ReSendInterval != 0)
                            {
                                envelope.ReSendTime = envelope.SendTime.AddMinutes(envelope.ReSendInterval);
                            }
                            _connector.SendEnvelope(envelope);
                        }

                    }
                    else
                    {
                        System.Threading.Thread.Sleep(10000);
                    }
                }
                catch (Exception)
                {


                }
            }
        }


        /// <summary>
        /// Called on each tick while the hub is reachable. Within 15 seconds of HubLastReset it
        /// only logs. Otherwise it makes sure there is a valid cookie, builds a Connector if none
        /// exists, or else counts unhealthy ticks toward a teardown.
        /// </summary>
        private void CheckConnectionState()
        {
            try
            {
                if (HubLastReset.AddSeconds(15) <= DateTime.Now)
                {
                    // GetCookie sets the cookie to expire 20 minutes after login, so about every
                    // 20 minutes the hub is torn down and rebuilt after a fresh login. That
                    // rebuild happens in the same tick, because the cooldown check has already
                    // passed.
                    if (cookie == null || cookie.Expired )
                    {
                        ClearHub();

                        ForceLongPolling = false;


                        cookie = null;
                        cookie = GetCookie();
                        if (cookie == null)
                        {
                            // A failed login leaves cookie null, so the next tick after the
                            // cooldown tries again. GetCookie has already set the interval for
                            // that failure.
                            return;
                        }
                        // Fires after each successful login, before the new connector is built.
                        ClientGatewayLoginOk(this);
                    }

                    
                    if (_connector == null)
                    {
                        AddHubLog("Create new Connector", LogSeverity.INFO);
                        // The buffer, state handler and logger are set before ConnectToHub, which
                        // attaches handlers that use them.
                        _connector = new Connector();

                        _connector.RecievedMessageBuffer = RecievedMessageBuffer;
                        _connector.ConnectorStateChanged = ConnectorStateChanged;
                        _connector.AddHubLog = AddHubLog;

                        // Restarts the cooldown, so the next 15 seconds of ticks leave the
                        // starting connection alone.
                        HubLastReset = DateTime.Now;
                        RetryHelper.Execute(() => _connector.ConnectToHub(ParentHub, cookie, ForceLongPolling, cookies));

                    }
                    else
                    {
                        if (_connector.HubConnection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected)
                        {
                            // With ReconnectTryMax 5, the sixth counted tick raises the count to 6
                            // and calls ClearHub, which sets the count back to 0.
                            NotConnectedCounter++;
                            if (NotConnectedCounter > ReconnectTryMax)
                            {
                                ClearHub();
                            }
                            return;
                        }

                        if (_connector.HubConnection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Reconnecting)
                        {
                            AddHubLog(string.Format("ConnectionState - Reconnecting try {0}", NotConnectedCounter), LogSeverity.TRACE);
                            NotConnectedCounter++;
                            if (NotConnectedCounter > ReconnectTryMax)
                            {
                                ClearHub();
                            }
                            return;
                        }


                        // Connected while NetworkState is still Offline: the connection is up but
                        // the state has not moved from Offline, so the tick is counted like a
                        // failure.
                        if (_connector.HubConnection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected && NetworkState == NetworkStates.Offline)
                        {
                            NotConnectedCounter++;
                            if (NotConnectedCounter > ReconnectTryMax)
                            {
                                ClearHub();
                            }
                            return;
                        }
                        // Reached only when none of the unhealthy cases applied.
                        ConnectionCheckTimer.Interval = 25000;
                    }
                }
                else
                {
                    AddHubLog($"Hub on cooldown, still {HubLastReset.AddSeconds(15).Subtract(DateTime.Now).TotalSeconds}seconds to go", LogSeverity.TRACE);
                }
            }
            catch (Exception e)
            {
                try
                {
                    AddHubLog(String.Format("Error occoured in checkconnection status?{0}", e.Message), LogSeverity.FATAL);
                }
                catch (Exception)
                {


                }
            }
        }



        /// <summary>
        /// Tears down the current connector. It stops the connection with a 5-second timeout, drops
        /// the references, resets both counters, marks the state Offline, restarts the 15-second
        /// cooldown and retests reachability. It doesn't call ClientGatewayStateChanged itself.
        /// Because NetworkState is already Offline, TestInternet won't call it either.
        /// </summary>
        void ClearHub()
        {
            try
            {
                HubLastReset = DateTime.Now;
                NetworkState = NetworkStates.Offline;

                _connector?.HubConnection?.Stop(TimeSpan.FromSeconds(5));

                if (_connector?.HubConnection != null)
                {
                    try
                    {
                        _connector.HubConnection = null;
                    }
                    catch (Exception)
                    {
                    }
                }

                if (_connector?.HubProxy != null)
                {
                    try
                    {
                        _connector.HubProxy = null;
                    }
                    catch (Exception)
                    {
                    }
                }

                NotConnectedCounter = 0;
                ReconnectCounter = 0;
                _connector = null;
                HubLastReset = DateTime.Now;

                // 10 seconds applies only if TestInternet, which runs next, finds the hub
                // reachable; otherwise it becomes 25 seconds.
                ConnectionCheckTimer.Interval = 10000;
                TestInternet();
            }
            catch (Exception e)
            {
                AddHubLog(String.Format("Error occoured in clear of hubconnector:{0}", e.Message), LogSeverity.FATAL);
            }
        }

        /// <summary>
        /// Logs in to ParentHub and builds the auth cookie. The download goes through RetryHelper
        /// with a hook that renews the bearer header and a check for unauthorized status. The reply
        /// is stored in clientLoginResponce. The cookie is built only when LoginToken equals
        /// "TokenOK"; otherwise the result is null, and failures set the timer interval.
        /// </summary>
        public Cookie GetCookie()
        {
            System.Net.Cookie Cookie = null;
            string WebRequest = null;

            try
            {
                var proxy = System.Net.WebRequest.DefaultWebProxy;
                proxy.Credentials = CredentialCache.DefaultCredentials;

                using (var webClient = new AdvancedWebClient { Proxy = proxy })
                {
                    webClient.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");

                    try
                    {
                        // ParentHub is joined directly to the path, so it must end with a slash.
                        // The user id and token are escaped, and null becomes empty.
                        string strWebRequest = String.Format("{0}ClientLogin.aspx?userEmail={1}&token={2}&api={3}", this.ParentHub, Uri.EscapeDataString(_clientInfo.UserId ?? String.Empty), Uri.EscapeDataString(Token ?? String.Empty), 1);

                        if (_auth)
                        {
                            // In auth mode the query values tick and api are both the literal 1,
                            // and the token goes in the Authorization header instead.
                            strWebRequest = $"{ParentHub}api/client/fullprofile?tick={1}&api={1}&associationRequired=false";
                            SetAuthorizationHeader(webClient);
                        }

                        // Only the escaped token text is masked. In auth mode the URL contains no
                        // token, so Replace changes nothing.
                        AddHubLog($"Cookie from:{strWebRequest.Replace("token=" + Uri.EscapeDataString(Token ?? String.Empty), "token=***")}", LogSeverity.TRACE);
                        WebRequest = RetryHelper.Execute(
                                () => webClient.DownloadString(strWebRequest),
                                onRetry: _ => SetAuthorizationHeader(webClient),
                                isValidResult: null,
                                isValidException: e => e.IsUnauthorizedStatusCode()
                            );

                        // Taken from the client's cookie store for ParentHub. It is replaced even
                        // when the login reply is later rejected.
                        cookies = webClient.r_container.GetCookies(new Uri(ParentHub));

                        if (_auth)
                            clientLoginResponce = Newtonsoft.Json.JsonConvert.DeserializeObject<WrappedClientLoginResponce>(WebRequest)?.Data;
                        else
                            clientLoginResponce = Newtonsoft.Json.JsonConvert.DeserializeObject<ClientLoginResponce>(WebRequest);


                        if (clientLoginResponce?.LoginToken != null && clientLoginResponce.LoginToken == "TokenOK")
                        {

                            Cookie = new System.Net.Cookie();

                            Uri uri = new Uri(this.ParentHub);
                            Cookie.Domain = uri.Host;
                            // The 20-minute expiry is what makes CheckConnectionState log in
                            // again, and the value comes from the login reply.
                            Cookie.Expires = DateTime.Now.AddMinutes(20);
                            Cookie.HttpOnly = false;
                            Cookie.Name = ".ASPXAUTH";
                            Cookie.Path = "/";
                            Cookie.Secure = false;
                            Cookie.Value = clientLoginResponce.Cookie;
                        }
                        else
                        {
                            AddHubLog("ERROR 1014: " + WebRequest, LogSeverity.CRITICAL);
                        }
                    }
                    catch (Exception e1)
                    {

                        AddHubLog("NewEvent 1010" + e1.Message, LogSeverity.WARNING);
                        AddHubLog("NE 1010.1 - Responce: " + WebRequest, LogSeverity.WARNING);
                        WebException exception1 = e1 as WebException;
                        if (exception1 != null)
                        {

                            AddHubLog("NewEvent 1011:" + exception1.Status + " - " + e1.Message, LogSeverity.WARNING);
                            switch (exception1.Status)
                            {
                                // The next tick comes after 5 seconds on a certificate trust
                                // failure. Other web errors give 5 minutes if the hub still
                                // answers and 25 seconds if not; non-web errors give 25 seconds.
                                // Nothing else changes the interval after this point in the tick,
                                // so these values hold.
                                case WebExceptionStatus.TrustFailure:
                                    ConnectionCheckTimer.Interval = 5000;
                                    break;

                                default:
                                    TestInternet();
                                    if (InternetAvalible)
                                    {
                                        ConnectionCheckTimer.Interval = 300000;
                                    }
                                    else
                                    {
                                        ConnectionCheckTimer.Interval = 25000;
                                    }
                                    break;
                            }

                        }
                        else
                        {
                            ConnectionCheckTimer.Interval = 25000;
                        }
                    }


                }
            }
            catch (Exception e1)
            {
                // Catches failures outside the download, such as proxy or client setup. The retest
                // then sets the interval to 10 or 25 seconds.
                AddHubLog(string.Format("NewEvent 2010{0}", e1.Message), LogSeverity.CRITICAL);
                WebException exception1 = e1 as WebException;
                if (exception1 != null)
                {

                    AddHubLog("New 1011:" + exception1.Status + " - " + e1.Message, LogSeverity.WARNING);

                }

                TestInternet();
            }

            // The field is overwritten even with null, so a failed login leaves no old cookie and
            // the next tick tries again.
            cookie = Cookie;
            return Cookie;
        }

        /// <summary>
        /// Tags each message with UserDomain.Domain.Url, so UserDomain and its Domain must be set
        /// before anything logs.
        /// </summary>
        public void AddHubLog(string message, LogSeverity serverity)
        {
            HubLog.AddMessage(UserDomain.Domain.Url, serverity, message);
        }

    }

}
