/*
 * Holds a controller's GCController player index and a nested BatteryInfo, laid out sequentially
 * for marshaling, and formats both for logging.
 */
using System.Text;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct ControllerStatus
{
	/// <summary>
	/// GCController.playerIndex value.
	/// </summary>
	internal int GcControllerPlayerIndex;

    /// <summary>
	/// Battery info.
	/// </summary>
    internal BatteryInfo Battery;
	
	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("gcControllerPlayerIndex: ").Append(this.GcControllerPlayerIndex).Append("\n");

		// Appending the struct calls BatteryInfo.ToString, whose lines already end in a newline,
		// so this leaves a blank line after the battery block.
		sb.Append("battery:\n")
            .Append(this.Battery)
            .Append("\n");

		return sb.ToString();
	}
}
