using System.Collections.Generic;

/// <summary>
/// Compares names by whether their namespaces match
/// </summary>
public class NamespaceComparer : IEqualityComparer<string>
{
	/// <summary>
	/// True when the namespaces match
	/// </summary>
	public bool Equals(string x, string y)
	{
		// Arguments go to MatchesNamespace as y then x; keep this order when editing.
		if (MessageSystem.MatchesNamespace(y, x))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// The same for every name, since a namespace matches names whose full strings differ
	/// </summary>
	public int GetHashCode(string obj)
	{
		return 0;
	}
}
