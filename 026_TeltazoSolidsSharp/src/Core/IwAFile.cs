namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// A SAB, XMT_BINARY or XMT_TEXT file that objects are saved to and loaded from with
	/// <see cref="IwAObject.XMTSave"/> and <see cref="IwAObject.XMTLoad"/>.
	/// </summary>
	public class IwAFile
	{
	}
}
