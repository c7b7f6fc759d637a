using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Sets one attribute on faces; neither field survives persistence.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwsetfacesattributepmo", 1)]
public class IwSetFacesAttributePMO : IwPolyModelingOperation
{
    [NonSerialized]
    private IwTArray<IwPolyFace> m_faces;
    [NonSerialized]
    private IwAttribute m_attribute;

    //needed for persistence
    public IwSetFacesAttributePMO() {}

    /// <summary>
    /// Creates a command for setting an attribute on faces.
    /// </summary>
    /// <param name="faces">can belong to any poly faces in a mesh or brep that belong to the same attribute context</param>
    /// <param name="attribute">attribute to set on the faces</param>
    public IwSetFacesAttributePMO(IwTArray<IwPolyFace> faces, IwAttribute attribute)
    {
        // The faces are copied into a fresh array owned by this command.
        m_faces = new IwTArray<IwPolyFace>();
        m_faces.Append(faces);
        m_attribute = attribute;
    }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        // Unlike the edge and vertex variants there is no force-override flag here.
        AddAttributeToFaces(m_faces, m_attribute);
        return IwModelerErrorCodes.Success;
    }


    /// <summary>
    /// Update is a no-op for this command.
    /// </summary>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
