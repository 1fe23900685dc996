/*
 * Routes named, serialized messages between local message modules and network workers. Outgoing
 * objects are serialized with protobuf into buffers drawn from size-tiered pools, wrapped in a
 * LogMessage and queued on every registered worker. Each worker runs on its own thread. Incoming
 * payloads go through ProcessMessage, which queues them on each module whose namespace prefixes
 * match the name and rejects a name claimed by more than one module's topics. Callers own the
 * buffers they receive and hand them back through ReleaseByteBufferToPool. Shutdown flags every
 * worker, waits for each to finish, then clears both registries and frees the pools.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CoreUtil;
using CoreUtil.ShardPools;
using ProtoBuf;

public class MessageSystem
{
    /// <summary>
    /// Tier limits shared by GetByteBufferForSize, which picks a pool by size, and
    /// ReleaseByteBufferToPool, which matches a buffer to its pool by exact length.
    /// </summary>
    public const int SmallBufferSize = 1024;
    public const int MediumBufferSize = 8096;
    public const int LargeBufferSize = 16192;
    public const int XLargeBufferSize = 1048576;

    #region Members
    /// <summary>
    /// All pools are created together in InitializePools and nulled together in DestroyPools, so a
    /// null memoryStreamPool stands for all of them.
    /// </summary>
    MemoryStreamPool memoryStreamPool;
    ByteBufferPool byteBufferPoolSmall;
    ByteBufferPool byteBufferPoolMedium;
    ByteBufferPool byteBufferPoolLarge;
    ByteBufferPool byteBufferPoolXLarge;
    #endregion

    /// <summary>
    /// Network workers keyed by processor identifier; every outgoing message is queued on each of
    /// them.
    /// </summary>
    ThreadSafeDictionary<string, NetworkWorker> MessageProccessors = new ThreadSafeDictionary<string, NetworkWorker>();
    /// <summary>
    /// Local modules keyed by ModuleId; inbound payloads are matched against each module's
    /// namespace prefixes.
    /// </summary>
    ThreadSafeDictionary<string, MessageModule> RegisteredMessageModules = new ThreadSafeDictionary<string, MessageModule>();

    string MessageLogFileName = "Message.log";
    /// <summary>
    /// Set only by the tracing constructor; enables the per-message lines written in SendMessage
    /// and ProcessMessage.
    /// </summary>
    bool GlobalDebugLog;
    string LogIdentifier;
    /// <summary>
    /// Keeps each DebugLogScope and its log line together so concurrent senders and receivers do
    /// not interleave scopes.
    /// </summary>
    readonly object debugLogLock = new object();

    #region Constructors

    public MessageSystem()
    {
        InitializePools();
    }

    public MessageSystem(SourceLevels traceLevel, string logLocation, string traceName)
    {
        InitializePools();
        GlobalDebugLog = true;
        LogIdentifier = traceName;
        // The key "messagelog." + traceName is the same scope name that SendMessage,
        // ProcessMessage and Shutdown open, so their lines reach this module's file.
        CoreUtil.ShardEngineDebug.AddTraceModule("messagelog." + traceName, CreateMessageLogTracer(traceLevel, logLocation, traceName));
    }

    #endregion

    #region Initialize Functions

    private void InitializePools()
    {
        // Each pool's buffer size equals the matching tier constant, which ReleaseByteBufferToPool
        // relies on to return buffers by length.
        memoryStreamPool = new MemoryStreamPool("MessageSystemPacketsSizing", SmallBufferSize, 4, 1);
        byteBufferPoolSmall = new ByteBufferPool("MessageSystemPacketsSmall", SmallBufferSize, SmallBufferSize, 256);
        byteBufferPoolMedium = new ByteBufferPool("MessageSystemPacketsMedium", MediumBufferSize, 512, 128);
        byteBufferPoolLarge = new ByteBufferPool("MessageSystemPacketsLarge", LargeBufferSize, 128, 32);
        byteBufferPoolXLarge = new ByteBufferPool("MessageSystemPacketsXLarge", XLargeBufferSize, 2, 1);
    }

    #endregion

    #region Create Tracer Functions

    private TraceModule CreateMessageLogTracer(SourceLevels traceLevel, string logLocation, string traceName)
    {
        // For traceName "server" the file is "server.Message.log", combined with logLocation into
        // the listener's path.
        var messageLog = traceName + "." + MessageLogFileName;

        return new TraceModule("messagelog." + traceName)
            .AddDebugLogFileListener(ShardsExtensionMethods.CombinePaths(new string[] { logLocation, messageLog }), traceLevel);
    }

    #endregion

    #region Destroy Functions

    private void DestroyPools()
    {
        // One check covers every pool because they are always assigned and cleared as a group.
        if (memoryStreamPool != null)
        {
            memoryStreamPool.Free();
            memoryStreamPool = null;

            byteBufferPoolSmall.Free();
            byteBufferPoolSmall = null;

            byteBufferPoolMedium.Free();
            byteBufferPoolMedium = null;

            byteBufferPoolLarge.Free();
            byteBufferPoolLarge = null;

            byteBufferPoolXLarge.Free();
            byteBufferPoolXLarge = null;
        }
    }

    #endregion

    #region Get Functions

    public List<KeyValuePair<string, MessageModule>> ModuleSnapshot
    {
        get
        {
            // Builds a new list of the current pairs, so callers can iterate without holding the
            // dictionary's lock.
            return RegisteredMessageModules.ToList();
        }
    }

    public string GetIPAddressForSession(string sessionId)
    {
        string ipAddress = null;
        try
        {
            MessageProccessors.EnterReadLock();
            // The first client processor that returns a non-null address wins; later processors
            // are not asked. The result stays null when none knows the session.
            foreach (var p in MessageProccessors)
            {
                var clientProcessor = p.Value as MessageClient;

                if (ipAddress == null && clientProcessor != null)
                {
                    ipAddress = clientProcessor.GetClientIPAddress(sessionId);
                }
            }
        }
        finally
        {
            MessageProccessors.ExitReadLock();
        }

        return ipAddress;
    }

    #endregion

    #region Message Processor Functions

    public void AddMessageProcessor(string messageProcessorIdentifier, NetworkWorker messageProcessor)
    {
        // Pools are gone after Shutdown, so adding a processor afterwards recreates them first.
        if (memoryStreamPool == null)
        {
            InitializePools();
        }

        if (HasMessageProcessor(messageProcessorIdentifier))
        {
            CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Warning, "[InternalMessageSystem] MessageProcessor already exists with identifier: " + messageProcessorIdentifier);
            return;
        }

        // The worker gets its own highest-priority thread named from the identifier, e.g.
        // "gatewayMessageProcessor" for identifier "gateway"; it runs ThreadProc until its
        // shutdown state is flagged.
        MessageProccessors.AddIfNotExist(messageProcessorIdentifier, messageProcessor);
        new Thread(messageProcessor.ThreadProc)
        {
            Name = messageProcessorIdentifier + "MessageProcessor",
            Priority = ThreadPriority.Highest
        }.Start();
    }

    public void DisconnectModule(string sessionId, string moduleName)
    {
        try
        {
            MessageProccessors.EnterReadLock();
            // Every client processor is asked to disconnect, since the session may live on any of
            // them.
            foreach (var p in MessageProccessors)
            {
                var clientProcessor = p.Value as MessageClient;
                if (clientProcessor != null)
                {
                    clientProcessor.DisconnectRemoteModule(sessionId, moduleName);
                }
            }
        }
        finally
        {
            MessageProccessors.ExitReadLock();
        }
    }

    #endregion

    #region Registration Functions

    public void RegisterModule(MessageModule module)
    {
        // reset my set jic I was sent junk
        module.Endpoint = string.Empty;

        // Announce this module to every registered module
        RegisteredMessageModules.ForEach(p =>
        {
            // Runs before the new module is added, so it does not receive its own announcement.
            // Source carries the empty endpoint set above.
            p.Value.Packets.Enqueue(new MessageHandler
            {
                Source = module.Endpoint,
                ModuleId = module.ModuleId,
                IsAdd = true
            });
        });

        // Tell this module about every registered module
        RegisteredMessageModules.ForEach(p =>
        {
            // Gives the new module one add notice per existing module, with that module's endpoint
            // and key.
            module.Packets.Enqueue(new MessageHandler
            {
                Source = p.Value.Endpoint,
                ModuleId = p.Key,
                IsAdd = true
            });
        });

        // Added last so both announcement passes see only the previously registered modules.
        RegisteredMessageModules.AddIfNotExist(module.ModuleId, module);
    }

    public void UnregisterModule(MessageModule module)
    {
        // Tell the other modules to drop their references to this module
        RegisteredMessageModules.ForEach(p =>
        {
            // If the module is still registered it receives its own removal notice too, because
            // removal happens after this pass.
            p.Value.Packets.Enqueue(new MessageHandler
            {
                Source = module.Endpoint,
                ModuleId = module.ModuleId,
                IsAdd = false
            });
        });

        RegisteredMessageModules.RemoveIfExist(module.ModuleId);
    }

    #endregion

    #region Messaging Functions

    public void SendMessage(LogMessage networkMessage)
    {
        SendMessage("", networkMessage);
    }

    public void SendMessage(string message, LogMessage networkMessage)
    {
        if (GlobalDebugLog)
        {
            lock (debugLogLock)
            {
                using (new DebugLogScope("messagelog." + LogIdentifier))
                {
                    CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[Outgoing] " + networkMessage.Payload.Name + ", Size: " + networkMessage.Payload.Data.Count);
                }
            }
        }

        MessageProccessors.EnterReadLock();
        try
        {
            foreach (var p in MessageProccessors)
            {
                // The same LogMessage instance is queued on every worker; each decides from
                // Destinations what to deliver.
                p.Value.QueueMessage(networkMessage);
            }
        }
        finally
        {
            MessageProccessors.ExitReadLock();
        }
    }

    #endregion

    #region Serialize Functions

    public ArraySegment<byte> SerializeMessage(object body)
    {
        var ms = this.memoryStreamPool.AcquireStream();
        try
        {
            // A pooled stream may still hold the previous message, so it is emptied before
            // writing.
            ms.SetLength(0);

            Serializer.Serialize(ms, body);
            var count = (int)ms.Length;
            // The pooled buffer is usually longer than the data, so the returned segment carries
            // the real count. The caller owns the buffer and should return it with
            // ReleaseByteBufferToPool.
            var messageBuffer = GetByteBufferForSize(count);

            // GetBuffer exposes the stream's backing array without an extra copy; only the first
            // count bytes are valid.
            Buffer.BlockCopy(ms.GetBuffer(), 0, messageBuffer, 0, count);
            return new ArraySegment<byte>(messageBuffer, 0, count);
        }
        finally
        {
            // The stream goes back to its pool even when serialization throws.
            this.memoryStreamPool.ReleaseStream(ms);
        }
    }

    public byte[] GetByteBufferForSize(int size)
    {
        // Picks the smallest tier that fits: a 2000-byte message gets an 8096-byte medium buffer.
        // Past the XLarge limit, e.g. 2,000,000 bytes, an exact-size array is allocated and is not
        // pooled, so ReleaseByteBufferToPool later returns false for it.
        if (size <= SmallBufferSize)
        {
            return byteBufferPoolSmall.AcquireBuffer();
        }
        else if (size <= MediumBufferSize)
        {
            return byteBufferPoolMedium.AcquireBuffer();
        }
        else if (size <= LargeBufferSize)
        {
            return byteBufferPoolLarge.AcquireBuffer();
        }
        else if (size <= XLargeBufferSize)
        {
            return byteBufferPoolXLarge.AcquireBuffer();
        }

        return new byte[size];
    }

    #endregion

    #region Serialize and Send Message Functions

    public void SerializeAndSendMessage(string messageName, object messageBody, int messageType = 0, DeliveryOptions delivery = DeliveryOptions.Default)
    {
        // An empty destination still forms a one-element list, so the message is sent with
        // Destinations containing "".
        SerializeAndSendMessage("", messageName, messageBody, messageType, delivery);
    }

    public void SerializeAndSendMessage(string destination, string messageName, object messageBody, int messageType = 0, DeliveryOptions delivery = DeliveryOptions.Default)
    {
        SerializeAndSendMessage(new List<string>(1) { destination }, messageName, messageBody, messageType, delivery);
    }

    public void SerializeAndSendMessage(List<string> destinationIdList, string messageName, object messageBody, int messageType = 0, DeliveryOptions delivery = DeliveryOptions.Default)
    {
        // A null list is sent with null destinations; an empty list sends nothing and skips
        // serialization.
        if (destinationIdList == null || destinationIdList.Count > 0)
        {
            SendMessage(new LogMessage
            {
                Destinations = destinationIdList,
                Payload = new MessagePayload
                {
                    Name = messageName,
                    Data = SerializeMessage(messageBody)
                },
                MessageType = messageType,
                Delivery = delivery
            });
        }
    }

    #endregion

    #region Serialize and Broadcast Message Functions

    public void SerializeAndBroadcastMessage(string messageName, object messageBody, int messageType = 0, DeliveryOptions delivery = DeliveryOptions.Default)
    {
        SendMessage(new LogMessage
        {
            Destinations = null,
            Payload = new MessagePayload
            {
                Name = messageName,
                Data = SerializeMessage(messageBody)
            },
            MessageType = messageType,
            Delivery = delivery
        });
    }

    #endregion

    #region Deserialize Functions

    public T DeserializeData<T>(ArraySegment<byte> messageData) where T : class
    {
        // Reads the segment in place without copying; the buffer stays owned by the caller and is
        // not released here.
        using (var ms = new MemoryStream(messageData.Array, messageData.Offset, messageData.Count, true))
        {
            return Serializer.Deserialize<T>(ms);
        }
    }

    #endregion

    #region Release Functions

    /// <summary>
    /// Returns true if the buffer was released, false if the buffer is the wrong dimension and was dropped
    /// </summary>
    public bool ReleaseByteBufferToPool(byte[] messageBuffer)
    {
        // A buffer is accepted only when its length equals a tier size exactly. Segments from
        // SerializeMessage keep their pooled array, so those arrays match.
        if (messageBuffer.Length == SmallBufferSize)
        {
            byteBufferPoolSmall.ReleaseBuffer(messageBuffer);
            return true;
        }
        else if (messageBuffer.Length == MediumBufferSize)
        {
            byteBufferPoolMedium.ReleaseBuffer(messageBuffer);
            return true;
        }
        else if (messageBuffer.Length == LargeBufferSize)
        {
            byteBufferPoolLarge.ReleaseBuffer(messageBuffer);
            return true;
        }
        else if (messageBuffer.Length == XLargeBufferSize)
        {
            byteBufferPoolXLarge.ReleaseBuffer(messageBuffer);
            return true;
        }
        messageBuffer = null;
        return false;
    }

    #endregion

    #region Processing Loop Functions

    public bool ProcessMessage(string sessionId, MessagePayload networkMessage, bool forceDelivery = false)
    {
        if (GlobalDebugLog)
        {
            lock (debugLogLock)
            {
                using (new DebugLogScope("messagelog." + LogIdentifier))
                {
                    CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[Incoming] " + networkMessage.Name + ", Size: " + networkMessage.Data.Count);
                }
            }
        }

        // Counts modules that claim the name as a topic, not modules that queued it.
        var queued = false;
        RegisteredMessageModules.EnterReadLock();
        try
        {
            foreach (var m in RegisteredMessageModules)
            {
                // A namespace match queues the message on that module even when it has no topic by
                // that name. On a second topic claim the exception is thrown after that module has
                // already queued the message.
                if (QueueIfMatchesNamespace(sessionId, networkMessage, m.Value, forceDelivery))
                {
                    if (queued)
                        throw new MultipleResponseHandlersException("Message named " + networkMessage.Name + " has more than one response handler");
                    queued = true;
                }
            }
        }
        finally
        {
            RegisteredMessageModules.ExitReadLock();
        }

        return queued;
    }

    bool QueueIfMatchesNamespace(string source, MessagePayload networkMessage, MessageModule module, bool forceDelivery)
    {
        try
        {
            module.Peers.EnterReadLock();

            // Peers holds the module's namespace prefixes; the read lock is held while matching
            // and enqueuing.
            var namespaces = module.Peers.GetInternalList();

            if (MatchesNamespace(networkMessage.Name, namespaces))
            {
                module.Messages.Enqueue(new InboundMessage { Source = source, Payload = networkMessage });
                // A module claims the message only when its Topics hold the exact name; a bare
                // prefix match still receives it but does not count.
                return module.Topics.ContainsKey(networkMessage.Name);
            }
        }
        finally
        {
            module.Peers.ExitReadLock();
        }
        return false;
    }

    public static bool MatchesNamespace(string message, IEnumerable<string> namespaceList)
    {
        foreach (var ns in namespaceList)
        {
            // An empty prefix matches every name. Otherwise the prefix test ignores case and uses
            // the current culture: "Chat.Send" matches "chat".
            if (ns == "" || message.StartsWith(ns, true, null))
                return true;
        }
        return false;
    }

    public static bool MatchesNamespace(string message, string ns)
    {
        // Uses the same case-insensitive prefix test without the empty-entry case; an empty ns
        // still matches because any string starts with "".
        return message.StartsWith(ns, true, null);
    }

    #endregion

    #region Shutdown Functions

    public void Shutdown()
    {
        if (GlobalDebugLog)
        {
            using (new DebugLogScope("messagelog." + LogIdentifier))
            {
                CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[Shutdown] ------------------------------------------------------");
            }
            CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[MessageSystem::Shutdown] Shutting down message system");
        }

        // Every worker is flagged before any waiting, so they wind down in parallel instead of one
        // by one.
        MessageProccessors.ForEach(p => p.Value.ShutdownState.ShouldShutdown = true);

        // Spins in 1 ms sleeps until each worker reports completion; this returns only if every
        // worker does.
        while (MessageProccessors.Any(p => !p.Value.ShutdownState.ShutdownComplete))
        {
            Thread.Sleep(1);
        }
        MessageProccessors.Clear();
        RegisteredMessageModules.Clear();

        // Pools are freed last, after the workers have stopped.
        this.DestroyPools();
        CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[MessageSystem::Shutdown] Shutdown complete");
    }

    public void ShutdownMessageProcessor(string messageProcessorIdentifier)
    {
        NetworkWorker messageProccessor;
        // Blocks until this one worker reports completion. An unknown identifier skips the wait,
        // and the removal below does nothing.
        if (MessageProccessors.TryGet(messageProcessorIdentifier, out messageProccessor))
        {
            messageProccessor.ShutdownState.ShouldShutdown = true;
            while (!messageProccessor.ShutdownState.ShutdownComplete)
            {
                Thread.Sleep(1);
            }
        }

        MessageProccessors.RemoveIfExist(messageProcessorIdentifier);
    }

    #endregion

    #region Check Functions

    public bool HasMessageProcessor(string messageProcessorIdentifier)
    {
        return MessageProccessors.ContainsKey(messageProcessorIdentifier);
    }

    #endregion
}
