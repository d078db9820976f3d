using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Torvonix.MessageBus.Client;
using Torvonix.MessageBus.Client.Configs;
using Torvonix.MessageBus.Client.messages;
using Torvonix.MessageBus.Interfaces;
using Torvonix.MessageBus.Messages;
using WebSocket4Net;
using Newtonsoft.Json;

namespace Torvonix.MessageBus
{
    /// <summary>
    /// The Message Bus Connection object
    /// </summary>
    public class Connection : IConnection
    {
        #region Fields
        /// <summary>
        /// During a failover the new socket goes here, and the socket being left moves to
        /// _oldWebSocket until its Closed event completes the failover.
        /// </summary>
        WebSocket _webSocket = null;
        WebSocket _oldWebSocket = null;
        /// <summary>
        /// Guards the pending lists, the failing-over flag and the socket swap, so sends and
        /// received messages are not lost while sockets change.
        /// </summary>
        object _lockObject = new object();
        /// <summary>
        /// Cleared by Stop. Every reconnect path checks it before opening another socket.
        /// </summary>
        private bool _isToContinue = true;
        private List<ClientMessage> _pendingMessagesToSend = new List<ClientMessage>();
        /// <summary>
        /// Keyed by message id, so a message that arrives on both sockets during failover is
        /// replayed only once.
        /// </summary>
        private Dictionary<string, Envelope> _pendingMessagesToReceive = new Dictionary<string, Envelope>();
        bool _isConnected;
        private bool _isFailingOver;
        private GatewayConfig[] _gatewayAddresses;
        /// <summary>
        /// Index of the gateway that the next non-balanced connect will use. It wraps to 0 after
        /// the last entry.
        /// </summary>
        private int _gatewayAddressesCurrentPosition;
        private string _gatewayCurrentAddress;
        /// <summary>
        /// Delay in seconds before a reconnect. It is 0 after a successful open and becomes
        /// ReconnectInterval after a full pass through the gateway list.
        /// </summary>
        private int _retryInterval;
        private string _oldGatewayAddress;
        private string _loadBalancerAddress;
        internal TransportConfig Config { get; set; }

        #endregion Fields

        /// <summary>
        /// Connection Disconnected event handler
        /// </summary>
        public delegate void DisconnectHandler();

        /// <summary>
        /// Event called when the transport disconnects from the message bus
        /// </summary>
        public event DisconnectHandler Disconnected;

        /// <summary>
        /// Connection Connected event handler
        /// </summary>
        public delegate void ConnectHandler();

        /// <summary>
        /// Event called when the transport connects to the message bus
        /// </summary>
        public event ConnectHandler Connected;

        /// <summary>
        /// Gets whether the transport is connected. Raises the Connected or Disconnected event when it changes
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            private set
            {
                // The events fire only on a real change, so setting the same value again raises
                // nothing.
                if (value != _isConnected)
                {
                    _isConnected = value;
                    if (value)
                        OnConnect();
                    else
                        OnDisconnect();
                }
            }
        }

        /// <summary>
        /// Event occurs when the messagebus server disconnects
        /// </summary>
        public void OnDisconnect()
        {
            //call the disconnected event handlers
            if (Disconnected != null)
            {
                Disconnected();
            }
        }

        /// <summary>
        /// Event occurs when the transport connects to the messagebus server
        /// </summary>
        internal void OnConnect()
        {
            //call the connected event handlers
            if (Connected != null)
            {
                Connected();
            }
        }

        /// <summary>
        /// Exception handler Event called when an error occurs
        /// </summary>
        public delegate void ExceptionHandler(string message);

        /// <summary>
        /// Exception event handler.
        /// </summary>
        /// <param name="message">The exception message</param> 
        public void OnException(string message)
        {
            //calls the Exception event handlers
            if (Exception != null)
            {
                Exception(message);
            }
        }

        public delegate void InformationMessageHandler(string message);

