/*
 * Hub between message processors, which run transport threads, and message modules, which hold
 * application handlers. Outgoing objects are protobuf-serialized into pooled byte buffers and
 * queued to every processor; incoming messages from processors go through ProcessMessage, which
 * enqueues them to each module whose registered namespaces prefix-match the message name. Buffers
 * come from four size tiers, and a buffer taken with GetByteBufferForSize goes back through
 * ReleaseByteBufferToPool, matched by exact length. Shutdown stops every processor thread before
 * the pools are freed, and AddMessageProcessor recreates the pools when they are gone.
 */
using System.Diagnostics;
using System.Collections.Generic;

using System.Linq;
using CoreUtil;
using System;
using ProtoBuf;
using System.IO;
using System.Threading;

namespace MessageCore
{
    /// <summary>
    /// This is where the main message logic is performed
    /// - Message Processors are Message Producers and Receivers. They connect to remote
    ///    systems and send processed messages, unless they are testing processors, in
    ///    which case they can just produce and receive the messages locally
    ///    It is assumed there will only ever be one Message Processor per project, but
    ///    there is no limitation on how many may be running at one time
    /// - Message Modules are where the application specific code resides for Messages,
    ///    for instance, an item service or client, or a message client for a test utility.
    ///    You register a library with a list of MessageNamespaces to indicate which modules
    ///    should receive a message based on the names of the messages.  Modules can register
    ///    more than one namespace, and you can add as many modules to the library as you want
    /// </summary>
    public class MessageSystem
    {
        /// <summary>
        /// Capacities of the four buffer tiers; ReleaseByteBufferToPool identifies a buffer's tier
        /// only by an exact length match with one of these values.
        /// </summary>
        public const int BufferSizeSmall = 1024;
        public const int BufferSizeMedium = 8096;
        public const int BufferSizeLarge = 16192;
        public const int BufferSizeXLarge = 1048576;

        /// <summary>
        /// Stream pool used only by SerializeMessage to measure a message before copying it into a
        /// tier buffer; all five pools are null between DestroyPools and the next InitializePools.
        /// </summary>
        private CoreUtil.ShardPools.MemoryStreamPool SizingBufferPool = null;
        private CoreUtil.ShardPools.ByteBufferPool MessageBufferPoolSmall = null;
        private CoreUtil.ShardPools.ByteBufferPool MessageBufferPoolMedium = null;
        private CoreUtil.ShardPools.ByteBufferPool MessageBufferPoolLarge = null;
        private CoreUtil.ShardPools.ByteBufferPool MessageBufferPoolXLarge = null;

        /// <summary>
        /// Processors keyed by identifier, each running on its own thread started in
        /// AddMessageProcessor; the iterations below take this dictionary's read lock explicitly.
        /// </summary>
        private ThreadSafeDictionary<string, MessageProcessor> tsMessageProcessors = new ThreadSafeDictionary<string, MessageProcessor>();
        private ThreadSafeDictionary<string, MessageModule> tsMessageModules = new ThreadSafeDictionary<string, MessageModule>();

        /// <summary>
        /// Builds a new list on every read, so callers get a snapshot that later registrations do
        /// not change.
        /// </summary>
        public List<KeyValuePair<string, MessageModule>> RegisteredModules { get { return tsMessageModules.ToList(); } }
        /// <summary>
        /// Set only by the logging constructor; while false, Shutdown, SendMessage and
        /// ProcessMessage write nothing to the message log.
        /// </summary>
        private bool messageLogEnabled;
        private string processIdentifier;
        private string messageLogFileName = "Message.log";
        /// <summary>
        /// Keeps message-log writes from SendMessage and ProcessMessage, which can run on different
        /// threads, from interleaving.
        /// </summary>
        private object messageLogLock = new object();

        /// <summary>
        /// Pools are ready after construction and the message log stays off.
        /// </summary>
        public MessageSystem()
        {
            InitializePools();
        }

        /// <summary>
        /// Also registers a trace module named "messagelog." plus the process identifier, the same
        /// scope name every later message-log write opens.
        /// </summary>
        public MessageSystem(SourceLevels _debugLevel, string _logPath, string _processIdentifier)
        {
            InitializePools();

            messageLogEnabled = true;
            processIdentifier = _processIdentifier;

            ShardEngineDebug.AddTraceModule("messagelog." + _processIdentifier, CreateMessageLogTracer(_debugLevel, _logPath, _processIdentifier));
        }

