/// <summary>
/// Defines a four-byte value type laid out as four consecutive private bytes.
/// </summary>
internal static class ForceFeedbackTypes
{
  internal struct PackedBytes
  {
    private byte byte0;
    private byte byte1;
    private byte byte2;
    private byte byte3;
  }
}
