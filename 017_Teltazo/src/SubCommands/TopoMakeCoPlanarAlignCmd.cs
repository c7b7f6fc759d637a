/*
 * Flattens selected mesh faces onto the plane of one chosen face. The face whose unique ID is the
 * selection's FirstObjectSelected supplies a point and a normal. Each vertex of the other selected
 * faces is projected onto that plane and stored as an offset from its current position. The
 * offsets drive an IwMoveVerticesPMO, which is kept for undo, and are then passed to the
 * executive's reference or symmetry plane snap. If the selection is not a PolyFaceSelection or its
 * first ID is not positive, the move still runs, with an empty offset map.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.topomakecoplanaraligncmd", 1)]
public class TopoMakeCoPlanarAlignCmd : SubDCommand
{
    [PersistedField(1)]
    private IwMoveVerticesPMO m_moveVerticesCMD;

    public TopoMakeCoPlanarAlignCmd(SubDExecutive executive)
        : base(executive) { }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing && m_moveVerticesCMD != null)
                m_moveVerticesCMD.Dispose();

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Aligns the vertices of the other selected faces to the plane defined by the clicked face.
    /// </summary>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        // Geometry and all graphics are marked for rebuild before any vertex moves.
        SubDExec.Invalidate(ValidationTypes.Geometry);
        SubDExec.Invalidate(ValidationTypes.AllGraphics);

        // Maps each vertex to the displacement that brings it onto the plane, not to its target
        // position.
        var movedVertices = new Dictionary<IwPolyVertex, IwVector3d>();

        // A first-selected ID of zero or less is treated as no clicked face.
        if (SubDExec.CurrentSelection is PolyFaceSelection polyFaceSelection && polyFaceSelection.FirstObjectSelected > 0)
        {
            // This is the face at which the user clicked and plane we want to snap to.
            var face = SubDExec.ControlMesh.IDMappersGetPolyFace(polyFaceSelection.FirstObjectSelected);

            if (face != null)
            {
                // The normal and the point together define the target plane.
                var normal = face.GetNormal(true);
                var point = face.GetPoint();

                // grab all faces
                var allPolyFaces = polyFaceSelection.GetSelectedFaces();
                var polyVertices = new IwTArray<IwPolyVertex>();
                var alreadyEvaluated = new HashSet<IwPolyVertex>();

                foreach (var face2 in allPolyFaces)
                {
                    // The reference face is skipped by UniqueId, but its vertices can still be
                    // reached through other selected faces that share them.
                    if (face2.UniqueId != polyFaceSelection.FirstObjectSelected)
                    {
                        face2.GetPolyVertices(polyVertices);

                        foreach (var polyVertex in polyVertices)
                        {
                            // A vertex shared by several selected faces is projected only once.
                            if (!alreadyEvaluated.Contains(polyVertex))
                            {
                                alreadyEvaluated.Add(polyVertex);

                                var projPt = new IwVector3d();

                                IwGeometryUtilities.PointProjectToPlane(
                                    polyVertex.Point,
                                    point,
                                    normal,
                                    out projPt
                                );

                                if (!movedVertices.ContainsKey(polyVertex))
                                {
                                    // For example, with the plane through (0,0,0) and normal
                                    // (0,0,1), a vertex at (1,2,5) projects to (1,2,0) and is
                                    // stored with the offset (0,0,-5).
                                    movedVertices.Add(polyVertex, projPt - polyVertex.Point);
                                }
                            }
                        }
                    }
                }
            }
        }

        // The offset map is handed over even when it is empty.
        m_moveVerticesCMD = new IwMoveVerticesPMO(movedVertices, false);
        m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);
        // Snapping runs after the move and uses the same offset map.
        SubDExec.SnapVerticesToReferenceOrSymmetryPlane(movedVertices);

        // All three operands are the same flag, so the result equals GraphicalChangeOnly alone.
        return new(
            GeomOperationTypes.GraphicalChangeOnly
                | GeomOperationTypes.GraphicalChangeOnly
                | GeomOperationTypes.GraphicalChangeOnly
        );
    }

    protected override GeomOperationTypes UndoInternal(
        CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack
    )
    {
        // Relies on ExecuteInternal having created m_moveVerticesCMD.
        m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
        return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.GraphicalChangeOnly;
    }

    public override string GetName()
    {
        return "Align Coplanar";
    }
}
