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
    QuadPavingForsubDProfile
}
