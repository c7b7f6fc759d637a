namespace Teltazo.SolidsSharp.Performance;

// monostate enumeration of various tesselation algorithms available inside the tesselation kit.
[PersistedEnum("psiw.solidsharp.performance.iwtessalgorithmtype")]
public enum IwTessAlgorithmType
{
    /// <summary>
    /// QuadPaving is 0 and the default.
    /// </summary>
    QuadPaving,
    CornerCutting,
    QuadPavingForsubDProfile,
    // Values the kernel and the app also name; they follow the first three so that stored
    // values keep their meaning.
    Grid,
    Natural,
    Simplex,
    FaceABitToThePoly,
    HessPerez,
    IW_TAT_OPTIMAL_DOMAIN_SPLIT_DENSITY,
    Default = QuadPaving
}
