/*
 * Protobuf-net contracts for a stats snapshot of per-message averages, for incoming and outgoing
 * traffic. The member numbers are the wire tags, so changing them breaks existing readers.
 */
using ProtoBuf;

namespace MessageCore {

	[ProtoContract]
	public class MessageProcessorStatEntry {
		[ProtoMember(1)]
		public MessageRunningStatsEntry[] IncomingMessageStats;
		[ProtoMember(2)]
		public MessageRunningStatsEntry[] OutgoingMessageStats;
	}

	[ProtoContract]
	public class MessageRunningStatsEntry {
		[ProtoMember(1)]
		public string MessageName;
		[ProtoMember(2)]
		public float AverageSize;
		[ProtoMember(3)]
		public int MaxSize;
		[ProtoMember(4)]
		public float MessagesPerFrame;
	}
}
