/*
 * Plain data holders for message traffic: a payload pairs a message name with a byte segment, and
 * inbound and log messages wrap it with source session, destinations, type and delivery options.
 */
using System;
using System.Collections.Generic;

    /// <summary>
    /// A named message together with its serialized payload.
    /// </summary>
    public class MessagePayload
    {
        public string Name;
        /// <summary>
        /// The segment may cover only part of its array, so Offset and Count must be used.
        /// </summary>
        public ArraySegment<byte> Data;
    }

    public class InboundMessage
    {
        public string Source;    //origin session
        public MessagePayload Payload;
    }

    public class LogMessage
    {
        public string SourceLocalSessionId;
        public List<string> Destinations; //destination sessions
        public MessagePayload Payload;
        public int MessageType;
        public DeliveryOptions Delivery;
    }

    public class MessageHandler
    {
        public string Source { get; set; }
        public string ModuleId { get; set; }
        public bool IsAdd { get; set; }
    }
