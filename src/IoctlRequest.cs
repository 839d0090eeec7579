/// <summary>
/// A request block that pairs a command code with input and output buffer pointers and sizes;
/// ToString prints one field per line, the last without a trailing newline.
/// </summary>
internal struct IoctlRequest {
	public uint Size;
	public uint Command;
	public nint InBuffer;
	public uint InBufferSize;
	public nint OutBuffer;
	public uint OutBufferSize;

	public override string ToString() {
		string text = "";
		text = text + "dwSize = " + Size + "\n";
		text = text + "dwCommand = " + Command + "\n";
		text = text + "lpvInBuffer = " + InBuffer + "\n";
		text = text + "cbInBuffer = " + InBufferSize + "\n";
		text = text + "lpvOutBuffer = " + OutBuffer + "\n";
		return text + "cbOutBuffer = " + OutBufferSize;
	}
}
