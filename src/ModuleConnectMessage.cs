using System.Collections.Generic;
using System.Reflection;
using ProtoBuf;
using Lidgren.Network;

#pragma warning disable 1591
/// <summary>
/// Sent when a module connects, carrying the module's identity and
/// the namespaces it uses so both sides can continue to talk
/// </summary>
[ProtoContract]
public class ModuleConnectMessage
{
	/// <summary>
	/// Message System Name
	/// </summary>
	public static string MessageTypeName = "MessageSystem.ModuleConnect";

	/// <summary>
	/// The Module's current full identity
	/// </summary>
	[ProtoMember (1)]
	public string Identifier { get; set; }

	/// <summary>
	/// The Namespaces available to the modules
	/// </summary>
	[ProtoMember (2)]
	public List<string> Items { get; set; }
}
#pragma warning restore 1591
