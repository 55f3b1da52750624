/*
 * Keeps a SignalR client connection to the "SignalHub" hub and routes hub messages to enlisted
 * triggers. The constructor builds the connection and its handlers. Start opens it with long
 * polling and subscribes with the API credentials and the signal names of triggers enlisted so
 * far, then marks the connection active only when it is connected and the subscription returned
 * queue names. Signal and RequestReply messages are chained onto one task, so ProcessEvent handles
 * them one after another; ProcessEvent fires the trigger and then either acknowledges the message
 * or asks the hub to delay it. A keepalive thread pings the hub, and both it and the StateChanged
 * handler rerun SetupConnection and Start in retry loops. These share the _isActive, _isFailed,
 * _isInRecovery and _isStopped flags.
 */
using Dorvetra.IntegrationAgent.Configuration.Triggers;
using Dorvetra.IntegrationAgent.Extensibility;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace Dorvetra.IntegrationAgent.Configuration
{
    public class SignalHubConnection : ISignalHubConnection
    {
        ConfigSettings _configSettings;
        /// <summary>
        /// Keyed by trigger id. ProcessEvent looks up the name taken from a message's origin here,
        /// and SignalNamesWithTTL builds the subscription list from it.
        /// </summary>
        Dictionary<string, ITriggerInstance> _triggers;
        /// <summary>
        /// These flags are read and written by the keepalive thread, the SignalR callbacks, the
        /// recovery loops and callers of Start and Stop.
        /// </summary>
        bool _isActive, _isFailed, _isInRecovery, _isStopped;
        /// <summary>
        /// Holds the string returned by SubscribeToQueues. It is empty until a subscription
        /// succeeds, gates activity in Start and is sent with each Ping.
        /// </summary>
        string _queueNames;
        HubConnection _hubConnection;
        IHubProxy _hubProxy;
        /// <summary>
        /// Starts as an already completed task so the first ContinueWith runs right away. Each
        /// incoming message is appended as a continuation, which serializes processing in arrival
        /// order.
        /// </summary>
        System.Threading.Tasks.Task _events = System.Threading.Tasks.Task.FromResult(0);

        Thread _keepAliveThread;
        /// <summary>
        /// These three values are in seconds and are multiplied by 1000 wherever they are used for
        /// Wait or Sleep.
        /// </summary>
        int SIGNAL_TIMEOUT_SECONDS = 30;
        int KEEPALIVE_SECONDS = 60;
        int RETRY_SECONDS = 60;

        /// <summary>
        /// Lists only SignalTrigger entries as "id#ttl" joined by commas. For example, triggers
        /// "orders" with TTL 300 and "users" with TTL 60 give "orders#300,users#60". The result is
        /// "" when no signal triggers are enlisted.
        /// </summary>
        public string SignalNamesWithTTL
        {
            get
            {
                if (_triggers != null)
                {
                    List<string> names = new List<string>();
                    foreach (KeyValuePair<string, ITriggerInstance> kvp in _triggers)
                    {
                        if (kvp.Value is SignalTrigger)
                        {
                            SignalTrigger signalTrigger = kvp.Value as SignalTrigger;
                            names.Add(string.Format("{0}#{1}", kvp.Key, signalTrigger.TTL));
                        }
                    }
                    return string.Join(",", names);
                }
                else
                    return "";
            }
        }

        /// <summary>
        /// Active means that it has connected and joined that queues that it needs
        /// </summary>
        public bool IsActive { get { return _isActive && _hubConnection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected; } }

        public bool IsStopped { get { return _isStopped; } }

        /// <summary>
        /// A missing hub URL throws here, while errors inside SetupConnection are swallowed and are
        /// only logged when Debug is on.
        /// </summary>
        public SignalHubConnection(ConfigSettings configSettings)
        {
            if (String.IsNullOrEmpty(configSettings.SignalHubUrl))
                throw new ApplicationException("Missing SignalHubUrl setting - check agent.xml");

            _configSettings = configSettings;
            _triggers = new Dictionary<string, ITriggerInstance>();

            SetupConnection();
        }

        private void SetupConnection()
        {
            try
            {
                // Recovery calls this repeatedly, so the previous connection is stopped before it
                // is replaced. The new proxy gets fresh handlers, and Start attaches StateChanged
                // to the new connection.
                if (_hubConnection != null)
                    _hubConnection.Stop();

                _hubConnection = new HubConnection(_configSettings.SignalHubUrl);
                _hubProxy = _hubConnection.CreateHubProxy("SignalHub");

                _hubProxy.On<string, string, string>("Signal", (data, origin, deliveryTag) =>
                {
                    // ContinueWith runs whether the previous message's task completed or faulted,
                    // so an exception in one ProcessEvent does not block later messages.
                    _events = _events.ContinueWith(t => ProcessEvent(data, origin, deliveryTag));
                });

                _hubProxy.On<string, string, string, string, string>("RequestReply", (data, origin, deliveryTag, replyTo, correlationId) =>
                {
                    _events = _events.ContinueWith(t => ProcessEvent(data, origin, deliveryTag, replyTo, correlationId));
                });

                // Errors are logged at once instead of being queued behind message processing.
                _hubProxy.On<string>("Error", (errorData) =>
                {
                    ProcessError(errorData);
                });
            }
            catch (Exception ex)
            {
                if (_configSettings.Debug) { _configSettings.Log(string.Format("Signal hub connection could not setup due to: {0}", ex.Message)); };
            }
        }

        /// <summary>
        /// The first registration for an id wins and a later one with the same id is ignored.
        /// Triggers must be enlisted before Start, because their names are sent only when
        /// subscribing.
        /// </summary>
        public void EnlistTrigger(string triggerId, ITriggerInstance triggerInstance)
        {
            if (!_triggers.ContainsKey(triggerId))
                _triggers.Add(triggerId, triggerInstance);
        }

        public bool Start()
        {
            // Only one keepalive thread runs. When Start is called from a recovery loop, the
            // thread is still alive, so no second one is created.
            if (_keepAliveThread == null || !_keepAliveThread.IsAlive)
            {
                _keepAliveThread = new Thread(new ThreadStart(() => { KeepAlive(); }));
                _keepAliveThread.Start();
            }

            // This happens only when the constructor's SetupConnection threw before assigning a
            // connection.
            if (_hubConnection == null)
            {
                _isFailed = true;
                return false;
            }

            // Wait returns false if the connect-and-subscribe continuation has not finished within
            // SIGNAL_TIMEOUT_SECONDS. That only sets the failed flag; the state check further down
            // decides the outcome.
            if (!_hubConnection.Start(new LongPollingTransport()).ContinueWith(task =>
            {
                // Cleared on every attempt so that queue names from an earlier subscription cannot
                // make this attempt look active.
                _queueNames = "";
                if (task.IsFaulted)
                {
                    _isFailed = true;
                    if (_configSettings.Debug) { _configSettings.Log(string.Format("Signal hub connection could not be started due to: {0}", task.Exception.GetBaseException())); };
                }
                else
                {
                    try
                    {
                        if (_configSettings.Debug) { _configSettings.Log(string.Format("Signal hub connected with connectionid \"{0}\" on transport \"{1}\"", _hubConnection.ConnectionId, _hubConnection.Transport)); }
                        // Sends the API key, username, password and the signal list to the hub.
                        // The string it returns becomes _queueNames.
                        if (!_hubProxy.Invoke<string>("SubscribeToQueues", _configSettings.ApiKey, _configSettings.ApiUsername, _configSettings.ApiPassword, this.SignalNamesWithTTL)
                            .ContinueWith(hubMethod =>
                            {
                                if (hubMethod.IsFaulted)
                                {
                                    _isFailed = true;
                                    if (_configSettings.Debug) { _configSettings.Log(string.Format("Signal hub connection could not subscribe to queues due to: {0}", hubMethod.Exception.GetBaseException())); };
                                }
                                else
                                    _queueNames = hubMethod.Result;
                            })
                            .Wait(SIGNAL_TIMEOUT_SECONDS * 1000)
                            )
                        {
                            _isFailed = true;
                            if (_configSettings.Debug) { _configSettings.Log("Signal hub connection timed out when sending SubscribeToQueue"); };
                        }
                    }
                    catch
                    {
                        _isFailed = true;
                    }
                }
            })
            .Wait(SIGNAL_TIMEOUT_SECONDS * 1000)
            )
            {
                _isFailed = true;
                if (_configSettings.Debug) { _configSettings.Log("Signal hub connection timed out when connecting"); };
            }

            // Being active requires both a Connected state and a non-empty subscription result. If
            // _isFailed is set here, from an earlier failure or from this attempt, success is
            // logged as a reconnect.
            if (_hubConnection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected && !string.IsNullOrEmpty(_queueNames))
            {
                if (_isFailed)
                    _configSettings.Log("Signal hub connection reconnected");

                _isActive = true;
                // Clearing _isFailed is what ends the retry loops in StateChanged and KeepAlive.
                _isFailed = false;
                _isInRecovery = false;
            }
            else
            {
                _isActive = false;
                _isFailed = true;
            }

            // Removing before adding keeps a single subscription even though Start runs many
            // times. On a freshly created connection the removal does nothing.
            _hubConnection.StateChanged -= new Action<Microsoft.AspNet.SignalR.Client.StateChange>(_hubConnection_StateChanged);
            _hubConnection.StateChanged += new Action<Microsoft.AspNet.SignalR.Client.StateChange>(_hubConnection_StateChanged);

            return _isActive;
        }

        /// <summary>
        /// Runs on a Disconnected event. It loops on the calling thread, retrying every
        /// RETRY_SECONDS, until Start succeeds or Stop is called. _isInRecovery stops both this
        /// handler and KeepAlive from starting a second loop.
        /// </summary>
        private void _hubConnection_StateChanged(Microsoft.AspNet.SignalR.Client.StateChange stateChange)
        {
            if (this.IsStopped)
                return;

            if (_configSettings.Debug && !_isInRecovery) { _configSettings.Log(string.Format("Signal hub connection changed state from \"{0}\" to \"{1}\"", stateChange.OldState, stateChange.NewState)); };
            if (stateChange.NewState == Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected && !_isInRecovery)
            {
                _isFailed = true;
                _isInRecovery = true;
                _configSettings.Log(string.Format("Signal hub connection has disconnected and will attempt to reconnect every {0} seconds...", RETRY_SECONDS));

                // Each pass waits RETRY_SECONDS, rebuilds the connection and calls Start. The loop
                // ends once Start clears _isFailed.
                while (_isFailed)
                {
                    if (_configSettings.Debug) { _configSettings.Log(string.Format("[{0}] Signal hub connection is trying to recover in StateChanged...", DateTime.Now)); }
                    Thread.Sleep(RETRY_SECONDS * 1000);
                    // A Stop during the wait ends the loop, so a later Start can recover again.
                    if (this.IsStopped) { _isInRecovery = false; break; }
                    SetupConnection();
                    this.Start();
                }
            }
        }

        /// <summary>
        /// Sets _isStopped first so the Disconnected event raised by Stop does not start recovery,
        /// and a recovery loop waiting to retry ends instead.
        /// </summary>
        public void Stop()
        {
            _isStopped = true;
            _isActive = false;
            if (_hubConnection != null)
                _hubConnection.Stop();

            if (_keepAliveThread != null)
                _keepAliveThread.Abort();
        }

        private void ProcessEvent(string data, string origin, string deliveryTag, string replyTo = null, string correlationId = null)
        {
            // Messages that arrive while the connection is inactive or recovering are returned
            // without an Ack or a DelayMessage call.
            if (!this.IsActive || _isInRecovery)
                return;

            if (string.IsNullOrEmpty(origin) || !origin.Contains(":"))
                return;

            // The trigger name is the second colon-separated segment: "queue:orders" gives
            // "orders", and "a:b:c" gives "b".
            string name = origin.Split(':')[1];

            if (_triggers.ContainsKey(name))
            {
                if (!_triggers[name].IsActive)
                    return;

                // The message data must be a JSON object of string values. ReplyTo and
                // CorrelationId are added only for RequestReply messages that carry them.
                Dictionary<string, string> parameters = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
                if (!string.IsNullOrEmpty(replyTo))
                    parameters.Add("ReplyTo", replyTo);
                if (!string.IsNullOrEmpty(correlationId))
                    parameters.Add("CorrelationId", correlationId);

                if (_triggers[name].Fire(parameters))
                {
                    try
                    {
                        // Invoke is not awaited, and any exception it throws synchronously is
                        // swallowed, so the message counts as handled.
                        _hubProxy.Invoke("Ack", origin, deliveryTag);
                    }
                    catch
                    {

                    }
                }
                else
                {
                    try
                    {
                        SignalTrigger trigger = _triggers[name] as SignalTrigger;
                        // A RetryDelay of -1 means the message is acknowledged and dropped after a
                        // failed fire.
                        if (trigger.RetryDelay == -1)
                        {
                            _hubProxy.Invoke("Ack", origin, deliveryTag);
                            return;
                        }

                        // The delay is RetryDelay when that is at least 10000 ms, otherwise 60000
                        // ms. For example, 5000 gives 60000, 15000 gives 15000 and 0 gives 60000.
                        int delayMilliseconds = 60000;
                        if (trigger.RetryDelay >= 10000)
                            delayMilliseconds = trigger.RetryDelay;

                        // The original JSON data is sent back, not the parameters with the added
                        // reply fields.
                        _hubProxy.Invoke("DelayMessage", _configSettings.ApiKey, _configSettings.ApiUsername, _configSettings.ApiPassword, origin, deliveryTag, data, delayMilliseconds);
                    }
                    catch
                    {

                    }
                }
            }
        }

        private void ProcessError(string errorData)
        {
            _configSettings.Log(errorData);
        }

        /// <summary>
        /// Wakes every KEEPALIVE_SECONDS and pings with the subscribed queue names. A false reply,
        /// a fault or an exception marks the link failed and starts the retry loop, as does a Start
        /// that failed. A ping timeout is only logged.
        /// </summary>
        private void KeepAlive()
        {
            while (true)
            {
                Thread.Sleep(KEEPALIVE_SECONDS * 1000);

                // Before the first Start, when the connection is neither active nor failed, a
                // cycle does nothing.
                if (this.IsActive || _isFailed)
                {
                    if (!_isFailed)
                    {
                        // With no queue names no ping is sent, and _isFailed keeps its current
                        // value.
                        if (!string.IsNullOrEmpty(_queueNames))
                        {
                            try
                            {
                                if (!_hubProxy.Invoke<bool>("Ping", _queueNames)
                                .ContinueWith(hubMethod =>
                                {
                                    if (hubMethod.IsFaulted)
                                        _isFailed = true;
                                    else
                                    {
                                        if (hubMethod.Result)
                                            _isFailed = false;
                                        else
                                            _isFailed = true;
                                    }
                                })
                                .Wait(SIGNAL_TIMEOUT_SECONDS * 1000)
                                )
                                {
                                    if (_configSettings.Debug) { _configSettings.Log("Signal hub connection timed out when sending Ping"); };
                                }
                            }
                            catch
                            {
                                _isFailed = true;
                            }
                        }
                    }

                    if (_isFailed)
                    {
                        if (!_isInRecovery)
                        {
                            _isInRecovery = true;
                            _configSettings.Log(string.Format("Signal hub connection has disconnected and will attempt to reconnect every {0} seconds...", RETRY_SECONDS));

                            // This loop runs on the keepalive thread, so no pings are sent while
                            // it retries. It ends once Start clears _isFailed.
                            while (_isFailed)
                            {
                                if (_configSettings.Debug) { _configSettings.Log(string.Format("[{0}] Signal hub connection is trying to recover in KeepAlive...", DateTime.Now)); }
                                Thread.Sleep(RETRY_SECONDS * 1000);
                                SetupConnection();
                                this.Start();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the connection is active and the call finished within the timeout
        /// without faulting. The hub's bool result is not examined, so a reply of false still
        /// returns true.
        /// </summary>
        public bool Invoke(string method, params object[] args)
        {
            if (!IsActive)
            {
                if (_configSettings.Debug) { _configSettings.Log(string.Format("[{0}] Signal hub was not active when performing Invoke {1}", DateTime.Now, method)); };
                return false;
            }

            bool invokeFailed = false;
            if (!_hubProxy.Invoke<bool>(method, args)
                .ContinueWith(hubMethod =>
                {
                    if (hubMethod.IsFaulted)
                        invokeFailed = true;
                })
                .Wait(SIGNAL_TIMEOUT_SECONDS * 1000) | invokeFailed)
            {
                return false;
            }
            return true;
        }
    }
}
