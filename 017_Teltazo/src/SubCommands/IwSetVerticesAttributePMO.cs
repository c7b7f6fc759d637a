using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Sets one attribute on a list of vertices; none of its state is serialized, so a restored
/// instance holds no vertices or attribute.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwsetverticesattributepmo", 1)]
public class IwSetVerticesAttributePMO : IwPolyModelingOperation
{
    [NonSerialized]
    private IwTArray<IwPolyVertex> m_vertices;
    [NonSerialized]
    private IwAttribute m_attribute;
    [NonSerialized]
    private bool m_forceOverrideExistingAttributes;

    //needed for persistence
    public IwSetVerticesAttributePMO() {}

    /// <summary>
    /// Creates a command for setting an attribute on vertices.
    /// </summary>
    /// <param name="edges">can belong to any poly vertices in a mesh or brep that belong to the same attribute context</param>
    /// <param name="attribute">attribute to set on the vertices</param>
    public IwSetVerticesAttributePMO(IwTArray<IwPolyVertex> edges, IwAttribute attribute, bool forceOverride = false)
    {
        // The parameter is named edges but holds vertices; it is copied so the caller may reuse or
        // clear its own array afterwards.
        m_vertices = new IwTArray<IwPolyVertex>();
        m_vertices.Append(edges);
        m_attribute = attribute;
        m_forceOverrideExistingAttributes = forceOverride;
    }

    /// <summary>
    /// Makes a copy of the vertices in the other command and the attribute.
    /// Warning: The vertices must remain alive. Use them to kill the command.
    /// </summary>
    /// <param name="other"></param>
    public IwSetVerticesAttributePMO(IwSetVerticesAttributePMO other)
    {
        // Only the array is new; the vertex objects and attribute are shared with the other
        // command, so those vertices must outlive both.
        m_vertices = new IwTArray<IwPolyVertex>();
        m_vertices.Append(other.m_vertices);
        m_attribute = other.m_attribute;
        m_forceOverrideExistingAttributes = other.m_forceOverrideExistingAttributes;
    }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        AddAttributeToVertices(m_vertices, m_attribute, m_forceOverrideExistingAttributes);
        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Update is a no-op and keeps no per-vertex undo data.
    /// </summary>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
