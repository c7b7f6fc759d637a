using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    /// <summary>
    ///     Constrains the selected vertices to the closest vertex of the constraint brep.
    ///     This command is very similar to the constrain to face command, but with differences.
    ///     For each selected poly vertex the closest brep vertex is found, and a constraint attribute
    ///     referencing that brep vertex (and the first face on it) is set on the poly vertex.
    ///     The reference mesh constraint is then removed from the selected vertices, and they are
    ///     snapped to their new constraints.
    /// </summary>
    [PersistedContract("psiw.subcommands.topoconstraintovertex", 1)]
    [Serializable()]
    public class TopoConstrainToVertex : TopoConstrainToFace
    {
        /// <summary>
        ///     Constructs a TopoConstrainToVertex.
        /// </summary>
        /// <param name="executive">The executive, which runs this command</param>
        public TopoConstrainToVertex(SubDExecutive executive) : base(executive)
        {
        }

        /// <summary>
        ///     Executes this command, returning a result, which tells the executive what type commands to invalidate.
        /// </summary>
        /// <returns>The execution result</returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.BrepConstraintTweakerReset();
            SubDExec.Invalidate(ValidationTypes.None);
            SubDExec.Invalidate(ValidationTypes.None);
            IwTArray<IwPolyVertex> vertices = SubDExec.CurrentSelection.GetPolyVertices();
            // With no constraint brep there is nothing to constrain to; the assert flags it, yet
            // ControlMesh is still reported as changed.
            if (SubDExec.ConstraintBrep == null)
            {
                IwAssert.Fails();
                return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD);
            }

            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> constrainedEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> constrainedVerts = new IwTArray<IwPolyVertex>();
            if (GetFaceedgesVerticesFromCurrentSelection(SubDExec.CurrentSelection, polyFaces, constrainedEdges,
                constrainedVerts))
            {
                IwBrep brep = SubDExec.ConstraintBrep;
                IwTArray<IwVertex> brepVerts = new IwTArray<IwVertex>();
                // Every selected vertex is compared against every brep vertex, so the cost grows
                // with both counts.
                brep.GetVertices(brepVerts);
                foreach (IwPolyVertex polyVert in constrainedVerts)
                {
                    IwVertex closestVert = null;
                    // Starts just under double.MaxValue so any real distance is smaller; if the
                    // brep has no vertices closestVert stays null and the vertex is skipped.
                    double closestDist = 1.7976931348623158E+307;
                    foreach (IwVertex brepVert in brepVerts)
                    {
                        double distance = brepVert.Point.DistanceBetween(polyVert.Point);
                        if (distance < closestDist)
                        {
                            closestDist = distance;
                            closestVert = brepVert;
                        }
                    }

                    if (closestVert == null)
                    {
                        continue;
                    }

                    // The attribute is registered with the executive before its IDs are filled in,
                    // so the constraint is already known when its fields are set.
                    BrepConstraintAttribute bca = new BrepConstraintAttribute(ConstraintType.General, OneOffConstraintType.None);
                    SubDExec.AddConstraint(bca);
                    bca.PointVertexID = closestVert.UniqueId;
                    IwTArray<IwFace> facesOnClosestVert = new IwTArray<IwFace>();
                    closestVert.GetFaces(facesOnClosestVert);
                    // A brep vertex with no faces leaves SurfaceFaceID unset; otherwise the first
                    // face returned is used, whichever one that is.
                    if (facesOnClosestVert.Size > 0)
                    {
                        bca.SurfaceFaceID = facesOnClosestVert[0].UniqueId;
                    }

                    // One attribute object per vertex, so vertices that share a closest brep
                    // vertex still get separate constraints that undo one by one.
                    IwSetVerticesAttributePMO command =
                        new IwSetVerticesAttributePMO(new IwTArray<IwPolyVertex>() {polyVert}, bca, false);
                    command.ExecuteCommand(SubDExec.ControlMesh);
                    SetVerticesAttributesPMO.Add(command);
                }

                // This uses the full selection, not just constrainedVerts, so every selected
                // vertex loses its reference constraint before the snap.
                m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(vertices);
                m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);

                // The snap moves each vertex onto its new brep constraint; the move object is kept
                // so undo can move the vertices back.
                SnapVerticesToReference(vertices, SubDExec, out IwMoveVerticesPMO moveVerticesCMD);
                m_moveVertsPMO = moveVerticesCMD;
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD);
        }


        /// <summary>
        ///     Returns a string of details pertaining the the individual command name.
        /// </summary>
        /// <returns>The command name</returns>
        public override string GetName()
        {
            return "To Vertices";
        }
    }
}
