using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.ApplicationsNew;
/// <summary>
/// Ordinal persisted; Rotate60By comes last, so appending keeps the 90 and 180 values stable.
/// </summary>
[PersistedEnum("psiw.solidsharp.applicationsnew.rotationtype")]
enum RotationType
{
    /// <summary>
    /// perform an optimization to decide if element can be rotated +-90 degrees
    /// </summary>
    Rotate90By,
    /// <summary>
    /// perform an optimization to decide if element can be rotated +-180 degrees
    /// </summary>
    Rotate180By,
    /// <summary>
    /// perform an optimization to decide if element can be rotated +-60 degrees
    /// </summary>
    Rotate60By
};