        private void InitializePools()
        {
            SizingBufferPool = new CoreUtil.ShardPools.MemoryStreamPool("MessageSystemPacketsSizing", BufferSizeSmall, 4, 1);
            MessageBufferPoolSmall = new CoreUtil.ShardPools.ByteBufferPool("MessageSystemPacketsSmall", BufferSizeSmall, BufferSizeSmall, 256);
            MessageBufferPoolMedium = new CoreUtil.ShardPools.ByteBufferPool("MessageSystemPacketsMedium", BufferSizeMedium, 512, 128);
            MessageBufferPoolLarge = new CoreUtil.ShardPools.ByteBufferPool("MessageSystemPacketsLarge", BufferSizeLarge, 128, 32);
            MessageBufferPoolXLarge = new CoreUtil.ShardPools.ByteBufferPool("MessageSystemPacketsXLarge", BufferSizeXLarge, 2, 1);
        }

        /// <summary>
        /// The null check on the sizing pool covers all five because they are always created and
        /// freed together; a second call does nothing.
        /// </summary>
        private void DestroyPools()
        {
            if (SizingBufferPool != null)
            {
                SizingBufferPool.Free();
                SizingBufferPool = null;
                MessageBufferPoolSmall.Free();
                MessageBufferPoolSmall = null;
                MessageBufferPoolMedium.Free();
                MessageBufferPoolMedium = null;
                MessageBufferPoolLarge.Free();
                MessageBufferPoolLarge = null;
                MessageBufferPoolXLarge.Free();
                MessageBufferPoolXLarge = null;
            }
        }

        public void Shutdown()
        {
            if (messageLogEnabled)
            {
                using (new DebugLogScope("messagelog." + processIdentifier))
                {
                    ShardEngineDebug.DebugLog(TraceEventType.Information, "[Shutdown] ------------------------------------------------------");
                }
                ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[MessageSystem::Shutdown] Shutting down message system");
            }

            // Every processor is signalled first and then polled until all report completion; the
            // pools are destroyed only afterwards, so no processor thread is still using a buffer
            // when they are freed.
            tsMessageProcessors.ForEach(processor => { processor.Value.ShutdownState.ShouldShutdown = true; });
            // Polls every millisecond with no timeout, so this call returns only once each
            // processor sets ShutdownComplete.
            while (tsMessageProcessors.Any(item => { return item.Value.ShutdownState.ShutdownComplete == false; }))
            {
                Thread.Sleep(1);
            }
            tsMessageProcessors.Clear();
            tsMessageModules.Clear();
            DestroyPools();

            ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[MessageSystem::Shutdown] Shutdown complete");
        }

        public bool HasMessageProcessor(string _identifier)
        {
            return tsMessageProcessors.ContainsKey(_identifier);
        }

        /// <summary>
        /// Pools are recreated here when an earlier Shutdown destroyed them, so the system can be
        /// reused. A duplicate identifier only logs a warning: the existing processor stays, and
        /// the new handler's thread is never started.
        /// </summary>
        public void AddMessageProcessor(string _identifier, MessageProcessor _handler)
        {
            if (SizingBufferPool == null)
            {
                InitializePools();
            }

            if (HasMessageProcessor(_identifier))
            {
                ShardEngineDebug.DebugLog(TraceEventType.Warning, "[InternalMessageSystem] MessageProcessor already exists with identifier: " + _identifier);
                return;
            }

            tsMessageProcessors.AddIfNotExist(_identifier, _handler);

            // Each processor gets a dedicated highest-priority thread running its ThreadProc,
            // named after the identifier, e.g. "net" gives "netMessageProcessor".
            new Thread(new ThreadStart(_handler.ThreadProc))
            {
                Name = _identifier + "MessageProcessor",
                Priority = ThreadPriority.Highest,
            }.Start();
        }

        /// <summary>
        /// Blocks until the processor reports completion and then removes it; an unknown identifier
        /// is simply ignored.
        /// </summary>
        public void ShutdownMessageProcessor(string _identifier)
        {
            MessageProcessor processor = null;
            if (tsMessageProcessors.TryGet(_identifier, out processor))
            {
                processor.ShutdownState.ShouldShutdown = true;
                while (processor.ShutdownState.ShutdownComplete == false)
                {
                    Thread.Sleep(1);
                }
            }
            tsMessageProcessors.RemoveIfExist(_identifier);
        }

