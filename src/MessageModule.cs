/*
 * Buffers inbound messages and peer connect/disconnect packets in thread-safe queues, then drains
 * them on demand and sends each message to the one handler registered for its payload name. Each
 * ProcessMessages call handles peer packets before messages, so the subclass connect/disconnect
 * hooks see membership changes before the messages queued with them.
 */
using System;
using System.Collections.Generic;
using CoreUtil;

public class MessageModule {
    /// <summary>
    /// Keyed by payload name and holds at most one handler per name.
    /// </summary>
    protected Dictionary<string, Action<InboundMessage>> HandlerMap = new Dictionary<string, Action<InboundMessage>>();
    protected MessageSystem HostEngine;
    protected string ModuleName;
    protected string EndpointAddress;

    protected ThreadSafeQueue<InboundMessage> MessageQueue = new ThreadSafeQueue<InboundMessage>();
    protected ThreadSafeList<string> PeerList = new ThreadSafeList<string>();
    protected ThreadSafeDictionary<string, bool> TopicFlags = new ThreadSafeDictionary<string, bool>();

    protected ThreadSafeQueue<MessageHandler> PacketQueue = new ThreadSafeQueue<MessageHandler>();
    public ThreadShutdownState ShutdownState = new ThreadShutdownState();
    public ThreadSafeQueue<MessageHandler> Packets => PacketQueue;
    public string Endpoint {
        get {
            return EndpointAddress;
        }

        set {
            EndpointAddress = value;
        }
    }

    public ThreadSafeQueue<InboundMessage> Messages => MessageQueue;

    public ThreadSafeDictionary<string, bool> Topics => TopicFlags;

    public ThreadSafeList<string> Peers => PeerList;

    public MessageSystem Engine => HostEngine;

    public string ModuleId => ModuleName;

    public MessageModule(MessageSystem engine, string moduleName, List<string> peers) {
        HostEngine = engine;
        ModuleName = moduleName;
        PeerList.AddRange(peers);
    }

    /// <summary>
    /// Throws on a duplicate name before anything is added, so neither the map nor the topic flags
    /// change.
    /// </summary>
    public void RegisterHandler(string messageName, Action<InboundMessage> handler, bool isTopic = false) {
        if (this.HandlerMap.ContainsKey(messageName)) {
            throw new Exception("Message module only supports one handler per message");
        }

        this.HandlerMap.Add(messageName, handler);

        if (isTopic) {
            this.TopicFlags.AddIfNotExist(messageName, true);
        }
    }

    /// <summary>
    /// Returns how many messages had a handler; a message with no handler is still dequeued and
    /// dropped. For example, three queued messages with one unknown name return 2.
    /// </summary>
    public virtual int ProcessMessages() {
        MessageHandler packet = default;
        while (this.PacketQueue.TryDequeue(out packet)) {
            // An IsAdd packet goes to OnModuleConnect; any other packet goes to
            // OnModuleDisconnect.
            if (packet.IsAdd) {

                this.OnModuleConnect(packet.Source, packet.ModuleId);
            } else {
                this.OnModuleDisconnect(packet.Source, packet.ModuleId);
            }

        }

        int processed = 0;
        InboundMessage message = default;
        while (this.MessageQueue.TryDequeue(out message)) {
            if (this.HandlerMap.ContainsKey(message.Payload.Name)) {
                this.HandlerMap[message.Payload.Name](message);
                processed++;
            }
        }
        return processed;
    }

    /// <summary>
    /// Empty by default; subclasses override this and OnModuleDisconnect to react to peers.
    /// </summary>
    protected virtual void OnModuleConnect(string peerId, string moduleName) {
    }

    protected virtual void OnModuleDisconnect(string peerId, string moduleName) {
    }
}
