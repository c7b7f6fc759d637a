using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.BrepOperations;
/// <summary>
/// Classification of points
/// </summary>
[PersistedEnum("psiw.brepoperations.classification")]
enum Classification
{
    /// <summary>
    /// contained inside a solid
    /// </summary>
    Inside,
    /// <summary>
    /// contained outside of a solid
    /// </summary>
    Outside,
    /// <summary>
    /// close to coincident with a geometry edge or face
    /// </summary>
    Coincident,
    // do no change these enumerations
    CoincidentOutside,
    /// <summary>
    /// Values are stored by position, so new members go at the end and none may be reordered.
    /// </summary>
    CoincidentInside,
};
