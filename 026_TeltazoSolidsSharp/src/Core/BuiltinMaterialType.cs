namespace Teltazo.SolidsSharp.Core;

//  "The different types of materials that are defined in the system.
//      IW_MATERIAL_HIGHLIGHT - only color can be defined and is used for
//           drawing the highlighting.
//           location if the user uses facet management.
//      IW_MATERIAL_VIEW_DEPENDENT - the same as highlight except that it has a different color
//           for each of 4 directional lights.
//      IW_MATERIAL_ZEBRA - uses a pattern of light and dark stripes to examine
//           smoothness of curves and surface.
//      IW_MATERIAL_REFLECTIVE_METAL - uses different amounts of specular,
//           ambient and diffuse components to model a native surface.
//      IW_MATERIAL_WOODGRAIN - uses different amounts of specular,
//           ambient and diffuse components to model a lumber surface.";
[PersistedEnum("psiw.solidsharp.core.builtinmaterialtype")]
public enum BuiltinMaterialType
{
    /// <summary>
    /// Count is the number of real materials (5) and must stay last, so it works as an array length
    /// or loop bound.
    /// </summary>
    HighlightedTextured,
    ViewDependent,
    Zebra,
    ReflectiveMetal,
    Wood,
    /// <summary>
    /// Count is not a material; add new materials before it.
    /// </summary>
    Count
}
