/*
 * Frames messages for the wire as the ASCII name, a zero byte, then the payload, and hands the
 * packet to a subclass SendMessage overload. Incoming raw packets are split back into name and
 * payload; module-connect messages go to HandleModuleConnectMessage, and any other name passing
 * the allowed-namespace filter goes to MessageSystem.ProcessMessage. Packets that cannot be parsed
 * are written to the "security" log scope as a hex dump. Concrete clients come from
 * InstantiateClient, chosen by DefaultNetworkEngine.
 */
using CoreUtil;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MessageCore
{
    /// <summary>
    /// A RemotMessageProcessor is a Message Factory. It handles the networking interface of
    /// serializing and deserializing a message and respecting the message send and receive rate caps.
    /// </summary>
    public class RemoteMessageProcessor : MessageProcessor
    {
        /// <summary>
        /// Read by InstantiateClient; changing it affects every client created afterwards.
        /// </summary>
        public static NetworkEngine DefaultNetworkEngine = NetworkEngine.Lidgren;

        public enum ConnectionState
        {
            DISCONNECTED,
            CONNECTING,
            CONNECTED,
            CONNECT_FAILED,
            RECONNECT_WAIT
        }

        /// <summary>
        /// A single empty namespace, which MatchesNamespace treats as matching every message name.
        /// </summary>
        public static readonly string[] AllNamespaces = new string[] { "" };
        private string[] allowedNamespaces;

        public static RemoteMessageProcessor InstantiateClient(MessageSystem _messageSystem,
                                                                string _identifier,
                                                                string _hostName,
                                                                int _port,
                                                                bool _autoReconnect,
                                                                int _messagePerSecondCap,
                                                                string[] _allowedNamespaces)
        {
            // Only Lidgren is handled; any other engine value falls through to the exception.
            switch (DefaultNetworkEngine)
            {
                case NetworkEngine.Lidgren:
                    return LidgrenMessageClient.Instantiate(_messageSystem,
                                                            _identifier,
                                                            _hostName,
                                                            _port,
                                                            _autoReconnect,
                                                            _messagePerSecondCap,
                                                            _allowedNamespaces);
            }
            throw new ShardsException("Unsupported network engine");
        }

        public RemoteMessageProcessor(MessageSystem _messageSystem,
                                        string _identifier,
                                        int _messagePerSecondCap,
                                        string[] _allowedNamespaces,
                                        string _logScopeName)
            : base(_messageSystem, _identifier, _messagePerSecondCap, _logScopeName)
        {
            allowedNamespaces = _allowedNamespaces;
        }

        /// <summary>
        /// The base reports CONNECTED; the members below that throw must be overridden by any
        /// subclass that reaches them.
        /// </summary>
        public virtual ConnectionState CurConnectionState { get { return ConnectionState.CONNECTED; } }

        public virtual void NamespaceRegistered(String _namespace) { throw new Exception("Abstract function"); }
        public virtual void DisconnectRemoteModule(string _sessionId, string _moduleName) { }
        protected virtual void HandleModuleConnectMessage(string _sessionId, ModuleConnectMessage _message) { }
        protected virtual void SendMessage(string _sessionId, byte[] _data, int _length, int _channel = 0, MessageProcessingOptions _options = MessageProcessingOptions.Default) { throw new Exception("Abstract function"); }
        /// <summary>
        /// Null by default, which makes MessageSystem.GetIPAddressForSession move on to the next
        /// processor.
        /// </summary>
        public virtual string GetClientIPAddress(string _sessionId) { return null; }

        /// <summary>
        /// The namespace list is copied out of the module's thread-safe list before serializing,
        /// and releaseBuffer is true, so the serialized buffer returns to the pool once framed.
        /// </summary>
        protected void SendModuleConnect(string _sessionId, string _moduleName, MessageModule _module)
        {
            List<string> registeredNamespaces;
            _module.RegisteredNamespaces.CopyTo(out registeredNamespaces);
            ModuleConnectMessage message = new ModuleConnectMessage();
            message.ModuleName = _moduleName;
            message.RegisteredNamespaces = registeredNamespaces;
            SendMessage(_sessionId,
                        new CoreMessage()
                        {
                            MessageName = ModuleConnectMessage.MessageName,
                            Data = messageSystem.SerializeMessage(message)
                        }, 0, MessageProcessingOptions.Default, true);
        }

        protected void SendMessage(CoreMessage _message, int _channel = 0, MessageProcessingOptions _options = MessageProcessingOptions.Default, bool releaseBuffer = true)
        {
            SendMessage("", _message, _channel, _options, releaseBuffer);
        }

        protected virtual void SendMessage(string _sessionId, CoreMessage _message, int _channel = 0, MessageProcessingOptions _options = MessageProcessingOptions.Default, bool releaseBuffer = true)
        {
            //Packet structure:
            //name (ascii)
            //0 - indicates name terminator
            //data

            int nameLength = _message.MessageName.Length;
            // Example: name "A.B" with 10 data bytes gives 14 bytes: name at 0 to 2, terminator at
            // 3, payload at 4 to 13.
            int packetSize = _message.Data.Count + nameLength + 1;
            // The pooled array is usually longer than packetSize, so the real size travels with it
            // to the byte-level SendMessage.
            byte[] packet = messageSystem.GetByteBufferForSize(packetSize);
            Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(_message.MessageName), 0, packet, 0, nameLength);
            packet[nameLength] = 0; // name terminator
            Buffer.BlockCopy(_message.Data.Array, _message.Data.Offset, packet, nameLength + 1, _message.Data.Count);

            // The payload array is released only after it has been copied into packet, since the
            // pool may hand it out again; arrays of non-tier length are left as they are.
            if (releaseBuffer && messageSystem.ReleaseByteBufferToPool(_message.Data.Array))
            {
                _message = null;
            }

            SendMessage(_sessionId, packet, packetSize, _channel, _options);
        }

        protected void ProcessRemoteMessage(string _sessionId, byte[] _data)
        {
            string MessageName;
            ArraySegment<byte> Data;
            try
            {
                // ParseMessage throws when no zero byte exists, because its scan runs past the end
                // of the array; such packets are logged and dropped.
                Data = ParseMessage(out MessageName, ref _data);
            }
            catch (Exception)
            {
                using (new DebugLogScope("security"))
                {
                    //[DateTime(Timestamp),String(service name and instance/build identifier/GUID),String(remoteip),String(type of bad packet),String(description of packet)]

                    DateTime _springStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // Whole seconds since the Unix epoch.
                    Int64 ts = Convert.ToInt64(((DateTime.UtcNow.ToUniversalTime() - _springStart).TotalSeconds));

                    // Two hex characters per byte, so the capacity is twice the packet length.
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(_data.Length * 2);
                    foreach (byte b in _data)
                    {
                        sb.AppendFormat("{0:x2}", b);
                    }

                    // A JSON-shaped record holding the client IP, timestamp, type "badpacket" and
                    // the hex dump with the packet length.
                    string contents = string.Format("{{\"region\":\"{0}\",\"character\":\"{1}\",\"characterid\":{2},\"userid\":\"{3}\",\"ip\":\"{4}\",\"ts\":{5},\"type\":\"{6}\",\"message\":\"{7}\"}}"
                        , "N/A"
                        , "N/A"
                        , "N/A"
                        , "N/A"
                        , GetClientIPAddress(_sessionId)
                        , ts
                        , "badpacket"
                        , "PacketData Of " + sb.ToString() + " received.. size " + _data.Length);

                    ShardEngineDebug.DebugLog(TraceEventType.Information, contents);
                }
                return;
            }

            // Stats count every parsed packet, including module-connect messages and names later
            // rejected. Module-connect messages are handled by the processor itself whatever
            // allowedNamespaces holds; other names reach the message system only if they match
            // allowedNamespaces.
            statsModule.AddIncomingMessage(MessageName, Data.Count);
            // Update any module connection messages locally
            if (MessageName == ModuleConnectMessage.MessageName)
            {
                // The payload segment still points into the received array.
                ModuleConnectMessage message = messageSystem.DeserializeData<ModuleConnectMessage>(Data);
                HandleModuleConnectMessage(_sessionId, message);
            }
            else if (MessageSystem.MatchesNamespace(MessageName, allowedNamespaces))
            {
                //Queue up a message for the local message system
                messageSystem.ProcessMessage(_sessionId, new CoreMessage()
                {
                    MessageName = MessageName,
                    Data = Data
                });
            }
        }

        /// <summary>
        /// Scans for the first zero byte and returns the rest of the array as a segment without
        /// copying. Example: bytes 'A','B',0,7,9 give name "AB" and a segment with offset 3 and
        /// count 2; "AB" followed by 0 alone gives an empty segment.
        /// </summary>
        protected ArraySegment<byte> ParseMessage(out string _messageName, ref byte[] _data)
        {
            // find range of characters
            int count = 0;
            while (_data[count] != 0) // find terminator
            {
                count++;
            }

            _messageName = System.Text.Encoding.ASCII.GetString(_data.Take(count).ToArray());
            count++; // skip terminator

            return new ArraySegment<byte>(_data, count, _data.Length - count);
        }

        /// <summary>
        /// The same update instance is enqueued to every registered module, so all queues share one
        /// object.
        /// </summary>
        protected void QueueModuleConnectionUpdate(ModuleConnectionUpdate connectionUpdate)
        {
            for (int i = 0; i < messageSystem.RegisteredModules.Count; ++i)
            {
                messageSystem.RegisteredModules[i].Value.ModuleConnectionUpdates.Enqueue(connectionUpdate);
            }
        }
    }
}
