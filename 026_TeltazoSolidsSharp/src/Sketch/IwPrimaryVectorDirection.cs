namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
///     Monostate enumeration to specify direction of primary vector in
///     IwProfilePattern.
/// </summary>
[PersistedEnum("psiw.solidsharp.sketch.iwprimaryvectordirection")]
public enum IwPrimaryVectorDirection
{
    /// <summary>
    /// Up is 0 and the default.
    /// </summary>
    Up,
    Down,
    Left,
    Right
}
