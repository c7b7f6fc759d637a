/*
 * Marks crease edges and planar faces on the control mesh automatically. An edge becomes a crease
 * when the normals of its two adjacent faces differ by more than CreaseMinimumAngle degrees. Faces
 * that pass an edge-count filter and whose edge start points all lie near their own plane are
 * marked planar. Every edge of those faces, with its radial partner, then joins the crease set.
 * The face and edge attributes are applied through operation objects kept in persisted fields,
 * which UndoInternal reverses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.setattributesautocmd", 1)]
public class SetAttributesAutoCmd: SubDCommand
{
    /// <summary>
    /// Holds the applied face operation so UndoInternal can reverse it; stays null until
    /// ExecuteInternal runs.
    /// </summary>
    [PersistedField(1)]
    IwSetFacesAttributePMO m_setFaceAttr;
    [PersistedField(2)]
    IwSetEdgesAttributePMO m_setEdgeAttr;

    public SetAttributesAutoCmd(SubDExecutive exec): base(exec)
    {
    }

    /// <summary>
    /// Compared in degrees. With the default 50, faces whose normals are 60° apart make a crease;
    /// 40° apart does not.
    /// </summary>
    [Param(Default = 50, Title = "Crease Edges Minimum Angle")]
    public double CreaseMinimumAngle
    {
        get => GetValue<double>(nameof(CreaseMinimumAngle));
        set => SetValue(nameof(CreaseMinimumAngle), value);
    }

    /// <summary>
    /// Faces with at most this many edges are skipped unless every one of their edges is already a
    /// crease. With the default 6, a quad with one non-crease edge is skipped, while a 7-sided face
    /// is tested.
    /// </summary>
    [Param(Default = 6, Title = "Planar Faces Minimum Edge Count")]
    public int PlanarMinimumEdgeCount
    {
        get => GetValue<int>(nameof(PlanarMinimumEdgeCount));
        set => SetValue(nameof(PlanarMinimumEdgeCount), value);
    }

    [Param(Default = 0, Title = "Planar Faces Maximum Distance From Plane")]
    public double PlanarMaximumPlaneDeviation
    {
        get => GetValue<double>(nameof(PlanarMaximumPlaneDeviation));
        set => SetValue(nameof(PlanarMaximumPlaneDeviation), value);
    }

    [Param(Title = "Default Fillet Distance", Default = 1)]
    public double DefaultFilletDistance
    {
        get => GetValue<double>(nameof(DefaultFilletDistance));
        set => SetValue(nameof(DefaultFilletDistance), value);
    }
    
    #region SubDCommand Overrides

    public override string GetTypeName()
    {
        return "Set Attributes";
    }

    public override Uri GetURI()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Hinge_24.png");
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        IwPolyBrep polyBrep = SubDExec.ControlMesh;

        // The array keeps order and is appended to later; the set gives fast membership checks.
        // AddPlanarFaceedges keeps the two in step.
        var creaseEdges = new IwTArray<IwPolyEdge>(FindCreaseEdges(polyBrep));
        var creaseEdgesSet = new HashSet<IwPolyEdge>(creaseEdges);
        
        var edgeAttr = new EdgeSubDAttr();
        edgeAttr.Style = EdgeSubDStyle.Crease;
        // A negative fillet distance triggers an assertion failure.
        if (DefaultFilletDistance < 0)
        {
            IwAssert.Fails();
        }

        
        // Runs before planar-face edges are added, so the set holds only angle-based creases at
        // this point.
        var planarFaces = FindPlanarFaces(polyBrep, creaseEdgesSet);

        var faceAttr = new FaceSubDAttr();
        faceAttr.Style = FaceSubDStyle.Planar;
        
        AddPlanarFaceedges(planarFaces, creaseEdges, creaseEdgesSet);
        
        // Faces are set before edges; UndoInternal reverses in the opposite order.
        m_setFaceAttr = new IwSetFacesAttributePMO(planarFaces, faceAttr);
        m_setFaceAttr.ExecuteCommand(polyBrep);
        
        m_setEdgeAttr = new IwSetEdgesAttributePMO(creaseEdges, edgeAttr);
        m_setEdgeAttr.ExecuteCommand(polyBrep);

        // Visualize Creases only for now.
        return new GeomCommandExecutionResult(GeomOperationTypes.Topology);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        // Undone in the reverse order of ExecuteInternal: edges, then faces.
        m_setEdgeAttr?.Undo(SubDExec.ControlMesh);
        m_setFaceAttr?.Undo(SubDExec.ControlMesh);
        return GeomOperationTypes.Topology;
    }

    /// <summary>
    /// Each face's edges are read into one reused array. The set check keeps an edge from being
    /// appended twice. The radial partner is added too, so both half-edges get the crease.
    /// </summary>
    private static void AddPlanarFaceedges(IEnumerable<IwPolyFace> planarFaces, IwTArray<IwPolyEdge> creasePolyEdges, 
        HashSet<IwPolyEdge> creaseEdgesSet)
    {
        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
        foreach (var planarFace in planarFaces)
        {
            planarFace.GetPolyEdges(edges);
            foreach (var polyEdge in edges)
            {
                if (creaseEdgesSet.Contains(polyEdge))
                {
                    continue;
                }
                
                creaseEdgesSet.Add(polyEdge);
                creasePolyEdges.Add(polyEdge);

                if (polyEdge.Radial != null)
                {
                    creaseEdgesSet.Add(polyEdge.Radial);
                    creasePolyEdges.Add(polyEdge.Radial);
                }
            }
        }
    }

    /// <summary>
    /// Wire and lamina edges are filtered out so that both sides have a face. The LINQ query is
    /// deferred: it runs, and reads CreaseMinimumAngle, when the caller's IwTArray constructor
    /// enumerates it.
    /// </summary>
    IEnumerable<IwPolyEdge> FindCreaseEdges(IwPolyBrep polyBrep)
    {
        var polyEdges = new IwTArray<IwPolyEdge>();
        polyBrep.GetPolyEdges(polyEdges);
        var edgesWithAdjacentFaces =
            from pe in polyEdges
            where !pe.IsWire() && !pe.IsLamina() && !pe.Radial.IsWire()
            select new { pe, face1 = pe.PolyFace };
        var edgesAndTheirFaces =
            from e in edgesWithAdjacentFaces
            select new { e, face2 = e.pe.Radial.PolyFace };
        var edgeAndFaceAngle = 
            from e in edgesAndTheirFaces
            select new { e, angle = e.e.face1.GetNormal().AngleBetweenInDegrees(e.face2.GetNormal()) };
        var creaseEdges = 
            from e in edgeAndFaceAngle
            where e.angle > CreaseMinimumAngle
            select e.e.e.pe;
        return creaseEdges;
    }

    /// <summary>
    /// The plane is given by the face point and normal. Each edge start point's projection onto the
    /// normal must be below the face tolerance × 100. For example, a tolerance of 1e-6 gives 1e-4,
    /// so a point 5e-5 off the plane passes.
    /// </summary>
    private IwTArray<IwPolyFace> FindPlanarFaces(IwPolyBrep polyBrep, HashSet<IwPolyEdge> creaseEdgesSet)
    {
        var polyFaces = new IwTArray<IwPolyFace>();
        var planarFaces = new IwTArray<IwPolyFace>();
        var polyEdges = new IwTArray<IwPolyEdge>();
        polyBrep.GetPolyFaces(polyFaces);
        for (var i = 0; i < polyFaces.Size; ++i)
        {
            var polyFace = polyFaces[i];
            polyFace.GetPolyEdges(polyEdges);
            // A face is tested when all its edges are creases, or when it has more edges than
            // PlanarMinimumEdgeCount.
            if (!polyEdges.All(e => creaseEdgesSet.Contains(e)) && polyEdges.Size <= PlanarMinimumEdgeCount)
            {
                continue;
            }

            var facePt = polyFace.GetPoint(true);
            var faceNormal = polyFace.GetNormal(true);
            var tol = polyFace.Tolerance*100;
            if (polyEdges.All(e =>
                {
                    var p = e.StartPoint;
                    var test = faceNormal.Dot(p - facePt);
                    // The distance is compared on either side of the plane.
                    return Math.Abs(test) < tol;
                }))
            {
                planarFaces.Add(polyFace);
            }
        }
        return planarFaces;
    }

    public override bool IsGeometricOnly => true;
    #endregion // SubDCommand Overrides
}