        /// <summary>
        /// Remote processors are asked in turn and the first non-null answer is kept, after which
        /// no further processor is asked. Other processor types are skipped, and null means no
        /// remote processor knew the session.
        /// </summary>
        public string GetIPAddressForSession(string _sessionId)
        {
            string foundIPAddress = null;

            try
            {
                tsMessageProcessors.EnterReadLock();

                Dictionary<string, MessageProcessor>.Enumerator msgProcessorEnumerator = tsMessageProcessors.GetEnumerator();
                while (msgProcessorEnumerator.MoveNext())
                {
                    RemoteMessageProcessor curRemoteMessageProcessor = msgProcessorEnumerator.Current.Value as RemoteMessageProcessor;
                    if (foundIPAddress == null && curRemoteMessageProcessor != null)
                    {
                        foundIPAddress = curRemoteMessageProcessor.GetClientIPAddress(_sessionId);
                    }
                }
            }
            finally
            {
                tsMessageProcessors.ExitReadLock();
            }
            
            return foundIPAddress;
        }

        /// <summary>
        /// Registration exchanges connect notices: every existing module learns of the new one, and
        /// the new one gets one notice per existing module. Both loops run before the add, so the
        /// new module never receives a notice about itself.
        /// </summary>
        public void RegisterModule(MessageModule _newModule)
        {
            // Every connection update about a local module therefore carries an empty session id.
            _newModule.LocalSessionId = "";

            tsMessageModules.ForEach((item) =>
            {
                item.Value.ModuleConnectionUpdates.Enqueue(new ModuleConnectionUpdate()
                {
                    SessionId = _newModule.LocalSessionId,
                    ModuleName = _newModule.ModuleName,
                    IsConnect = true
                });
            });

            tsMessageModules.ForEach((item) =>
            {
                _newModule.ModuleConnectionUpdates.Enqueue(new ModuleConnectionUpdate()
                {
                    SessionId = item.Value.LocalSessionId,
                    ModuleName = item.Key,
                    IsConnect = true
                });
            });

            tsMessageModules.AddIfNotExist(_newModule.ModuleName, _newModule);
        }

        /// <summary>
        /// The module is removed only after the loop, so if it was registered it also receives its
        /// own disconnect notice.
        /// </summary>
        public void UnregisterModule(MessageModule _module)
        {
            tsMessageModules.ForEach((item) =>
            {
                item.Value.ModuleConnectionUpdates.Enqueue(new ModuleConnectionUpdate()
                {
                    SessionId = _module.LocalSessionId,
                    ModuleName = _module.ModuleName,
                    IsConnect = false
                });
            });

            tsMessageModules.RemoveIfExist(_module.ModuleName);
        }

        public void SendMessage(OutgoingMessage _message)
        {
            SendMessage("", _message);
        }

        /// <summary>
        /// The same OutgoingMessage object is queued to every processor while the read lock is
        /// held; which sessions receive it is carried by its SessionIds field.
        /// </summary>
        public void SendMessage(string _sessionId, OutgoingMessage _message)
        {
            if (messageLogEnabled)
            {
                lock (messageLogLock)
                {
                    using (new DebugLogScope("messagelog." + processIdentifier))
                    {
                        ShardEngineDebug.DebugLog(TraceEventType.Information, "[Outgoing] " + _message.Message.MessageName + ", Size: " + _message.Message.Data.Count);
                    }
                }
            }
            tsMessageProcessors.EnterReadLock();
            try
            {
                Dictionary<string, MessageProcessor>.Enumerator ProcessorEnumerator = tsMessageProcessors.GetEnumerator();
                
                while (ProcessorEnumerator.MoveNext())
                {
                    ProcessorEnumerator.Current.Value.QueueMessage(_message);
                }
            }
            finally
            {
                tsMessageProcessors.ExitReadLock();
            }
        }

        /// <summary>
        /// Picks the smallest tier that fits, e.g. 2000 bytes gets a BufferSizeMedium buffer, so
        /// the array is usually longer than size and callers must track the real length. Sizes
        /// above BufferSizeXLarge get a fresh exact-size array that ReleaseByteBufferToPool will
        /// never accept.
        /// </summary>
        public byte[] GetByteBufferForSize(int size)
        {
            if (size <= BufferSizeSmall)
            {
                return MessageBufferPoolSmall.AcquireBuffer();
            }
            else if (size <= BufferSizeMedium)
            {
                return MessageBufferPoolMedium.AcquireBuffer();
            }
            else if (size <= BufferSizeLarge)
            {
                return MessageBufferPoolLarge.AcquireBuffer();
            }
            else if (size <= BufferSizeXLarge)
            {
                return MessageBufferPoolXLarge.AcquireBuffer();
            }
            else
            {
                return new byte[size];
            }
        }

