/*
 * Connects to one remote server over Lidgren and relays messages between it and the local message
 * system. Instantiate builds the client, which starts connecting at once, and registers it as a
 * processor. The base thread loop then calls ProcessMessages repeatedly: it drains network events,
 * moves connect, disconnect and reconnect through connectionState, and sends queued global
 * payloads to the server when a remote module has registered the payload's namespace. Outgoing
 * bytes are encrypted and salted with a key built in the constructor, and incoming data is
 * desalted and decrypted with the same key before ProcessRemoteMessage sees it.
 */
using CoreUtil;
using Lidgren.Network;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MessageCore;

	/// <summary>
	/// The server connection always uses the empty string as its session id: module announcements,
	/// incoming data and remote module disconnects all go through "".
	/// </summary>
	public class LidgrenMessageClient : MessageClient {
		/// <summary>
		/// Delay between a lost connection and the next attempt. OnDisconnect adds it to the
		/// current time, and ProcessMessages retries once that time has passed.
		/// </summary>
		internal static readonly TimeSpan reconnectDelay = TimeSpan.FromSeconds(5);

		private NetClient					lidgrenClient;
		
		/// <summary>
		/// In OnDisconnect this chooses between scheduling a retry at reconnectTime and shutting
		/// the worker down.
		/// </summary>
		private bool						autoReconnect;
		private DateTime					reconnectTime;

        /// <summary>
        /// hostname and port are kept so ProcessMessages can call Connect again on reconnect.
        /// serverId is the processor identifier and only appears in the disconnect log.
        /// </summary>
        private String                      serverId;
        private String                      hostname;
        private int                         port;

        private NamespaceComparer           nameComparer = new NamespaceComparer();
		/// <summary>
		/// Modules the server has announced, each with its namespaces. ProcessMessages sends a
		/// global payload only when one of these lists contains its name under nameComparer.
		/// </summary>
		private List<RemoteModule>			remoteModules = new List<RemoteModule>();
        /// <summary>
        /// Starts as CONNECTING and becomes CONNECTED in OnConnect. OnDisconnect sets
        /// RECONNECT_WAIT or DISCONNECTED, a due retry sets CONNECTING again, and dropping the last
        /// remote module sets DISCONNECTED.
        /// </summary>
        private ConnectionState             connectionState;

        /// <summary>
        /// The same key serves both directions: SendMessage encrypts with it and OnData decrypts
        /// with it. It is built once in the constructor.
        /// </summary>
        private byte[] key;

        #region Public Interface
        /// <summary>
        /// Builds the client under the current debug log scope, then registers it with the message
        /// system under _identifier so the system can route messages to it.
        /// </summary>
        public static LidgrenMessageClient Instantiate(MessageSystem _messageSystem,
                                                       string _identifier,
                                                       string _hostName,
                                                       int _port,
                                                       bool _autoReconnect,
                                                       int _messagePerSecondCap,
                                                       string[] _allowedNamespaces)
        {
            LidgrenMessageClient messageProcessor = new LidgrenMessageClient(_messageSystem,
                                                                             _identifier,
                                                                             _hostName,
                                                                             _port,
                                                                             _autoReconnect,
                                                                             _messagePerSecondCap,
                                                                             _allowedNamespaces,
                                                                             ShardEngineDebug.GetCurrentScope());
            _messageSystem.AddMessageProcessor(_identifier, messageProcessor);
          

            return messageProcessor;
        }

        public override ConnectionState CurrentState {
			get {
				return connectionState;
			}
		}

        #endregion

        private LidgrenMessageClient(MessageSystem _messageSystem,
                                     string _identifier,
                                     string _hostName,
                                     int _port,
                                     bool _autoReconnect,
                                     int _messagePerSecondCap,
                                     string[] _allowedNamespaces,
                                     string _logScopeName) : base(_messageSystem,
                                                                  _identifier,
                                                                  _messagePerSecondCap,
                                                                  _allowedNamespaces,
                                                                  _logScopeName)
		{
			using (new DebugLogScope(_logScopeName))
			{
				autoReconnect = _autoReconnect;

                serverId = _identifier;
                hostname = _hostName;
                port = _port;

                // Connect below only starts the handshake. The state becomes CONNECTED when
                // ProcessMessages later reads the Connected status.
                connectionState = ConnectionState.CONNECTING;

                // XOR of two ASCII byte strings made from the two key strings joined in opposite
                // orders.
                key = Encryptor.exclusiveOR(System.Text.Encoding.ASCII.GetBytes(Encryptor.key + Decryptor.key), System.Text.Encoding.ASCII.GetBytes(Decryptor.key + Encryptor.key));

                // Lidgren only connects peers that share an application identifier, so the server
                // must use this string too. The client pings every second and drops the connection
                // after 10 seconds without a response.
                NetPeerConfiguration config = new NetPeerConfiguration("ShardsEngine");
                config.PingInterval = 1.0f;
                config.ConnectionTimeout = 10.0F;

                lidgrenClient = new NetClient(config);
				lidgrenClient.Start();

				// Returns at once; the outcome arrives later as a StatusChanged message.
				lidgrenClient.Connect(_hostName, _port);
			}
		}

		/// <summary>
		/// Records a module the server announced, copying its namespaces into a list, and queues an
		/// add update so local modules learn of it.
		/// </summary>
		protected override void HandleModuleConnectMessage(string _sessionId, ModuleConnectMessage _message) {
			ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[LidgrenMessageClient] Remote module connected:  " + _message.Identifier);

			remoteModules.Add(new RemoteModule(){
				SessionId = _sessionId,
				ModuleName = _message.Identifier,
				RegisteredNamespaces = _message.Items.ToList()
			});

			QueueModuleConnectionUpdate(new MessageHandler()
				{
					Source = _sessionId,
					ModuleId = _message.Identifier,
					IsAdd = true
				}
			);
		}
		#region Thread Management

		/// <summary>
		/// The base ThreadProc calls this once after its loop ends.
		/// </summary>
		public override void OnShutdown() {
			ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[LidgrenMessageClient::ThreadProc] Beginning shutdown");

            lidgrenClient.Shutdown("");

			ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[LidgrenMessageClient::ThreadProc] Shutdown complete");
		}

		/// <summary>
		/// One pass of the worker loop. It first drains every pending Lidgren message, then either
		/// starts a due reconnect or sends up to messageCap global payloads. It returns false once
		/// shutdown is requested, which ends ThreadProc.
		/// </summary>
		protected override bool ProcessMessages(int messageCap, out int messagesProcessed)
		{
			messagesProcessed = 0;

			NetIncomingMessage msg;
			string msgString;

			// ReadMessage returns null when nothing is pending, so this loop drains the inbox
			// without blocking. Data messages are not limited by messageCap, but they still count
			// in messagesProcessed.
			while ((msg = lidgrenClient.ReadMessage()) != null)
			{
				switch (msg.MessageType)
				{
					case NetIncomingMessageType.DebugMessage:
						msgString = msg.ReadString();
						ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[Network][Client:" + WorkerName + "] " + msgString);
						break;
					case NetIncomingMessageType.ErrorMessage:
						msgString = msg.ReadString();
						ShardEngineDebug.DebugLog(TraceEventType.Error, "[Network][Client:" + WorkerName + "] " + msgString);
						break;
					case NetIncomingMessageType.WarningMessage:
						msgString = msg.ReadString();
						ShardEngineDebug.DebugLog(TraceEventType.Warning, "[Network][Client:" + WorkerName + "] " + msgString);
						break;
					case NetIncomingMessageType.VerboseDebugMessage:
						msgString = msg.ReadString();
						ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[Network][Client:" + WorkerName + "] " + msgString);
						break;
					case NetIncomingMessageType.StatusChanged:
						// A status change carries the new NetConnectionStatus as a byte followed
						// by a reason string, and they must be read in that order.
						byte status = msg.ReadByte();

						msgString = msg.ReadString();
						ShardEngineDebug.DebugLog(TraceEventType.Information, "[Network][Client:" + WorkerName + "] Status Changed: " + msgString);

						if (status == (byte)NetConnectionStatus.Connected)
						{
							OnConnect();
						}
						if (status == (byte)NetConnectionStatus.Disconnected)
						{
							OnDisconnect();
						}
						break;
					case NetIncomingMessageType.Data:
						messagesProcessed++;
						OnData(msg.ReadBytes(msg.LengthBytes));

						break;
					default:
						ShardEngineDebug.DebugLog(TraceEventType.Error, "[Network] Unhandled type: " + msg.MessageType + " " + msg.LengthBytes + " bytes " + msg.DeliveryMethod + "|" + msg.SequenceChannel);
						break;
				}
				// Returns the message to Lidgren's pool, so msg must not be used after this.
				lidgrenClient.Recycle(msg);
			}

			// Example: a drop at time t sets reconnectTime to t plus 5 seconds. The first pass at
			// or after that time switches to CONNECTING and dials again; a failed attempt comes
			// back as Disconnected and starts the wait over.
			if (connectionState == ConnectionState.RECONNECT_WAIT && DateTime.Now >= reconnectTime)
			{
				connectionState = ConnectionState.CONNECTING;
				lidgrenClient.Connect(hostname, port);
			}
			else if(connectionState == ConnectionState.CONNECTED)
			{
				List<MessagePayload> toSendGlobal = new List<MessagePayload>();
				LogMessage message;
				// Only messages with no destinations, or with the empty string as first
				// destination, are collected, and only those lower messageCap.
				while (messageCap > 0 && MessageQueue.TryDequeue(out message))
				{
					//Gather messages with no sessions to send
					//First check if the namespaces are satisfied.. then send via "standard" means
					if (message.Destinations == null || message.Destinations[0] == "")
					{
						toSendGlobal.Add(message.Payload);
						messageCap--;
					}
				}

                // A payload is sent once for each remote module whose namespaces include its name.
                // Its buffer goes back to the pool only if at least one module matched.
                for (int i = 0; i < toSendGlobal.Count; i++)
                {
                    bool foundRemoteModule = false;
                    for (int j = 0; j < remoteModules.Count; j++)
                    {
                        if (remoteModules[j].RegisteredNamespaces.Contains(toSendGlobal[i].Name, nameComparer))
                        {
                            SendMessage(toSendGlobal[i], 0);
                            foundRemoteModule = true;
                        }
                    }

                    if (foundRemoteModule)
                    {
                        Config.ReleaseByteBufferToPool(toSendGlobal[i].Data.Array);
                    }
                    messagesProcessed++;
                }
            }

			return !ShutdownState.ShouldShutdown;
		}

		#endregion

		/// <summary>
		/// Encrypts and then salts _data in place, the reverse of OnData, and sends the first
		/// _length bytes to the server as ReliableOrdered on channel 0. The buffer is returned to
		/// the pool whether or not a server connection exists, so callers must not touch _data
		/// afterwards.
		/// </summary>
		protected override void SendMessage(string _sessionId, byte[] _data, int _length, int _channel = 0, DeliveryOptions _options = DeliveryOptions.Default)
        {
            Encryptor.SimpleEncrypt(_data, key);
            Encryptor.SimpleSalt(_data);
            NetConnection conn = lidgrenClient.ServerConnection;

            if (conn != null)
            {
                NetOutgoingMessage mbytes;
                mbytes = lidgrenClient.CreateMessage();
                mbytes.Write(_data, 0, _length);
                
                conn.SendMessage(mbytes, NetDeliveryMethod.ReliableOrdered, 0);
            }

            Config.ReleaseByteBufferToPool(_data);
        }

		/// <summary>
		/// Acts only for the server session, whose id is empty. A null _moduleName removes every
		/// remote module. The connection is closed only when something was removed and no module
		/// remains.
		/// </summary>
		public override void DisconnectRemoteModule(string _sessionId, string _moduleName) {
			if (_sessionId == "") {
				if (remoteModules.RemoveAll((RemoteModule module) => _moduleName == null || module.ModuleName == _moduleName) > 0 &&
					!remoteModules.Any())
				{
					lidgrenClient.Disconnect("");
					connectionState = ConnectionState.DISCONNECTED;
				}
			}
		}

		/// <summary>
		/// Reverses SendMessage's steps in place, in the opposite order, then hands the bytes to
		/// the base under the server's empty session id.
		/// </summary>
		private void OnData(byte[] _data)
        {
            Decryptor.SimpleDesalt(_data);
            Decryptor.SimpleDecrypt(_data, key);
            ProcessRemoteMessage("", _data);
        }

		/// <summary>
		/// Announces every local module to the server under the empty session id, so the server can
		/// register their namespaces.
		/// </summary>
		private void OnConnect()
		{
			connectionState = ConnectionState.CONNECTED;

			//Notify the server of our connection
			List<KeyValuePair<string, MessageModule>> modules = Config.ModuleSnapshot;
			for (int i = 0; i < modules.Count; i++)
			{
				SendModuleConnect("", modules[i].Key, modules[i].Value);
			}
		}

		
		/// <summary>
		/// Queues a removal for each remote module and forgets them all. With autoReconnect it
		/// schedules a retry after reconnectDelay; otherwise it sets ShouldShutdown, so the next
		/// ProcessMessages returns false.
		/// </summary>
		private void OnDisconnect()
        {
			ShardEngineDebug.DebugLog(TraceEventType.Error, "[LidgrenMessageClient::OnDisconnect][" + serverId + "]");

			connectionState = ConnectionState.DISCONNECTED;

			//Disconnect current remote modules
			remoteModules.ForEach((RemoteModule module) => HandleModuleDisconnected(module));
			remoteModules.Clear();

			if (autoReconnect) {
				reconnectTime = DateTime.Now + reconnectDelay;
				connectionState = ConnectionState.RECONNECT_WAIT;
			} else {
				//If this isn't an autoreconnect client..shutdown!
				connectionState = ConnectionState.DISCONNECTED;
				ShutdownState.ShouldShutdown = true;
			}
        }


		/// <summary>
		/// Queues a removal update for one module; no session is set on the update.
		/// </summary>
		private void HandleModuleDisconnected(RemoteModule _module) {
			ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[LidgrenMessageClient] Remote module disconnected:  " + _module.ModuleName);

			QueueModuleConnectionUpdate(new MessageHandler()
				{
					ModuleId = _module.ModuleName,
					IsAdd = false
				}
			);
		}
	}
