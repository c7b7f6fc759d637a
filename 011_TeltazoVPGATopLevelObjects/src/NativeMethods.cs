/*
 * Answers key-down queries by passing them to AvaloniaInputState.
 */
namespace Teltazo.VPGATopLevelObjects
{
	public static class NativeMethods
	{
        public static bool IsKeyDown(WindowsKey key)
        {
            return AvaloniaInputState.IsKeyDown(key);
        }
	}
}
