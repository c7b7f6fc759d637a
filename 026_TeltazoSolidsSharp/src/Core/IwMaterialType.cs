namespace Teltazo.SolidsSharp.Core;

//  "The different types of materials that can be defined in the system";
[Serializable]
[PersistedEnum("psiw.solidsharp.core.iwmaterialtype")]
public enum IwMaterialType
{
    /// <summary>
    /// Color is 0, the default; append new types only.
    /// </summary>
    Color,
    Plastic,
    Paint,
    CarPaint,
    Metal,
    Glass,
    LightEmitting,
    Flat,
    SolidGlass,
    FlakedCarPaint,
    MicrofacetSubsurface
}
