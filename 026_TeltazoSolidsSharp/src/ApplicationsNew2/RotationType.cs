/*
 * Internal rotation choices named for 90, 180 and 60 step rotations.
 */
namespace Teltazo.SolidsSharp.ApplicationsNew2;

[PersistedEnum("psiw.solidsharp.applicationsnew2.rotationtype")]
enum RotationType
{
    Rotate90By,
    Rotate180By,
    Rotate60By
}