        /// <summary>
        /// InformationMessage event handler.
        /// </summary>
        /// <param name="message">The information message</param> 
        public void OnInformationMessage(string message)
        {
            //calls the Information event handlers
            if (InformationMessage != null)
            {
                InformationMessage(message);
            }
        }

        /// <summary>
        /// Occurs when an information message is raised
        /// </summary>
        public event InformationMessageHandler InformationMessage;

        /// <summary>
        /// Occurs when an exception occurs
        /// </summary>
        public event ExceptionHandler Exception;
        /// <summary>
        /// Interval between reconnect
        /// </summary>
        public int ReconnectInterval { get; set; }

        /// <summary>
        /// Starts the connection to the message bus server
        /// </summary>
        /// <exception cref="Exception"></exception>
        public void Start()
        {
            if (Config.UseLoadBalancing)
            {
                if (Config.LoadBalancerConfig == null)
                {
                    throw new Exception("Transport.Config.LoadBalancerConfig cannot be null if UseLoadBalancing is True");
                }
                //bulding the lb address with protocol, address and port
                var protocol = Config.LoadBalancerConfig.EnableSsl ? "https" : "http";
                _loadBalancerAddress = string.Format("{0}://{1}:{2}/{3}/api", protocol, Config.LoadBalancerConfig.Address, Config.LoadBalancerConfig.Port, Config.LoadBalancerConfig.UrlSuffix ?? string.Empty);
                _loadBalancerAddress = _loadBalancerAddress.Replace("//api", "/api");
            }
            else
            {
                if (Config.GatewaysConfig == null || Config.GatewaysConfig.Count == 0)
                {
                    throw new Exception("Transport.Config.GatewaysConfig cannot be null or empty if UseLoadBalancing is False");
                }

                // Copied into an array, so later changes to the config list do not shift the
                // rotation.
                _gatewayAddresses = Config.GatewaysConfig.ToArray();
            }

            // Set again here so that Start works after a previous Stop.
            _isToContinue = true;

            //the transport can run in any thread beacause it stays connected all the time.
            Task task = new Task(() =>
            {
               
                try
                {
                 
                    Connect();
                }
                catch (Exception e)
                {
                    //invoke external exception event handler
                    OnException(e.Message);
                    // _retryInterval is in seconds, hence the factor of 1000.
                    Thread.Sleep(_retryInterval * 1000);
                    Connect();
                }
            });
            task.Start();
        }

        /// <summary>
        /// Round robin over the configured gateways. With 3 gateways and position 2, it returns the
        /// third entry, resets the position to 0 and sets the retry delay to ReconnectInterval. The
        /// first pass through the list therefore retries without waiting, and later passes wait.
        /// </summary>
        private GatewayConfig GetNextGateway()
        {
            //Get the next Gateway
            GatewayConfig gatewayConfiguration = _gatewayAddresses[_gatewayAddressesCurrentPosition];
            _gatewayAddressesCurrentPosition++;
            if (_gatewayAddressesCurrentPosition >= _gatewayAddresses.Length)
            {
                //reset addresses position when the list is gone 
                _gatewayAddressesCurrentPosition = 0;
                // do not regonnect immediatelly (glip)
                _retryInterval = ReconnectInterval;

            }
            return gatewayConfiguration;
        }

        private LoadBalancingGateway GetLoadBalancingTable()
        {
            // The current tick count makes every request URL distinct.
            string finalAddress = string.Format("{0}/gateways?date={1}&type=lessconnections", _loadBalancerAddress, DateTime.Now.Ticks);
            if (_isFailingOver)
            {
                // During failover the address being left is added to the query, Base64-encoded
                // from UTF-8.
                finalAddress = string.Format("{0}&failover={1}", finalAddress, this.Base64Encode(_gatewayCurrentAddress));
            }
            Uri uri = new Uri(finalAddress);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            LoadBalancingGateway gateway = null;
            // Turns the asynchronous request into a blocking call. The event is set in finally, so
            // the wait also ends when the request or the parsing throws.
            var mrse = new ManualResetEvent(false);
            request.BeginGetResponse((ar) =>
            {
                try
                {
                    using (var response = (HttpWebResponse)request.EndGetResponse(ar))
                    using (var reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        var resultString = reader.ReadToEnd();
                        gateway = JsonConvert.DeserializeObject<LoadBalancingGateway>(resultString);
                    }
                }
                catch (Exception e)
                {
                    this.OnException(e.Message);
                }
                finally
                {
                    mrse.Set();
                }
            }, request);

            mrse.WaitOne();

            // Null when the request or deserialization failed. The error has already been raised
            // through the Exception event.
            return gateway;
        }

