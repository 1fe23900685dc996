/*
 * Protobuf contract that SendModuleConnect sends under the fixed name below, carrying a module's
 * name as field 1 and its namespace list as field 2.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace MessageCore
{
    [ProtoContract]
    public class ModuleConnectMessage
    {
        public static string MessageName = "MessageSystem.ModuleConnect";
        [ProtoMember(1)]
        public string ModuleName
        { 
            get; 
            set; 
        }
        [ProtoMember(2)]
        public List<string> RegisteredNamespaces 
        { 
            get; 
            set; 
        }
    }
}
