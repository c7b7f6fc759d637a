namespace Teltazo.SolidsSharp.Core;

//  "Monostate enumeration to specify the style for rendering draft angles
//   IW_YELLOW_STRIPE      A yellow stripe along the silhouette edges
//   IW_STRIPED            Displays stripes with intensity proportional to angle.";
[PersistedEnum("psiw.solidsharp.core.draftangledisplaytype")]
public enum DraftAngleDisplayType
{
    /// <summary>
    /// SingleYellowStripe is 0, the default style.
    /// </summary>
    SingleYellowStripe,
    MultipleStripes
}
