/*
 * Produces one vertex in newVertex. A given vertex is reused as is. Otherwise the given edge is
 * split at the point's projection, or a single-vertex loop is placed in the given face, or a
 * standalone vertex is made, checked in that order. Unlike edge creation, the face case uses the
 * point as given, without projecting it onto the face plane.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Polygonal Modeling Operation for vertex creation.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwcreatepolyvertexpmo", 1)]
public class IwCreatePolyVertexPMO : IwPolyModelingOperation
{
    // ========================================================================
    // FIELDS
    // ========================================================================
    // Vertex creation point.
    [NonSerialized] protected IwVector3d point;

    // Working State

    // Optional topology attachment.
    [NonSerialized] public IwPolyVertex vertex;
    [NonSerialized] public IwPolyEdge edge;
    [NonSerialized] public IwPolyFace face;

    // Creation results.
    [NonSerialized] public IwPolyVertex newVertex;

    // ========================================================================
    // CONSTRUCTORS
    // ========================================================================
    /// <summary>
    /// Creates a polygonal vertex creation operation with no attachments.
    /// </summary>
    public IwCreatePolyVertexPMO()
    {
    }
    /// <summary>
    /// Any of the optional attachments may be null. The first non-null in the order vertex, edge,
    /// face decides how execution places the vertex.
    /// </summary>
    public IwCreatePolyVertexPMO(IwVector3d vertexPoint,
        IwPolyVertex optVertex, IwPolyEdge optEdge, IwPolyFace optFace)
    {
        point = vertexPoint;
        vertex = optVertex;
        edge = optEdge;
        face = optFace;
    }

    // ========================================================================
    // EXECUTION
    // ========================================================================
    protected override IwModelerErrorCodes ExecuteCommandInternal(
        IwPolyBrep polyBrep)
    {
        if (vertex is null)
        {
            if (edge is null)
            {
                if (face is null)
                {
                    MakeStandaloneVertex(polyBrep, point, out newVertex);
                }
                else
                {
                    MakeSingleVertexLoopInFace(face, point, out newVertex);
                }
            }
            else
            {
                double trans;
                double param;
                IwPolyEdge splitEdge;
                // Only trans, the point's parameter along the edge, is used to split it, and the
                // new vertex between the two parts becomes newVertex.
                edge.DropPoint(point, out trans, out param);
                MakeVertexSplitEdge(polyBrep, edge, trans, out splitEdge, out newVertex, false);
            }
        }
        else
        {
            // An existing vertex is returned as the result and the mesh is left unchanged.
            newVertex = vertex;
        }

        return IwModelerErrorCodes.Success;
    }

    // ========================================================================
    // UPDATE
    // ========================================================================
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
