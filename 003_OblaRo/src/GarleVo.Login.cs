/*
 * Runs the client's login loop and keeps one gateway connection per user domain. LoginTimer fires
 * LoginTimerOnElapsed, which stops the timer and calls CheckLogin. While logged in, it also
 * restarts the background worker tasks. CheckLogin and LoginOk rearm the timer for 3 or 30 seconds
 * depending on the outcome. LoginOk leads to StartHubConnections, which fills DomainConnections
 * from GlobalLoginResponce, prunes shares with no matching connector and starts the connectors
 * staggered. Connector callbacks then merge the server's share list into Shares, mount new shares
 * and remove stale ones, while GlobalLoggedIn, lastLogin, Shares and the saved configuration carry
 * state between ticks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Xml.Serialization;
using callback.CBFSConnect;
using Common;
using Common.Events;
using Common.Events.Messages;
using Common.Skinning;
using Foundation.Logging;
using GatewayConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OblaRo.DeviceId;
using RestSharp;
using File = System.IO.File;

namespace OblaRo
{
    public partial class GarleVo : IGarleVoEx
    {
        /// <summary>
        /// Clears the logged-in flag and stops the timer before tearing down connectors, so no
        /// further login tick is scheduled from here.
        /// </summary>
        public void StopConnections()
        {
            GlobalLoggedIn = false;
            LoginTimer.Stop();

            foreach (KeyValuePair<string, GatewayConnector> connection in DomainConnections)
            {
                // Each connector is stopped inside its own try, so one failing StopConnection is
                // logged and the remaining connectors are still stopped.
                try
                {
                    GatewayConnector Connector = connection.Value;
                    Connector.StopConnection();
                }
                catch (Exception ex)
                {
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Hub failed in stopping");
                }
            }
            // Emptying the dictionary makes the next StartGateWay call build fresh connectors
            // instead of finding and reusing the stopped ones through TryGetValue.
            DomainConnections.Clear();
        }

        /// <summary>
        /// Resets the stop flag and copies identity settings into clientInfo. StartHubConnections
        /// later hands clientInfo to every connector's StartConnection. The first tick comes after
        /// 3 seconds.
        /// </summary>
        public void StartLogin()
        {
            Stop = false;
            GlobalLoggedIn = false;
            clientInfo.ClientName = _configurationManager.Configuration.UserId;
            clientInfo.UserId = _configurationManager.Configuration.UserId;
            clientInfo.ClientType = _configurationManager.Configuration.ClientType;

            LoginTimer.Interval = 3000;
            LoginTimer.Elapsed += LoginTimerOnElapsed;
            LoginTimer.Start();
        }

        /// <summary>
        /// Takes the task field by ref so the caller's field is replaced. A null field gets a new
        /// task. A task in any state other than Running is disposed and replaced, so a worker that
        /// finished or faulted is relaunched.
        /// </summary>
        private void RestartTask(ref Task task, Action action)
        {
            try
            {
                if (task == null)
                {
                    task = Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                        TaskScheduler.Default);
                }
                else if (task.Status != TaskStatus.Running)
                {
                    // Task.Dispose throws for a task that has not reached a final state, such as
                    // one still WaitingToRun. The catch below logs that, and the field keeps its
                    // old task.
                    task.Dispose();
                    task = Task.Factory.StartNew(action, CancellationToken.None,
                        TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                        TaskScheduler.Default);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Restarting task failed");
            }
        }

        /// <summary>
        /// Timer elapsed events run on thread-pool threads. Stopping the timer first keeps a second
        /// tick from starting while CheckLogin is still working. On the normal path, CheckLogin or
        /// LoginOk restarts the timer.
        /// </summary>
        private void LoginTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            LoginTimer.Stop();
            try
            {
                // When Stop is set, nothing restarts the timer here, so the loop stays idle.
                if (!Stop)
                {
                    CheckLogin();
                    // GlobalLoggedIn is read after CheckLogin has run, so a login completed in
                    // this tick already lets the share check and the worker restarts proceed.
                    if (GlobalLoggedIn)
                    {
                        if (Shares != null)
                        {
                            foreach (ManagedShare Share in Shares)
                            {
                                if ((Share.LocalClientJournals == null || Share.LocalClientJournals.Count == 0) &&
                                    Share.ClientJournalQueue.Count == 0 &&
                                    Share.GatewayConnector != null)
                                {
                                    CreateACatchUpRecord(Share);
                                }
                            }
                        }

                        // This runs on every logged-in tick, every 3 or 30 seconds. Any of the six
                        // worker tasks that has stopped is relaunched on the next tick.
                        if (Started)
                        {
                            RestartTask(ref DirectDownloadTask, DirectDownloadTaskHandler);
                            RestartTask(ref NetworkTransmitTask, NetworkTransmitTaskHandler);
                            RestartTask(ref NetworkReciverTask, NetworkReciverTaskHandler2);
                            RestartTask(ref DownloadTask, DownloadTaskHandler);
                            RestartTask(ref _compileJournalsTask, CompileJournalsHandler);
                            RestartTask(ref _updateSharesTask, UpdateSharesTaskHandler);
                        }
                    }
                }
            }
            catch (Exception DoEx)
            {
                // Only an exception escaping CheckLogin or the worker restarts reaches here. The
                // timer restarts with whatever Interval was last set, so the loop keeps going.
                LoginTimer.Start();
            }
        }

        private void CheckLogin()
        {
            try
            {
                // Forces a fresh login once lastLogin is more than 12 hours old. Example: after a
                // login at 08:00, a tick at 20:01 clears GlobalLoggedIn and runs the login path
                // again.
                if (lastLogin < DateTime.Now.Subtract(new TimeSpan(0, 12, 0, 0)))
                {
                    GlobalLoggedIn = false;
                }
                if (GlobalLoggedIn)
                {
                    // Already logged in: only rearm the timer for 30 seconds. The domain lookup
                    // and the UserValid codes are skipped.
                    LoginTimer.Interval = 30000;
                    LoginTimer.Start();
                }
                else
                {
                    // With OAuth on and a token handler present, LoginOk builds the login response
                    // from tokens. Domain lookup and UserValid handling are bypassed.
                    if (_skinningLabels.OAuthIsEnabled)
                    {
                        if (_tokenHandler != null)
                        {
                            LoginOk();
                            return;
                        }
                    }
                    // A default retry interval. GlobalGetDomainUrl and some switch cases below
                    // overwrite it before the timer is restarted.
                    LoginTimer.Interval = 30000;
                    // Any label value other than "*" is written as PrimaryUrl on every logged-out
                    // tick. With "*", the stored URL is cleared once lastLogin is more than a day
                    // old, which forces a new lookup.
                    if (_skinningLabels.PrimaryDomain != "*")
                    {
                        _configurationManager.Configuration.PrimaryUrl = _skinningLabels.PrimaryDomain;
                        _configurationManager.SaveClientPcConfigFile();
                    }
                    else
                    {
                        if (lastLogin < DateTime.Now.AddDays(-1))
                        {
                            _configurationManager.Configuration.PrimaryUrl = "";
                            _configurationManager.SaveClientPcConfigFile();
                        }
                    }
                    // The lookup may fill PrimaryUrl. The next check reads it again, so a
                    // successful lookup goes on to the UserValid switch in the same tick.
                    if (string.IsNullOrEmpty(_configurationManager.Configuration.PrimaryUrl))
                    {
                        GlobalGetDomainUrl();
                    }
                    if (!string.IsNullOrEmpty(_configurationManager.Configuration.PrimaryUrl))
                    {
                        GlobalLoggedIn = false;

                        // Acts on the UserValid string stored in configuration. GlobalGetDomainUrl
                        // sets "U000" or "U888" itself; other values come from the saved
                        // configuration.
                        switch (_configurationManager.Configuration.UserValid)
                        {
                            case "U100":
                                // LoginOk takes over rearming the timer.
                                LoginOk();
                                break;
                            case "U107":
                                // The 3-second retry is used only when the login response's Wipe
                                // flag is false. Otherwise the 30-second interval set above stays.
                                // DeviceId and PrimaryUrl are cleared so the next tick looks the
                                // domain up again.
                                if (GlobalLoginResponce.Wipe==false)
                                    LoginTimer.Interval = 3000;
                                _configurationManager.Configuration.DeviceId = "";
                                _configurationManager.Configuration.PrimaryUrl = "";
                                _configurationManager.SaveClientPcConfigFile();
                                LoginTimer.Start();
                                break;
                            // This case publishes a failed login and does not restart LoginTimer,
                            // so no further tick follows from this path.
                            case "U101":
                                _configurationManager.Configuration.UserValid = "U101";
                                _configurationManager.SaveClientPcConfigFile();
                                _eventPublisher.Publish(new OldLoginFinishedMessage(false));
                                break;
                            case "U999":
                                // Clears the primary URL so the next tick, 30 seconds later,
                                // repeats the domain lookup.
                                _configurationManager.Configuration.PrimaryUrl = "";
                                _configurationManager.SaveClientPcConfigFile();
                                LoginTimer.Interval = 30000;
                                LoginTimer.Start();
                                break;
                            default:
                                LoginTimer.Interval = 30000;
                                LoginTimer.Start();
                                break;
                        }
                    }
                    else
                    {
                        // "U000" is what GlobalGetDomainUrl stores on an empty reply. The failure
                        // is published, but the timer still restarts with the interval the lookup
                        // left.
                        if (_configurationManager.Configuration.UserValid == "U000")
                        {
                            _eventPublisher.Publish(new OldLoginFinishedMessage(false));
                        }
                        LoginTimer.Start();
                    }
                }
            }
            catch (Exception DoEx)
            {
                // Any exception in the login path is logged and the timer restarted, so one bad
                // tick does not end the loop.
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), DoEx, "CheckLogin Error");
                LoginTimer.Start();
            }
        }

        private void LoginOk()
        {
            // The success message is published before the response is checked, so it also goes out
            // on the path that ends up retrying.
            _eventPublisher.Publish(new OldLoginFinishedMessage(true));
            // An existing response is reused. One is built from the token handler only when none
            // exists yet.
            if (GlobalLoginResponce == null) CreateDummyGlobalLoginResponce();
            if (GlobalLoginResponce == null)
            {
                // Still no response, meaning no access token: retry in 30 seconds without marking
                // the client logged in.
                LoginTimer.Interval = 30000;
                LoginTimer.Start();
            }
            else
            {
                GlobalLoggedIn = true;
                // lastLogin starts the 12-hour window that CheckLogin checks. The 3-second
                // follow-up tick lets LoginTimerOnElapsed start the worker tasks soon after the
                // hubs.
                lastLogin = DateTime.Now;
                StartHubConnections();
                LoginTimer.Interval = 3000;
                LoginTimer.Start();
            }
        }

        private void CreateDummyGlobalLoginResponce()
        {
            // An empty token publishes failed login and hides the loading indicator.
            // GlobalLoginResponce stays null, so LoginOk schedules a retry.
            var token = _tokenHandler.GetAccessToken(false);
            if (String.IsNullOrEmpty(token))
            {
                _eventPublisher.Publish(new OldLoginFinishedMessage(false));
                _eventPublisher.Publish(new ToggleLoadingVisibilityMessage(false));

                // _networkDownAtStart makes the unmounted message go out only the first time the
                // token is missing, not on every retry.
                if (!_networkDownAtStart)
                {
                    _eventPublisher.Publish(new DriveMountedMessage(false));
                    _networkDownAtStart = true;
                }
                return;
            }
            // ErrorCode "U100" lets StartHubConnections proceed. The primary domain and each
            // secondary domain use their name as both Url and DomainId, and all of them carry the
            // same access token.
            GlobalLoginResponce = new GlobalLoginResponce()
            {
                ErrorCode = "U100",
                DeviceId = _deviceIdProvider.GetDeviceId(),
                PrimaryUserDomain = new UserDomain()
                {
                    Domain = new Domain()
                    {
                        Url = _tokenHandler.PrimaryDomain,
                        DomainId = _tokenHandler.PrimaryDomain
                    },
                    UserDomainToken = token
                },
                UserDomains = _tokenHandler.SecondaryDomains.Select(d =>
                    new UserDomain()
                    {
                        Domain = new Domain()
                        {
                            Url = d,
                            DomainId = d
                        },
                        UserDomainToken = token
                    }).ToList()
            };
        }
        private void StartGateWay(UserDomain userDomain)
        {
            // The dictionary key is the gateway base URL, then the domain URL, then "/". For base
            // B and domain d the key is B + d + "/". The OAuth branch of StartHubConnections
            // matches shares against each connector's DomainId, and its fallback branch matches
            // shares' GateWayUrl against these keys.
            string Endpoint = ApiInterface.ClientGatewayApiClient.ClientGateWayUrl + userDomain.Domain.Url + "/";
            GatewayConnector connection = null;
            if (!DomainConnections.TryGetValue(Endpoint, out connection))
            {
                var connectionWithOAuth = _skinningLabels.OAuthIsEnabled && _tokenHandler != null;
                // A connector is created only when no entry exists for the key. Its three
                // callbacks feed state changes, login success and messages back into this class.
                connection = new GatewayConnector(Log, _allLogs.HubLog, 
                    Endpoint, 
                    ClientGatewayStateChanged, 
                    ClientGatewayLoginOk, 
                    HandleGatewayConnectorMessage,
                    connectionWithOAuth,
                    _tokenHandler);
                try
                {
                    // An exception from Add is caught and ignored. The token and domain below are
                    // still assigned to the local connection object.
                    DomainConnections.Add(Endpoint, connection);
                }
                catch (Exception e)
                {
                }

            }

            // Token and UserDomain are set on every call, including for a reused connector, so a
            // repeated login refreshes existing connections. The share matching in
            // StartHubConnections reads UserDomain.Domain.DomainId.
            var token = userDomain.UserDomainToken;
            connection.Token = token;
            connection.UserDomain = userDomain;
        }

        private void StartHubConnections()
        {
            try
            {
                // Connections are built only for a response coded "U100". Any other code leaves
                // DomainConnections untouched.
                if (GlobalLoginResponce.ErrorCode == "U100")
                {
                    if (GlobalLoginResponce.PrimaryUserDomain != null)
                    {
                        StartGateWay(GlobalLoginResponce.PrimaryUserDomain);
                    }


                    foreach (UserDomain domain in GlobalLoginResponce.UserDomains)
                    {
                        StartGateWay(domain);
                    }

                    // Iterates a copy because RemoveShare removes entries from Shares. Enumerating
                    // Shares itself would fail once it is modified.
                    var sharesCopy = Shares.ToList();
                    foreach (ManagedShare managedShare in sharesCopy)
                    {
                        // The identifier checked depends on mode. With OAuth, a share matches a
                        // connector whose DomainId occurs as a substring of the share's
                        // GateWayUrl. Without OAuth, it matches on exact DomainId equality.
                        if ((_skinningLabels.OAuthIsEnabled && !string.IsNullOrEmpty(managedShare.GateWayUrl))
                            || (!_skinningLabels.OAuthIsEnabled && !string.IsNullOrEmpty(managedShare.DomainId)))
                        {
                            GatewayConnector connection;
                            if (_skinningLabels.OAuthIsEnabled)
                                connection =
                                    DomainConnections.FirstOrDefault(
                                        d => managedShare.GateWayUrl.Contains(d.Value.UserDomain.Domain.DomainId)).Value;
                            else
                                connection =
                                    DomainConnections.FirstOrDefault(
                                        d => d.Value.UserDomain.Domain.DomainId == managedShare.DomainId).Value;
                            if (connection == null)
                            {
                                // A share with no matching connector is removed only when it has a
                                // DomainId. A share with a null DomainId is kept and only logged.
                                if (managedShare.DomainId != null)
                                {
                                    Log.LogInfo("{0} has been removed, Due to missing DomainID", managedShare.ShareName);
                                    RemoveShare(managedShare);
                                }
                                else
                                {
                                    ShareLog.AddMessage($"{managedShare.AliasName}_SpaceManager", LogSeverity.ErrorLog, $"Share domain = null?, not removed");
                                }
                            }
                        }
                        else
                        {
                            // Shares lacking the identifier for the current mode are removed only
                            // when their GateWayUrl is set and is not a key in DomainConnections.
                            // A null GateWayUrl keeps the share.
                            if (managedShare.GateWayUrl != null && !DomainConnections.ContainsKey(managedShare.GateWayUrl))
                            {
                                Log.LogInfo("{0} has been removed, Due to  No domainId and missing GateWay URL", managedShare.ShareName);
                                RemoveShare(managedShare);
                            }
                        }
                    }

                    SaveShareList();

                    // Staggers start-up. The delay grows by one second for every dictionary entry,
                    // running or not. With three connectors where the first is already running,
                    // the second starts with 2000 and the third with 3000.
                    var waitTime = 0;

                    // Taken before any connector starts. WaitUntilConnected treats a HubLastReset
                    // later than this as connected.
                    var connectionStartTime = DateTime.Now;
                    foreach (KeyValuePair<string, GatewayConnector> connection in DomainConnections)
                    {
                        waitTime = waitTime + 1000;
                        GatewayConnector Connector = connection.Value;
                        if (!Connector.IsRunning)
                        {
                            Connector.StartConnection(clientInfo, waitTime);
                        }
                    }

                    // The wait runs detached, so the login tick does not block on the connectors.
                    // The resulting task is not observed.
                    Task.Factory.StartNew(() => WaitForAllDomainsToLogin(connectionStartTime), CancellationToken.None,
                        TaskCreationOptions.DenyChildAttach,
                        TaskScheduler.Default);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Starting hub connections failed.");
            }
        }
        private void WaitUntilConnected(GatewayConnector connector, DateTime connectionStartTime)
        {
            // Polls at most five times, one second apart. It returns early once the hub reset time
            // passes the start time, or silently after about five seconds.
            int count = 5;
            while (count > 0)
            {
                if (connector.HubLastReset> connectionStartTime) return;
                --count;
                Thread.Sleep(1000);
            }
        }
        private async Task WaitForAllDomainsToLogin(DateTime connectionStartTime)
        {
            // Builds one waiter per connector present at this moment. Connectors added later are
            // not waited for.
            var tasks = DomainConnections.Values.Select(d => Task.Factory.StartNew(() => WaitUntilConnected(d, connectionStartTime))).ToArray();

            await Task.WhenAll(tasks);
            // Reached after every waiter returns, whether it saw a connection or timed out.
            // Mounted=true is therefore published even if a domain did not connect within five
            // seconds.
            _eventPublisher.Publish(new ToggleLoadingVisibilityMessage(false));
            _eventPublisher.Publish(new DriveMountedMessage(true));
        }

        private void MoveFilesToRecover(ManagedShare managedShare)
        {
            try
            {
                // Selects journals whose type is not UploadComplet. Only those are handed to the
                // recover-folder move.
                List<LocalJournal> localJournalsToMove =
                    managedShare.LocalClientJournals.FindAll(
                        l => !l.LocalJournalType.Equals(ClientJournalEventType.UploadComplet));
                if (localJournalsToMove.Any())
                {
                    MoveUploadQueToRecoverFolder(localJournalsToMove, managedShare);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and RemoveShare continues with deleting the share folder.
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"{managedShare.ShareName} files could not be recovered?");
            }
        }

        private void RemoveShare(ManagedShare managedShare, bool withToast = true)
        {
            // Detaches the share from the list, the status list, the disk context and the drive
            // before its pending journals are moved and its folder deleted.
            Shares.Remove(managedShare);
            ShareLog.AddMessage($"{managedShare.AliasName}_SpaceManager", LogSeverity.ErrorLog, $"{managedShare.ShareName} has been removed");
            UpdateShareStatusList(managedShare, false);

            g_DiskContext.Context.Remove(managedShare.Fileshare);
            NotifyDriveFile(managedShare.Fileshare, 2);

            MoveFilesToRecover(managedShare);

            try
            {
                // GetShareFolder throws for a path that resolves outside the configuration folder.
                // That exception, like a failed delete, is logged here and removal continues.
                Directory.Delete(GetShareFolder(managedShare.SharePath), true);
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"{managedShare.ShareName} could not be deleted?");
            }
            // Clearing Parent cuts the share's root node out of the virtual file tree.
            managedShare.Fileshare.Parent = null;
            // Callers can suppress the removal toast. The calls in this file leave it enabled.
            if (withToast)
            {
                AddToastEventUi(new ToastEvent()
                {
                    MessageId = "SHAR102",
                    ToastEventType = ToastEventType.EtSharesChanged,
                    Data2 = managedShare.AliasName

                });
            }
        }

        private void GlobalGetDomainUrl()
        {
            try
            {
                Log.LogInfo("Getting primary URL");
                using (var client = new AdvancedWebClient())
                {
                    // The base URL comes from app settings, with a built-in fallback. The request
                    // sends the user id in a header.
                    var strUri = (ConfigurationManager.AppSettings["GlobalUrl"] ?? "https://global.ixrevex.example/") + "getuserdomain.aspx";
                    client.Headers.Add("useremail", _configurationManager.Configuration.UserId);
                    var s = RetryHelper.Execute(() => client.DownloadString(strUri));
                    // An empty reply stores "U000", which CheckLogin's no-URL branch turns into a
                    // failed-login message. PrimaryUrl is not changed here.
                    if (String.IsNullOrEmpty(s))
                    {
                        _configurationManager.Configuration.UserValid = "U000";
                        _configurationManager.SaveClientPcConfigFile();
                    }
                    else if (s.StartsWith(_configurationManager.Configuration.UserId.ToLower()))
                    {
                        // The reply is expected to start with the lower-cased user id and a comma.
                        // For user "Ann@x" and reply "ann@x,host", PrimaryUrl becomes "host", and
                        // the next tick comes after 3 seconds.
                        _configurationManager.Configuration.PrimaryUrl = s.Replace(_configurationManager.Configuration.UserId.ToLower() + ",", "");
                        _configurationManager.SaveClientPcConfigFile();
                        LoginTimer.Interval = 3000;
                        Log.LogInfo("Getting primary URL: {0}", _configurationManager.Configuration.PrimaryUrl);
                    }
                    else
                    {
                        // A reply for another user clears PrimaryUrl and waits 30 seconds.
                        _configurationManager.Configuration.PrimaryUrl = "";
                        _configurationManager.SaveClientPcConfigFile();
                        LoginTimer.Interval = 30000;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Getting global user domain failed.");
                // A failed request clears the URL, stores "U888", which CheckLogin's switch sends
                // to its default 30-second retry, and sets a 5-second interval. CheckLogin then
                // resets that to 30 seconds in the same tick.
                _configurationManager.Configuration.PrimaryUrl = "";
                _configurationManager.Configuration.UserValid = "U888";
                _configurationManager.SaveClientPcConfigFile();
                LoginTimer.Interval = 5000;
            }
        }

        private void WipeDevice()
        {
            // Leaves the login response with no domains and code "U101". The configuration is
            // saved before ClearData and closing, so the persisted "U101" is what CheckLogin's
            // switch later reads.
            GlobalLoginResponce.PrimaryUserDomain = null;
            GlobalLoginResponce.UserDomains = new List<UserDomain>();
            GlobalLoginResponce.User = new User();
            GlobalLoginResponce.ErrorCode = "U101";
            _configurationManager.Configuration.UserId = "";
            _configurationManager.Configuration.UserData = null;
            _configurationManager.Configuration.UserValid = "U101";
            _configurationManager.SaveClientPcConfigFile();
            ClearData();

            CloseGarleVo(true);
        }

        public GlobalLoginResponce GlobalLoginResponce { get; private set; }

        private void ClientGatewayStateChanged(GatewayConnector connector)
        {
            try
            {
                // Walks the connector's share list and updates only shares that already exist in
                // Shares, matched by ShareId.
                foreach (ManagedShare Share in connector.clientLoginResponce.ManagedShares)
                {
                    var oldShare = Shares.FirstOrDefault(s => s.ShareId == Share.ShareId);
                    if (oldShare != null)
                    {
                        // Online sets the response's share object to Active, and any other network
                        // state sets it to ProcessingChanges. The drive entry is refreshed for the
                        // local share either way.
                        if (connector.NetworkState == GatewayConnector.NetworkStates.Online)
                        {
                            Share.Online = true;
                            Share.Status = ManagedShareStatusCodes.Active;
                        }
                        else
                        {
                            Share.Online = false;
                            Share.Status = ManagedShareStatusCodes.ProcessingChanges;
                        }
                        Log.LogInfo("{0} Status: {1}", oldShare.ShareName, connector.NetworkState);

                        NotifyDriveFile(oldShare.Fileshare, 4);
                    }
                }
                SaveShareList();
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Client gateway state changed failed.");
            }
        }
        
        private void ClientGatewayLoginOk(GatewayConnector connector)
        {
            try
            {
                // The lock makes login callbacks from several connectors merge into Shares one at
                // a time.
                lock (_ConnectorLock)
                {
                    try
                    {
                        // One timestamp for the whole pass. Every share this connector reports
                        // gets LastUpdate set to it, and the connector's domain shares without it
                        // are removed at the end.
                        long LoginDate = DateTime.Now.ToFileTime();
                        if (connector.clientLoginResponce != null)
                        {
                            SharingCompanies.AddRange(connector.clientLoginResponce.SharingCompanies);
                            List<ManagedShare> ManagedShares;
                            foreach (ManagedShare Share in connector.clientLoginResponce.ManagedShares)
                            {
                                ManagedShare client = Shares.FirstOrDefault(m => m.ShareId == Share.ShareId);
                                bool clientJournalToBeRestored = false;
                                var localClientJournals = new List<LocalJournal>();

                                // A share flagged for full catch-up is removed and rebuilt from
                                // the server copy. Its local journals are copied first so they can
                                // be put back on the new share.
                                if ((client != null) && client.DoFullCathUp)
                                {
                                    if (client.LocalClientJournals.Any())
                                    {
                                        localClientJournals = new List<LocalJournal>(client.LocalClientJournals);
                                        clientJournalToBeRestored = true;
                                    }

                                    RemoveShare(client, true);
                                    client = null;
                                }

                                if (client == null)
                                {
                                    // A new share adopts the server's object. All runtime lists
                                    // and indexes are initialised, and the status set here is
                                    // overwritten to Active further down.
                                    client = Share;

                                    client.GatewayConnector = connector;
                                    client.DomainId = connector.UserDomain.Domain.DomainId;
                                    client.LocalClientJournals = new List<LocalJournal>();
                                    if (clientJournalToBeRestored)
                                    {
                                        client.LocalClientJournals = new List<LocalJournal>(localClientJournals);
                                    }
                                    client.ConflictInternalId = new List<string>();

                                    client.DownloadList = new List<VirtualFile>();
                                    client.VFileIdIndex = new Dictionary<string, VirtualFile>();

                                    client.AliasName = client.ShareName;
                                    client.Fileshare = new VirtualFile(Share.AliasName);
                                    client.Fileshare.ShareId = Share.ShareId;
                                    client.Fileshare.Attributes = FileAttributes.Directory;
                                    client.Status = ManagedShareStatusCodes.PerformingUpDownLoading;
                                    client.LastApplyedJournalTick = 0;
                                    client.ClientJournalQueue = new List<ClientJournalEvent>();
                                    // Trimming backslashes on both ends stops Path.Combine in
                                    // GetShareFolder from treating the path as rooted.
                                    client.SharePath = client.SharePath.Trim(new char[] {'\\'});
                                    string newSharePath;
                                    try
                                    {
                                        newSharePath = GetShareFolder(client.SharePath);
                                    }
                                    catch (Exception pathEx)
                                    {
                                        Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), pathEx, $"{client.ShareName} has an invalid share path");
                                        // An invalid path skips the share completely. It is not
                                        // mounted, stamped or reported.
                                        continue;
                                    }
                                    CreateDirectory(newSharePath);
                                    WriteShareToDisk(client);
                                    Log.LogInfo("Before: {0} - {1}", client.AliasName, newSharePath);


                                    client.LastUpdate = LoginDate;
                                    MountShare(client);
                                    Log.LogInfo("After:");
                                }
                                else
                                {
                                    // An existing share is rebound to this connector, loses the
                                    // System attribute and takes the server's ACL. Company name is
                                    // updated only when the server sends one.
                                    client.GatewayConnector = connector;
                                    client.DomainId = connector.UserDomain.Domain.DomainId;
                                    client.Fileshare.Attributes &= ~FileAttributes.System;
                                    client.ShareAcl = Share.ShareAcl;
                                    if (Share.CompanyName != null)
                                    {
                                        client.CompanyName = Share.CompanyName;
                                    }
                                    if (client.ShareName != Share.ShareName)
                                    {
                                        AddToastEventUi(new ToastEvent()
                                        {
                                            MessageId = "SHAR101",
                                            ToastEventType = ToastEventType.EtSharesChanged,
                                            Data2 = client.ShareName,
                                            Data3 = Share.ShareName

                                        });

                                        // The alias follows a rename only when it still equals the
                                        // old name. Example: "Docs"/"Docs" renamed to "Papers"
                                        // gives "Papers"/"Papers", while alias "MyDocs" stays.
                                        if (client.ShareName == client.AliasName)
                                        {
                                            client.AliasName = Share.ShareName;
                                            client.Fileshare.PublicName = client.AliasName;
                                        }
                                        client.ShareName = Share.ShareName;
                                    }
                                }

                                // With a TransmitId already set, no catch-up is queued and the
                                // status goes straight to Active.
                                if (client.TransmitId != null)
                                {
                                    //Dont know where this sould be heandled, think we have issues when restarting the app
                                    client.Status = ManagedShareStatusCodes.Active;
                                    ShareLog.AddMessage($"{client.AliasName}_Spacemanager", LogSeverity.WarningLog, $"Keeping current transmissionId: {client.TransmitId}");
                                }
                                else
                                {
                                    ShareLog.AddMessage($"{client.AliasName}_Spacemanager", LogSeverity.WarningLog, "Starting catchup");
                                    // A catch-up is queued unless both ticks are non-zero and the
                                    // local tick is not behind. Local 0 queues. Local 500 with
                                    // server 700 queues. Local 700 with server 500 only records
                                    // LastRecieve.
                                    if (!((client.LastApplyedJournalTick != 0) &&
                                          (Share.LastApplyedJournalTick != 0)) ||
                                        (client.LastApplyedJournalTick < Share.LastApplyedJournalTick))
                                    {
                                        client.ClientJournalQueue.Add(new ClientJournalEvent()
                                        {
                                            ClientJournalEventType = ClientJournalEventType.CatchUpNeeded
                                        });
                                        RecieveSleep.Add("GO");
                                    }
                                    else
                                    {
                                        client.LastRecieve = DateTime.Now;
                                    }

                                    client.Status = ManagedShareStatusCodes.Active;
                                }

                                client.Online = true;
                                Log.LogInfo("{0} online", Share.ShareName);
                                NotifyDriveFile(client.Fileshare, 4);
                                client.LastUpdate = LoginDate;
                                // GateWayUrl is set from the connector's ParentHub.
                                // StartHubConnections matches this value in OAuth mode.
                                client.GateWayUrl = connector.ParentHub;
                                SendShareEventMessage(client, ManagedShareEventType.Add);
                            }

                            // Shares of this domain still holding an older LastUpdate were not in
                            // the server's list and are removed.
                            ManagedShares =
                                Shares.FindAll(s => s.DomainId == connector.UserDomain.Domain.DomainId).ToList();
                            foreach (ManagedShare managedShare in ManagedShares)
                            {
                                if (managedShare.LastUpdate != LoginDate)
                                {
                                    Log.LogInfo("{0} has been removed, Due to missing GateWay URL", managedShare.ShareName);
                                    RemoveShare(managedShare);
                                }
                            }

                            SaveShareList();
                        }
                    }
                    catch (Exception OutsideEx)
                    {
                        // The inner catch logs and leaves the lock normally. The outer catch only
                        // sees failures outside the locked block.
                        Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), OutsideEx, "");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "");
            }
        }
        private string GetShareFolder(string sharePath)
        {
            var configPath = _configurationManager.Configuration.UserConfigPath;
            // An empty UserConfigPath falls back to the current directory. Both paths are
            // normalised, so ".." segments are resolved before the check.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(configPath) ? "." : configPath);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, sharePath));
            // Appending the separator stops a sibling such as "cfg2" from passing as inside "cfg".
            // It also makes an empty sharePath, which resolves to the base itself, fail the check.
            var basePrefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // Example: base C:\cfg with "a" gives C:\cfg\a. "a\..\..\x" resolves to C:\x and
            // throws, and the comparison ignores case.
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException($"Share path '{sharePath}' is outside the configuration folder.");
            return fullPath;
        }

        private bool CreateACatchUpRecord(ManagedShare managedShare)
        {
            bool result = false;
            return result;
        }

        private string ShallowVfileJson(VirtualFile virtualFile)
        {
            // Only the properties assigned here are set on the copy. Anything else keeps the value
            // the constructor gives it. Parent and ManagedShare are assigned as references, not
            // copied.
            VirtualFile virtualFileZero = new VirtualFile(virtualFile.PublicName);
            virtualFileZero.InternalName = virtualFile.InternalName;
            virtualFileZero.DiskName = virtualFile.DiskName;
            virtualFileZero.Mime = virtualFile.Mime;
            virtualFileZero.EndOfFile = virtualFile.EndOfFile;
            virtualFileZero.AllocationSize = virtualFile.AllocationSize;
            virtualFileZero.LocalPos = virtualFile.LocalPos;
            virtualFileZero.PublicName = virtualFile.PublicName;
            virtualFileZero.CreationTime = virtualFile.CreationTime;
            virtualFileZero.LastAccessTime = virtualFile.LastAccessTime;
            virtualFileZero.LastWriteTime = virtualFile.LastWriteTime;
            virtualFileZero.Attributes = virtualFile.Attributes;
            virtualFileZero.Parent = virtualFile.Parent;
            virtualFileZero.ParrentId = virtualFile.ParrentId;
            virtualFileZero.ShareId = virtualFile.ShareId;
            virtualFileZero.UploadUrl = virtualFile.UploadUrl;
            virtualFileZero.UploadName = virtualFile.UploadName;
            virtualFileZero.ArchivedFullName = virtualFile.ArchivedFullName;
            virtualFileZero.Tick = virtualFile.Tick;
            virtualFileZero.NoOfChildren = virtualFile.NoOfChildren;
            virtualFileZero.Local = virtualFile.Local;
            virtualFileZero.LocalDate = virtualFile.LocalDate;
            virtualFileZero.User = virtualFile.User;
            virtualFileZero.ManagedShare = virtualFile.ManagedShare;
            virtualFileZero.OfficeFix = virtualFile.OfficeFix;
            virtualFileZero.Deleted = virtualFile.Deleted;
            virtualFileZero.ItMine = virtualFile.ItMine;
            virtualFileZero.Sync = virtualFile.Sync;
            virtualFileZero.ChangeTrigger = virtualFile.ChangeTrigger;
            virtualFileZero.FolderPath = virtualFile.FolderPath;
            virtualFileZero.IsEditing = virtualFile.IsEditing;

            string json = JsonConvert.SerializeObject(virtualFileZero);
            return json;
        }

        public VirtualFile ShallowVfile(VirtualFile virtualFile)
        {
            // Round-trips through JSON, so the result is a new object built only from what that
            // JSON carries.
            string json = ShallowVfileJson(virtualFile);
            VirtualFile virtualFileZero = JsonConvert.DeserializeObject<VirtualFile>(json);
            return virtualFileZero;
        }
    }
}