        private string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plainText));
        }

        private void Connect()
        {            
            // Remembers the address being left, so a failover that picks the same gateway can be
            // detected below.
            if (_isFailingOver)
            {
                _oldGatewayAddress = _gatewayCurrentAddress;
            }

            if (Config.UseLoadBalancing)
            {
                LoadBalancingGateway balanced = GetLoadBalancingTable();
                // With no usable gateway, no socket is opened. A pool thread retries every 3
                // seconds until Stop clears _isToContinue.
                if (balanced == null || string.IsNullOrEmpty(balanced.Id))
                {
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
                        if (this._isToContinue)
                        {
                            Thread.Sleep(3000);
                            this.Connect();
                        }
                    });
                    return;
                }
                // Address preference is the external address (only when configured), then the
                // internal address, then the balancer's Id.
                if (Config.UseGatewayExternalAddress && !string.IsNullOrEmpty(balanced.ExternalAddress))
                {
                    this._gatewayCurrentAddress = balanced.ExternalAddress;
                }
                else if (!string.IsNullOrEmpty(balanced.InternalAddress))
                {
                    this._gatewayCurrentAddress = balanced.InternalAddress;
                }
                else
                {
                    this._gatewayCurrentAddress = balanced.Id;
                }
            }
            else
            {
                //get the next gateway to conenct
                GatewayConfig gateway = GetNextGateway();
                if (Config.UseGatewayExternalAddress && !string.IsNullOrEmpty(gateway.ExternalAddress))
                {
                    this._gatewayCurrentAddress = gateway.ExternalAddress;
                }
                else if (!string.IsNullOrEmpty(gateway.InternalAddress))
                {
                    this._gatewayCurrentAddress = gateway.InternalAddress;
                }
                else
                {
                    //bulding the websocket address with protocol, address and port
                    var protocol = gateway.EnableSsl ? "wss" : "ws";
                    var address = string.Format("{0}://{1}:{2}", protocol, gateway.Address, gateway.Port);
                    this._gatewayCurrentAddress = address;
                }
            }

            // Landing on the same gateway abandons the failover. FinishFailover flushes queued
            // sends on the current socket and clears the flag. If still connected, the current
            // socket is kept. Otherwise a normal, non-failover connection is opened.
            if (_isFailingOver && _gatewayCurrentAddress == _oldGatewayAddress)
            {
                this.OnException("Failover interrupted: cannot failover to the same gateway!");
                this.FinishFailover();
                if (this.IsConnected)
                {
                    return;
                }
            }

            ClientInfo info = new ClientInfo();
            // The cast requires this connection to be a Transport, or it throws
            // InvalidCastException.
            info.TransportId = ((Transport)this).Id;
            info.Application = Config.ApplicationName;
            info.TenantName = Config.TenantName;
            info.SecurityToken = Config.SecurityToken;
            info.IsFailover = _isFailingOver;
            info.UserName = Config.UserName;
            // The current subscriptions travel with every connect, including reconnects and
            // failovers.
            info.Subscriptions = ((Transport)this).m_simpleSubscriptions.GetSubscriptions();
            // The session header is ClientInfo as JSON, UTF-8 encoded, then Base64.
            var sessionBase64 = this.Base64Encode(JsonConvert.SerializeObject(info));           
            //list with addresses in header, add any address relevant for intranet and extranet 

            var headers = new List<KeyValuePair<string, string>>();
            headers.Add(new KeyValuePair<string, string>("session", sessionBase64));
            // Keeps the live socket open. Its Closed event later completes the failover.
            if (this._isFailingOver && this._webSocket != null)
            {
                this._oldWebSocket = this._webSocket;
            }
            //create newWebSocket WebSocket
            this._webSocket = new WebSocket(this._gatewayCurrentAddress, "", null, headers, "", "",WebSocketVersion.None);
            // Disables Nagle's algorithm, so small messages are sent at once.
            this._webSocket.NoDelay = true;
            //event when communication open 
            this._webSocket.Opened += new EventHandler(Websocket_Opened);
            //event when communication close 
            //WebSocket Closed handler
            this._webSocket.Closed += new EventHandler(WebSocket_Closed);
            //WebSocket message handler
            this._webSocket.MessageReceived += new System.EventHandler<MessageReceivedEventArgs>(WebSocket_MessageReceived);
            //WebSocket error handler
            this._webSocket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(_webSocket_Error);
            //start the websocket communication
            this._webSocket.Open();
        }

        private void _webSocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            this.OnException(e.Exception.Message);
        }

        private void WebSocket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                // A failover envelope starts a switch to another gateway instead of being
                // delivered.
                Envelope message = JsonConvert.DeserializeObject< Envelope>(e.Message);

                //if the gateway started a failover and this clien should reconnect to another gateway
                if (message.Failover)
                {
                    Failover();
                }
                else
                {
                    ParseMessage(message);
                }
            }
            catch (Exception ex)
            {   
                //invoke external exception event handler
                this.OnException(ex.Message);
            }
        }

        /// <summary>
        /// Order matters: queued sends go out on the new socket first, then messages buffered
        /// during failover are replayed, and only then is the flag cleared. All of this runs under
        /// the lock, so SendData cannot send directly in between.
        /// </summary>
        private void FinishFailover()
        {
            //lock to protect pendingMessagesToSend
            lock (this._lockObject)
            {
                //send messages that where ordere while failover
                if (this._pendingMessagesToSend.Count > 0)
                {
                    foreach (var data in this._pendingMessagesToSend)
                    {
                        this._webSocket.Send(JsonConvert.SerializeObject(data));
                    }
                    this._pendingMessagesToSend.Clear();
                }

                //get all the messages that was received while failing over
                foreach (var message in this._pendingMessagesToReceive.Values)
                {
                    //re-invoke client calbacks and Invoke client BroadCast event
                    this.OnMbMessage(message.DeserializedMessage, message.MatchedSubjects);
                }

                this._pendingMessagesToReceive.Clear();
                this._isFailingOver = false;
                this._oldWebSocket = null;
            }
        }

        private void WebSocket_Closed(object sender, EventArgs e)
        {
            // The old socket closing is what ends a failover. No reconnect follows.
            if (_isFailingOver && _oldWebSocket != null && _oldWebSocket.Equals(sender))
            {
                FinishFailover();
                return; //nothing else to do
            }
            //lock due to pending messages to send if not connected
            lock (this._lockObject)
            {                
                //while failing over the old websocket still holds the connection
                if (!_isFailingOver) this.IsConnected = false;
                // The closed socket is disposed and dropped, so Connect below starts from a fresh
                // one.
                this._webSocket.Dispose();
                this._webSocket = null;                
            }

            // The reconnect runs on the thread raising Closed, after waiting _retryInterval
            // seconds.
            if (_isToContinue)
            {
                //try reconnect
                Thread.Sleep(_retryInterval * 1000);
                Connect();
            }
        }

        private void Websocket_Opened(object sender, EventArgs e)
        {            
            //protect lock if websocketopen comes from failover
            lock (this._lockObject)
            {
                //if this is not a failover connection open event. If this is failover connection open event the Finsih Failover should be called later
                if (!this._isFailingOver)
                {
                    this.IsConnected = true;

                    //send any message that was ordered while not connected
                    if (this._pendingMessagesToSend.Count > 0)
                    {
                        foreach (var data in this._pendingMessagesToSend)
                        {
                            this._webSocket.Send(JsonConvert.SerializeObject(data));
                        }
                        this._pendingMessagesToSend.Clear();
                    }
                }
            }
            // A successful open resets the delay, so the next drop reconnects immediately.
            this._retryInterval = 0;
        }

        /// <summary>
        /// Starts a switch to another gateway while the current socket stays open. The checks and
        /// the flag are set under one lock, so only one failover can start at a time.
        /// </summary>
        internal void Failover()
        {
            //lock to protect m_isFailingOver
            lock (_lockObject)
            {
                if (_isFailingOver)
                {
                    this.OnException("Already failing over");
                    return;
                }
                //cannot failover if there is only 1 gateway in the list
                if (!Config.UseLoadBalancing && _gatewayAddresses.Length < 2)
                {
                    OnException("Cannot failover when using only 1 gateway.");
                    return;
                }
                if (!this.IsConnected)
                {
                    this.OnException("Transport is not connected.");
                    return;
                }
                _isFailingOver = true;
                Connect();                
            }
        }

        private void ParseMessage(Envelope envelope)
        {
            try
            {
                MbMessage message = JsonConvert.DeserializeObject<MbMessage>(envelope.Message);
                //lock so that a failover that finishes meanwhile cannot drop the message
                lock (this._lockObject)
                if (!_isFailingOver)
                {
                    //Invoke client BroadCast event
                    OnMbMessage(message, envelope.MatchedSubjects);
                }
                else
                {
                    //store the message that was received while failing over 
                    envelope.DeserializedMessage = message;
                    //lock to protect pendingMessagesToReceive
                    lock (this._lockObject)
                    {
                        // The same message id is stored only once. Dictionary.Add would throw on a
                        // duplicate.
                        if (!this._pendingMessagesToReceive.ContainsKey(message.Id))
                        {
                            this._pendingMessagesToReceive.Add(message.Id, envelope);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnException(ex.Message);
            }
        }

        /// <summary>
        /// Clears _isToContinue before closing, so the Closed handler does not reconnect.
        /// </summary>
        public void Stop()
        {
            //prevent the gateway to restart the connection
            lock (this._lockObject)
            {
                this._isToContinue = false;
                if (this._webSocket != null)
                {
                //prevent the gateway to restart the connection
                this._isToContinue = false;
                this._webSocket.Close();
                }
            }
        }

        internal void PublishMessage(ClientMessage message)
        {           
            //Send it to the WebSocket Server
            this.SendData(message);
        }

        internal void SendData(ClientMessage data)
        {
            //lock to protect this._pendingMessagesToSend if not connected
            lock (_lockObject)
            {
                //if it is not connected or it is failingover store the the messages in pendingMessagesToSend
                if (this.IsConnected && !_isFailingOver)
                {
                    _webSocket.Send(JsonConvert.SerializeObject(data));
                }
                else
                {
                    //store pending messages in a list to send when the connection opens
                    this._pendingMessagesToSend.Add(data);
                }
            }
        }
        /// <summary>
        /// Occurs when a new message is received
        /// </summary>
        public event EventHandler<MbMessageEventArgs> MbMessageEvent;

        /// <summary>
        /// Occurs whn a new message is received
        /// </summary>
        /// <param name="message">The MbMessage message</param>
        /// <param name="groups">The Message group</param>
        private void OnMbMessage(MbMessage message, string[] groups)
        {
            //call the MbMessage event handlers
            if (MbMessageEvent != null)
            {
                // Called from ParseMessage and FinishFailover while _lockObject is held, so
                // handlers run under that lock.
                MbMessageEvent(this, new MbMessageEventArgs(message, groups));
            }
        }
    }
}
