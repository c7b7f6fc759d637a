/*
 * Holds the avares resource paths of the 24 and 32 pixel edit-properties icons.
 */
namespace Teltazo.Cyborg3D.Animation;

internal static class AnimationPropertyIcons
{
    internal static string Small => "avares://PowerSurfacingStudio/Resources/Animation/EditProperties_24.png";
    internal static string Large => "avares://PowerSurfacingStudio/Resources/Animation/EditProperties_32.png";
}
