using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Sets one attribute on a list of edges; all fields are non-serialized, so a command restored from
/// persistence has no edges or attribute to apply.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwsetedgesattributepmo", 1)]
public class IwSetEdgesAttributePMO : IwPolyModelingOperation
{
    [NonSerialized]
    private IwTArray<IwPolyEdge> m_edges;
    [NonSerialized]
    private IwAttribute m_attribute;
    [NonSerialized]
    private bool m_forceOverrideExistingAttributes;

    //needed for persistence
    public IwSetEdgesAttributePMO() {}

    /// <summary>
    /// Creates a command for setting an attribute on edges.
    /// </summary>
    /// <param name="edges">can belong to any poly edge in a mesh or brep that belong to the same attribute context</param>
    /// <param name="attribute">attribute to set on the edges</param>
    public IwSetEdgesAttributePMO(IwTArray<IwPolyEdge> edges, IwAttribute attribute, bool forceOverride = false)
    {
        // The list is copied into a new array so later changes to the caller's array do not alter
        // what this command applies.
        m_edges = new IwTArray<IwPolyEdge>();
        m_edges.Append(edges);
        m_attribute = attribute;
        m_forceOverrideExistingAttributes = forceOverride;
    }

    /// <summary>
    /// Makes a copy of the edges in the other command and the attribute.
    /// Warning: The edges must remain alive. Use them to kill the command.
    /// </summary>
    /// <param name="other"></param>
    public IwSetEdgesAttributePMO(IwSetEdgesAttributePMO other)
    {
        m_edges = new IwTArray<IwPolyEdge>();
        m_edges.Append(other.m_edges);
        m_attribute = other.m_attribute;
        m_forceOverrideExistingAttributes = other.m_forceOverrideExistingAttributes;
    }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        // The force flag is passed through; with it false the base operation decides how edges
        // that already carry an attribute are treated.
        AddAttributeToEdges(m_edges, m_attribute, m_forceOverrideExistingAttributes);
        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Update does nothing here, so re-running after a topology change relies on Execute alone.
    /// </summary>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
