/*
 * Mirrors a native escape-command block for a force-feedback device: a command code, input and
 * output buffer pointers with their byte sizes, and a text dump of these fields.
 */
using System;

internal struct FFEffectEscape
{
  /// <summary>
  /// The struct uses the default sequential layout, so field order is the memory order native code
  /// reads; do not reorder these fields.
  /// </summary>
  public uint Size;
  public uint Command;
  public IntPtr InBuffer;
  public uint InBufferSize;
  public IntPtr OutBuffer;
  public uint OutBufferSize;

  public override string ToString()
  {
    // Prints one field per line under its native field name; pointers print as numeric addresses.
    return "" + "dwSize = " + this.Size.ToString() + "\n" + "dwCommand = " + this.Command.ToString() + "\n" + "lpvInBuffer = " + this.InBuffer.ToString() + "\n" + "cbInBuffer = " + this.InBufferSize.ToString() + "\n" + "lpvOutBuffer = " + this.OutBuffer.ToString() + "\n" + "cbOutBuffer = " + this.OutBufferSize.ToString();
  }
}
