/// <summary>
/// Holds the size, command code, and input and output buffer pointers with their byte counts for an
/// I/O control request. ToString prints each field on its own line.
/// </summary>
internal struct IoControlParams
{
    public uint Size;

    public uint Command;

    public nint InBufferPtr;

    public uint InBufferSize;

    public nint OutBufferPtr;

    public uint OutBufferSize;

    public override string ToString()
    {
        string text = "";
        text = text + "dwSize = " + Size + "\n";
        text = text + "dwCommand = " + Command + "\n";
        text = text + "lpvInBuffer = " + InBufferPtr + "\n";
        text = text + "cbInBuffer = " + InBufferSize + "\n";
        text = text + "lpvOutBuffer = " + OutBufferPtr + "\n";
        text = text + "cbOutBuffer = " + OutBufferSize;
        return text;
    }
}
