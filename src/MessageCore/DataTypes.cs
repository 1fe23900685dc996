using System;
using System.Collections.Generic;

namespace MessageCore
{
    /// <summary>
    /// A named message together with its serialized payload.
    /// </summary>
    public class CoreMessage
    {
        public string MessageName;
        public ArraySegment<byte> Data;
    }

    public class IncomingMessage
    {
        public string SessionId;    //origin session
        public CoreMessage Message;
    }

    public class OutgoingMessage
    {
        public string SourceLocalSessionId;
        public List<string> SessionIds; //destination sessions
        public CoreMessage Message;
        public int Channel;
        public MessageProcessingOptions Options;
    }

    public class ModuleConnectionUpdate
    {
        public string SessionId { get; set; }
        public string ModuleName { get; set; }
        public bool IsConnect { get; set; }
    }
}
