namespace Teltazo.SolidsSharp.Mesh;

//  This enumeration defines the basic shapes that can occur in a polygonal
//  face group.
[Serializable]
[PersistedEnum("psiw.solidsharp.mesh.facegrouptype")]
public enum FaceGroupType
{
    /// <summary>
    /// Unknown is 0, the default before a shape is fitted.
    /// </summary>
    Unknown,
    Planar,
    Cylindrical,
    Spherical,
    Ruled,
    Freeform,
    Conical
}
