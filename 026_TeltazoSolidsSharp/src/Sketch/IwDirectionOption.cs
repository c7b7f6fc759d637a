namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
///     Inside this interface we refer as codirected and antidirected the directions of two line segments.
///     They are codirected if the dot product of the direction vectors is positive. They are antidirected if the dot
///     product is less than zero.
/// </summary>
/// <seealso cref="IwContext.IwConstraintCollapse" />
[PersistedEnum("psiw.solidsharp.sketch.iwdirectionoption")]
public enum IwDirectionOption
{
    /// <summary>
    /// Explicit values 0 and 1; a zero dot product fits neither by the definition above.
    /// </summary>
    Codirected = 0,
    Antidirected = 1
}
