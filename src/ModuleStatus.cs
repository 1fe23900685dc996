using System.Collections.Generic;

/// <summary>
/// Status of a module
/// </summary>
public class ModuleStatus
{
	/// <summary>
	/// Module name
	/// </summary>
	public string Name { get; set; }

	/// <summary>
	/// Status text
	/// </summary>
	public string Text { get; set; }

	/// <summary>
	/// Messages of the module
	/// </summary>
	public List<string> Messages { get; set; }

	/// <summary>
	/// Whether the module is connected
	/// </summary>
	public bool IsConnected { get; set; }
}
