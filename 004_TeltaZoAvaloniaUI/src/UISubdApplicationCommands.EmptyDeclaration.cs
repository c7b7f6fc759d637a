namespace Teltazo.AvaloniaUI
{
    public partial class UISubdApplicationCommands
	{
    }
}
