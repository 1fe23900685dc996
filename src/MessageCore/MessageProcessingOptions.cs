/*
 * Combinable flags, e.g. Unreliable | Unordered gives 3; Default means neither.
 */
using System;

namespace MessageCore
{
	[Flags] public enum MessageProcessingOptions
	{
		Default = 0,
		Unreliable = 1, //Unreliable messages are not guaranteed to arrive, but are less expensive
		Unordered = 2,	//Messages can arrive in any order
	};
}
