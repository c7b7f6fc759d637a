/*
 * Supplies the fixed text and icon resource paths for the turntable animation command: its display
 * name, its tooltip, and the two image URIs ending _24 and _32 that the ribbon command loads.
 */
using System.Linq;

namespace Teltazo.AvaloniaUI
{
    public static class TurntableAnimationCmd
    {
        public static string GetCommandName()
        { return "Turntable Animation"; }

        public static string GetToolTip()
        {
            return "Rotate the visible model from the current view and render a numbered PNG sequence for an MP4. Camera and lighting stay fixed.";
        }

        public static string GetURI24Resource()
        { return "avares://PowerSurfacingStudio/Resources/Animation/Turntable_24.png"; }

        public static string GetURI32Resource()
        { return "avares://PowerSurfacingStudio/Resources/Animation/Turntable_32.png"; }
    }
}
