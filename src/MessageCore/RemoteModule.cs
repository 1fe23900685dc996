/*
 * Describes a module on a remote session by name and namespaces, plus a comparer that treats
 * namespace prefixes as equal to message names.
 */
using System.Collections.Generic;

namespace MessageCore
{
    //represents a module running on the remote side (and instance of MessageModule)
    public class RemoteModule
    {
        public string SessionId { get; set; }
        public string ModuleName { get; set; }
        public List<string> RegisteredNamespaces { get; set; }

        public bool ShouldDisconnect { get; set; }
    }

    /// <summary>
    /// Equals holds when the first argument is a case-insensitive prefix of the second; GetHashCode
    /// always returns 0, so hashed collections compare every entry through Equals.
    /// </summary>
    public class NamespaceComparer : IEqualityComparer<string>
    {
        public bool Equals(string _ns, string _messageName)
        {
            if (MessageSystem.MatchesNamespace(_messageName, _ns))
            {
                return true;
            }

            return false;
        }

        public int GetHashCode(string _messageName)
        {
            return 0;
        }
    }
}
