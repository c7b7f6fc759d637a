namespace Teltazo.SolidsSharp.Mesh;

//  This enumeration defines the status values returned from the fitting
//  function.
[PersistedEnum("psiw.solidsharp.mesh.fitstatus")]
public enum FitStatus
{
    // no shape fit status
    // this means we don't have a good fit to continue the process
    ASS_INDETERMINED,

    /// <summary>
    /// ASS_INDETERMINED is 0, so a default result means no usable fit.
    /// </summary>
    ASS_PLANE,
    ASS_SPHERE
}
