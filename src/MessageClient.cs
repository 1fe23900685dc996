/*
 * Base class for a message client. Outgoing frames are an ASCII type name, a zero byte, then the
 * payload, and incoming frames are parsed the same way. InstantiateClient picks the concrete class
 * from DefaultEngine. Subclasses supply the transport through the byte-array SendMessage overload
 * and override the connection hooks. Incoming data enters ProcessRemoteMessage: unparsable frames
 * are logged as hex under a security scope, module-connect frames go to
 * HandleModuleConnectMessage, and other frames are forwarded only when their type matches
 * AllowedNamespaces.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;

using CoreUtil;

public partial class MessageClient : NetworkWorker {
  public static NetworkBackend DefaultEngine = NetworkBackend.Lidgren;
  public static readonly string[] DefaultNamespaces = new string[] { "" };

  private string[] AllowedNamespaces;

  public MessageClient(MessageSystem messageSystem, string identifier, int messagePerSecondCap, string[] allowedNamespaces, string logScopeName)
    : base(messageSystem, identifier, messagePerSecondCap, logScopeName) {
    this.AllowedNamespaces = allowedNamespaces;
  }

  /// <summary>
  /// The base always reports CONNECTED; subclasses that track a real connection override this.
  /// </summary>
  public virtual ConnectionState CurrentState {
    get {
      return ConnectionState.CONNECTED;
    }
  }

  /// <summary>
  /// Only the Lidgren backend is handled; any other DefaultEngine value throws ShardsException.
  /// </summary>
  public static MessageClient InstantiateClient(MessageSystem messageSystem, string identifier, string hostName, int port, bool autoReconnect, int messagePerSecondCap, string[] allowedNamespaces) {
    if (DefaultEngine == NetworkBackend.Lidgren) {
      return LidgrenMessageClient.Instantiate(messageSystem, identifier, hostName, port, autoReconnect, messagePerSecondCap, allowedNamespaces);
    } else {
      throw new ShardsException("Unsupported network engine");
    }
  }

  /// <summary>
  /// Scans for the first zero byte. For bytes 'A','B',0,5,6 the type is "AB" and the segment has
  /// offset 3 and count 2. The segment shares the caller's array rather than copying it. An empty
  /// array, or one with no zero byte, indexes past the end and throws.
  /// </summary>
  protected ArraySegment<byte> ParseMessage(out string messageType, ref byte[] data) {
    int index = 0;
    for (; data[index] != 0; index++) {
    }
    messageType = Encoding.ASCII.GetString(data.Take(index).ToArray());
    index++;
    return new ArraySegment<byte>(data, index, data.Length - index);
  }

  protected void ProcessRemoteMessage(string sessionId, byte[] data) {
    string messageType;
    ArraySegment<byte> messageData;
    try {
      messageData = ParseMessage(out messageType, ref data);
    }
    catch (Exception) {
      // Builds a JSON-shaped record with the whole packet in hex, a Unix-seconds timestamp, the
      // sender's address and fixed "N/A" identity fields.
      using (new DebugLogScope("security")) {
        var timestampEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var currentEpochDate = Convert.ToInt64((DateTime.UtcNow.ToUniversalTime() - timestampEpoch).TotalSeconds);
        var hexStream = new StringBuilder(data.Length * 2);
        foreach (byte b in data)
        {
          hexStream.AppendFormat("{0:x2}", b);
        }
        string message = String.Format("{{\"region\":\"{0}\",\"character\":\"{1}\",\"characterid\":{2},\"userid\":\"{3}\",\"ip\":\"{4}\",\"ts\":{5},\"type\":\"{6}\",\"message\":\"{7}\"}}", "N/A", "N/A", "N/A", "N/A", GetClientIPAddress(sessionId), currentEpochDate, "badpacket", "PacketData Of " + hexStream.ToString() + " received.. size " + data.Length);
        ShardEngineDebug.DebugLog(TraceEventType.Information, message);
      }
      return;
    }
    // Counting happens before dispatch, so module-connect frames and frames dropped by the
    // namespace check are counted too.
    Pump.AddIncomingMessage(messageType, messageData.Count);
    if (messageType == ModuleConnectMessage.MessageTypeName) {
      ModuleConnectMessage remoteConnect = Config.DeserializeData<ModuleConnectMessage>(messageData);
      HandleModuleConnectMessage(sessionId, remoteConnect);
      return;
    }
    // Only types matching the allowed namespaces are forwarded. All others are dropped
    // silently after being counted.
    if (MessageSystem.MatchesNamespace(messageType, AllowedNamespaces)) {
      Config.ProcessMessage(sessionId, new MessagePayload() { Name = messageType, Data = messageData }, false);
    }
  }

  protected void SendModuleConnect(string clientGuid, string moduleName, MessageModule module) {
    List<string> peers;
    // The peers are copied into a new list for the message.
    module.Peers.CopyTo(out peers);
    ModuleConnectMessage connectMessage = new ModuleConnectMessage() { Identifier = moduleName, Items = peers };
    SendMessage(clientGuid, new MessagePayload() { Name = ModuleConnectMessage.MessageTypeName, Data = Config.SerializeMessage(connectMessage) }, 0, DeliveryOptions.Default, true);
  }

  protected void QueueModuleConnectionUpdate(MessageHandler update) {
    // The same handler instance is enqueued on every module in the current snapshot.
    for (int i = 0; i < Config.ModuleSnapshot.Count; i++) {
      Config.ModuleSnapshot[i].Value.Packets.Enqueue(update);
    }
  }

  protected void SendMessage(MessagePayload message, int channel = 0, DeliveryOptions delivery = DeliveryOptions.Default, bool releaseBuffer = true) {
    SendMessage("", message, channel, delivery, releaseBuffer);
  }

  protected virtual void SendMessage(string clientGuid, MessagePayload message, int channel = 0, DeliveryOptions delivery = DeliveryOptions.Default, bool releaseBuffer = true) {
    // Name.Length equals its ASCII byte count. For "Ping" with 10 payload bytes, totalSize is 15:
    // name at 0–3, zero at 4, payload at 5–14.
    int typeLength = message.Name.Length;
    int totalSize = message.Data.Count + typeLength + 1;
    // The pooled buffer may be larger than requested, so totalSize is passed on as the real
    // length.
    byte[] buffer = Config.GetByteBufferForSize(totalSize);
    Buffer.BlockCopy(Encoding.ASCII.GetBytes(message.Name), 0, buffer, 0, typeLength);
    buffer[typeLength] = 0;
    Buffer.BlockCopy(message.Data.Array, message.Data.Offset, buffer, typeLength + 1, message.Data.Count);
    // The payload array goes back to the pool only after it has been copied; releasing it earlier
    // would let the pool reuse it mid-copy.
    if (releaseBuffer && Config.ReleaseByteBufferToPool(message.Data.Array)) {
      message = null;
    }
    SendMessage(clientGuid, buffer, totalSize, channel, delivery);
  }

  /// <summary>
  /// Transport hook; subclasses must override it, since the base throws.
  /// </summary>
  protected virtual void SendMessage(string clientGuid, byte[] data, int length, int channel = 0, DeliveryOptions delivery = DeliveryOptions.Default) {
    throw new Exception("Abstract function");
  }

  public virtual string GetClientIPAddress(string clientGuid) {
    // The base has no address to report and returns null, which then appears in the bad-packet
    // log.
    return null;
  }

  public virtual void NamespaceRegistered(string requestedNamespace) {
    throw new Exception("Abstract function");
  }

  protected virtual void HandleModuleConnectMessage(string fromClientId, ModuleConnectMessage message) {
  }

  public virtual void DisconnectRemoteModule(string clientGuid, string moduleName) {
  }

  public enum ConnectionState : int {
    DISCONNECTED = 0,
    CONNECTING = 1,
    CONNECTED = 2,
    CONNECT_FAILED = 3,
    RECONNECT_WAIT = 4,
  }
}