        /// <summary>
        /// Returns false, leaving the buffer untouched, when its length matches no tier, such as an
        /// oversized array from GetByteBufferForSize.
        /// </summary>
        public bool ReleaseByteBufferToPool(byte[] buffer)
        {
            int bufferLength = buffer.Length;

            if (bufferLength == BufferSizeSmall)
            {
                MessageBufferPoolSmall.ReleaseBuffer(buffer);
                return true;
            }

            if (bufferLength == BufferSizeMedium)
            {
                MessageBufferPoolMedium.ReleaseBuffer(buffer);
                return true;
            }

            if (bufferLength == BufferSizeLarge)
            {
                MessageBufferPoolLarge.ReleaseBuffer(buffer);
                return true;
            }

            if (bufferLength == BufferSizeXLarge)
            {
                MessageBufferPoolXLarge.ReleaseBuffer(buffer);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Protobuf-net first writes into a pooled stream to learn the size, then the bytes are
        /// copied into a tier buffer of at least that size. Example: a 300-byte message comes back
        /// in a 1024-byte small buffer with Count 300. The caller owns that buffer until it is
        /// given back through ReleaseByteBufferToPool.
        /// </summary>
        public ArraySegment<byte> SerializeMessage(object _message)
        {
            MemoryStream msgStream = SizingBufferPool.AcquireStream();
            // Pooled streams are reused, so earlier content is discarded before writing.
            msgStream.SetLength(0);
            Serializer.Serialize(msgStream, _message);

            int length = (int)msgStream.Length;
            byte[] buffer = GetByteBufferForSize(length);

            // GetBuffer exposes the stream's backing array without a copy; only the first length
            // bytes are valid.
            Buffer.BlockCopy(msgStream.GetBuffer(), 0, buffer, 0, length);

            // The stream goes back only after the copy, because another caller may reuse its array
            // once it is returned.
            SizingBufferPool.ReleaseStream(msgStream);

            return new ArraySegment<byte>(buffer, 0, length);
        }

        public void SerializeAndSendMessage(string _messageName, object _message, int _channel = 0, MessageProcessingOptions _options = MessageProcessingOptions.Default)
        {
            SerializeAndSendMessage("", _messageName, _message, _channel, _options);
        }

        public void SerializeAndSendMessage(string _sessionId, string _messageName, object _message, int _channel = 0, MessageProcessingOptions _options = MessageProcessingOptions.Default)
        {
            List<string> sessionIds = new List<string>(1);
            sessionIds.Add(_sessionId);
            SerializeAndSendMessage(sessionIds, _messageName, _message, _channel, _options);
        }

        /// <summary>
        /// A null list is still sent, the same value SerializeAndBroadcastMessage uses; an empty
        /// list sends nothing and skips serialization.
        /// </summary>
        public void SerializeAndSendMessage(List<string> _sessionIds, string _messageName, object _message, int _channel = 0, MessageProcessingOptions _options = MessageProcessingOptions.Default)
        {
            if (_sessionIds == null || _sessionIds.Count > 0)
            {
                SendMessage(new OutgoingMessage()
                {
                    SessionIds = _sessionIds,
                    Message = new CoreMessage()
                    {
                        MessageName = _messageName,
                        Data = SerializeMessage(_message)
                    },
                    Channel = _channel,
                    Options = _options
                });
            }
        }

        public void SerializeAndBroadcastMessage(string _messageName, object _message, int _channel = 0, MessageProcessingOptions _options = MessageProcessingOptions.Default)
        {
            SendMessage(new OutgoingMessage()
            {
                SessionIds = null,
                Message = new CoreMessage()
                {
                    MessageName = _messageName,
                    Data = SerializeMessage(_message)
                },
                Channel = _channel,
                Options = _options
            });
        }

        /// <summary>
        /// Reads directly from the segment's array without copying it, so that array must not be
        /// released until deserialization returns.
        /// </summary>
        public T DeserializeData<T>(ArraySegment<byte> _data) where T : class
        {
            using (MemoryStream msgStream = new MemoryStream(_data.Array, _data.Offset, _data.Count, true))
            {
                return Serializer.Deserialize<T>(msgStream);
            }
        }

        /// <summary>
        /// Processes an incoming message from message processors
        /// </summary>
        /// <param name="_message">The message to process</param>
        /// <returns>True if the message was received, otherwise false</returns>
        public bool ProcessMessage(string _sessionId, CoreMessage _message, bool isLocal = false)
        {
            if (messageLogEnabled)
            {
                lock (messageLogLock)
                {
                    using (new DebugLogScope("messagelog." + processIdentifier))
                    {
                        ShardEngineDebug.DebugLog(TraceEventType.Information, "[Incoming] " + _message.MessageName + ", Size: " + _message.Data.Count);
                    }
                }
            }

            // Every module whose namespaces match gets the message queued; modules that also list
            // the exact name in ResponseMessages are counted, and a second one raises
            // MultipleResponseHandlersException after the earlier modules already hold the
            // message. The result is true when exactly one response handler was found and false
            // when none was.
            bool foundResponseHandler = false;
            tsMessageModules.EnterReadLock();

            try
            {
                Dictionary<string, MessageModule>.Enumerator ModuleEnumerator = tsMessageModules.GetEnumerator();
                
                while (ModuleEnumerator.MoveNext())
                {
                    if (QueueIfMatchesNamespace(_sessionId, _message, ModuleEnumerator.Current.Value, isLocal))
                    {
                        if (foundResponseHandler)
                        {
                            throw new MultipleResponseHandlersException("Message named " + _message.MessageName + " has more than one response handler");
                        }
                        foundResponseHandler = true;
                    }
                }
            }
            finally
            {
                tsMessageModules.ExitReadLock();
            }
            return foundResponseHandler;
        }

        /// <summary>
        /// Forwards the disconnect to every remote processor; other processor types are skipped.
        /// </summary>
        public void DisconnectModule(string _sessionId, string _moduleName)
        {
            try
            {
                tsMessageProcessors.EnterReadLock();

                Dictionary<string, MessageProcessor>.Enumerator msgProcessorEnumerator = tsMessageProcessors.GetEnumerator();
                while (msgProcessorEnumerator.MoveNext())
                {
                    RemoteMessageProcessor curRemoteMessageProcessor = msgProcessorEnumerator.Current.Value as RemoteMessageProcessor;
                    if (curRemoteMessageProcessor != null)
                    {
                        curRemoteMessageProcessor.DisconnectRemoteModule(_sessionId, _moduleName);
                    }
                }
            }
            finally
            {
                tsMessageProcessors.ExitReadLock();
            }
        }

        /// <summary>
        /// Determines whether the given message name matches the given module's namespace
        /// </summary>
        /// <param name="_message">The message whose name to search for</param>
        /// <param name="_messageModule">The module to search for namespace matches</param>
        /// <returns>Returns whether a response handler was tagged in this message's path</returns>
        private bool QueueIfMatchesNamespace(string _sessionId, CoreMessage _message, MessageModule _messageModule, bool _isLocal)
        {
            try
            {
                // The namespace read lock is held through both matching and enqueuing so the list
                // cannot change mid-check. The result is true only when the module accepts the
                // name and also lists that exact name as a response message.
                _messageModule.RegisteredNamespaces.EnterReadLock();

                List<string> internalMessageNamespaces = _messageModule.RegisteredNamespaces.GetInternalList();
                if (MatchesNamespace(_message.MessageName, internalMessageNamespaces))
                {
                    _messageModule.IncomingMessages.Enqueue(new IncomingMessage()
                    {
                        SessionId = _sessionId,
                        Message = _message,
                    });

                    return _messageModule.ResponseMessages.ContainsKey(_message.MessageName);
                }
            }
            finally
            {
                _messageModule.RegisteredNamespaces.ExitReadLock();
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive prefix test using the current culture, and an empty namespace matches
        /// every name. Example: "Item" matches "item.GetList" and also "ItemsUpdate", since no
        /// separator is required after the prefix.
        /// </summary>
        public static bool MatchesNamespace(string _messageName, IEnumerable<string> _messageNamespaces)
        {
            foreach (string nameSpace in _messageNamespaces)
            {
                if (nameSpace == "" || _messageName.StartsWith(nameSpace, true, null))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Single-namespace form; an empty namespace matches here too, because every string starts
        /// with "".
        /// </summary>
        public static bool MatchesNamespace(string _messageName, string _messageNamespace)
        {
            return _messageName.StartsWith(_messageNamespace, true, null);
        }

        /// <summary>
        /// Example: identifier "game" and path "logs" give a file "game.Message.log" combined with
        /// "logs", attached to trace module "messagelog.game" at the given level.
        /// </summary>
        private TraceModule CreateMessageLogTracer(SourceLevels _debugLevel, string _logPath, string _processIdentifier)
        {
            // Setup the per-process message log
            string logName = _processIdentifier + "." + messageLogFileName;

            TraceModule messageLog = new TraceModule("messagelog." + _processIdentifier);
            return messageLog.AddDebugLogFileListener(ShardsExtensionMethods.CombinePaths(_logPath, logName), _debugLevel);
        }
    }
}
