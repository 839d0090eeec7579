using System;
using System.Text;
using System.Runtime.InteropServices;
using Rewired.Platforms.Apple.GameController.Native;

/// <summary>
/// Native controller info.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct ControllerInfo
{
	/// <summary>
	/// Unique controller identifier.
	/// </summary>
	internal uint ControllerId;
	
	/// <summary>
	/// Primary controller profile type.
	/// </summary>
	internal RWControllerProfileTypeFlags PrimaryProfileType;
	
	/// <summary>
	/// Set of controller profiles supported by this controller
	/// </summary>
	internal RWControllerProfileTypeFlags SupportedProfileTypes;
	
	/// <summary>
	/// Associated controller profile subtype.
	/// </summary>
	internal RWControllerProfileSubType ProfileSubType;
	
	/// <summary>
	/// Set of controller capabilities
	/// </summary>
	internal RWControllerCapabilitiesFlags Capabilities;
	
	/// <summary>
	/// Set of supported motors
	/// </summary>
	internal RWControllerHapticsMotorFlags SupportedMotors;
	
	/// <summary>
	/// Number of supported buttons
	/// </summary>
	internal uint ButtonCount;
	
	/// <summary>
	/// Number of supported axes
	/// </summary>
	internal uint AxisCount;
	
	/// <summary>
	/// Number of supported sticks
	/// </summary>
	internal uint StickCount;
	
	/// <summary>
	/// Number of supported D-pads
	/// </summary>
	internal uint DpadCount;
	
	/// <summary>
	/// Number of supported motion sensors
	/// </summary>
	internal uint MotionCount;
	
	/// <summary>
	/// Number of supported touch pads
	/// </summary>
	internal uint TouchpadCount;
	
	/// <summary>
	/// Number of supported haptic motors
	/// </summary>
	internal uint MotorCount;
	
	/// <summary>
	/// True if the controller supports DualSense adaptive triggers.
	/// </summary>
	internal bool HasDualSenseAdaptiveTriggers;
	
	/// <summary>
	/// List of supported controller element identifiers.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
	internal RWControllerElementIdentifier[] SupportedElements;
	
	/// <summary>
	/// Product name string.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
	internal byte[] ProductNameBuffer;
	
	/// <summary>
	/// Product category string.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
	internal byte[] ProductCategoryBuffer;
	
	/// <summary>
	/// Decodes UTF-8 up to the first zero byte; returns null when the buffer has no terminator.
	/// </summary>
	internal string ProductName
	{
		get
		{
			// Throws if the buffer is null, which is the case for a default-constructed struct
			// that was never marshaled.
			var index = Array.IndexOf(this.ProductNameBuffer, (byte)0);
			if (index < 0) return null;
			return Encoding.UTF8.GetString(this.ProductNameBuffer, 0, index);
		}
	}

	internal string ProductCategory
	{
		get
		{
			var index = Array.IndexOf(this.ProductCategoryBuffer, (byte)0);
			if (index < 0) return null;
			return Encoding.UTF8.GetString(this.ProductCategoryBuffer, 0, index);
		}
	}
	
	/// <summary>
	/// Builds multi-line debug text with one field per line.
	/// </summary>
	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("controllerId: ").Append(this.ControllerId).Append("\n");
		sb.Append("primaryProfileType: ").Append(this.PrimaryProfileType).Append("\n");
		sb.Append("supportedProfileTypes: ").Append(this.SupportedProfileTypes).Append("\n");
		sb.Append("profileSubType: ").Append(this.ProfileSubType).Append("\n");
		sb.Append("capabilities: ").Append(this.Capabilities).Append("\n");
		sb.Append("supportedMotors: ").Append(this.SupportedMotors).Append("\n");
		sb.Append("buttonCount: ").Append(this.ButtonCount).Append("\n");
		sb.Append("axisCount: ").Append(this.AxisCount).Append("\n");
		sb.Append("stickCount: ").Append(this.StickCount).Append("\n");
		sb.Append("dpadCount: ").Append(this.DpadCount).Append("\n");
		sb.Append("motionCount: ").Append(this.MotionCount).Append("\n");
		sb.Append("touchpadCount: ").Append(this.TouchpadCount).Append("\n");
		sb.Append("motorCount: ").Append(this.MotorCount).Append("\n");
		sb.Append("hasDualSenseAdaptiveTriggers: ").Append(this.HasDualSenseAdaptiveTriggers).Append("\n");
		// Lists every slot of the fixed 30-entry array, including any unused ones.
		for (int i = 0; i < SupportedElements.Length; i++) {
			sb.Append("supportedElements[").Append(i).Append("]: ").Append(this.SupportedElements[i]).Append("\n");
		}
		sb.Append("productName: ").Append(this.ProductName).Append("\n");
		sb.Append("productCategory: ").Append(this.ProductCategory).Append("\n");
		return sb.ToString();
	}
}
