using System.Text;
using System.Runtime.InteropServices;
using Rewired.Platforms.Apple.GameController.Native;

/// <summary>
/// Controller battery information.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct BatteryInfo
{
	/// <summary>
	/// Battery state.
	/// </summary>
	internal RWControllerBatteryState State;
	
	/// <summary>
	/// Battery level.
	/// </summary>
	internal float Level;
	
	/// <summary>
	/// Builds two-line debug text with the state and level.
	/// </summary>
	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("state: ").Append(this.State).Append("\n");
		sb.Append("level: ").Append(this.Level).Append("\n");
		return sb.ToString();
	}
}
