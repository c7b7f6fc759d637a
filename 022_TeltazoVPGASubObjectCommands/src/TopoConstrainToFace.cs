using System;
using System.Collections.Generic;

using Teltazo.VPGAGraphManager;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Model;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Tools;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Command that constrains the selected faces, edges or vertices to the reference geometry
    /// through a topology brep constraint, then snaps the selected vertices onto that geometry.
    /// </summary>
    [Serializable]
    public class TopoConstrainToFace : SubDCommand
    {
        /// <summary>
        /// Attribute id used to skip edges and vertices that already carry a brep constraint, so
        /// they are not tagged a second time.
        /// </summary>
        private const int PolygonBrepConstraintAttributeID = 325;

        protected IwMoveVerticesPMO m_moveVertsPMO;
        protected IwUnConstrainFromReferenceMeshPMO m_removeReferenceConstraintCMD;

        // for subd, we store the PMOs that are created during execution to preserve a one to one relation between the PMOs and the meshes to which they're applied;
        // also for SubD, we use a different command for each construct; this allows to undo these commands for different meshes in the cage
        private IwTArray<IwSetFacesAttributePMO> m_setFacesAttributesPMO;

        protected IwTArray<IwSetFacesAttributePMO> SetFacesAttributesPMO
        {
            get
            {
                if (m_setFacesAttributesPMO == null)
                {
                    m_setFacesAttributesPMO = new IwTArray<IwSetFacesAttributePMO>();
                }
                return m_setFacesAttributesPMO;
            }
        }

        // for subd, we store the PMOs that are created during execution to preserve one to one relation between the PMOs and the meshes to which they're applied;
        // also for SubD, we use a different command for each construct; this allows to undo these commands for different meshes in the cage
        private IwTArray<IwSetEdgesAttributePMO> m_setEdgesAttributesPMO;

        protected IwTArray<IwSetEdgesAttributePMO> SetEdgesAttributesPMO
        {
            get
            {
                if (m_setEdgesAttributesPMO == null)
                {
                    m_setEdgesAttributesPMO = new IwTArray<IwSetEdgesAttributePMO>();
                }
                return m_setEdgesAttributesPMO;
            }
        }

        // for subd, we store the PMOs that are created during execution to preserve one to one relation between the PMOs and the meshes to which they're applied;
        // also for SubD, we use a different command for each construct; this allows to undo these commands for different meshes in the cage
        private IwTArray<IwSetVerticesAttributePMO> m_setVerticesAttributesPMO;

        protected IwTArray<IwSetVerticesAttributePMO> SetVerticesAttributesPMO
        {
            get
            {
                if (m_setVerticesAttributesPMO == null)
                {
                    m_setVerticesAttributesPMO = new IwTArray<IwSetVerticesAttributePMO>();
                }
                return m_setVerticesAttributesPMO;
            }
        }

        public TopoConstrainToFace(SubDExecutive executive)
            : base(executive)
        { }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Each owned operation is disposed only when it was created; any of them may
                    // still be null if execution took a path that never built it.
                    if (m_moveVertsPMO != null)
                    {
                        m_moveVertsPMO.Dispose();
                    }

                    // dispose of the set attribute PMOs together with their containers

                    if (m_setFacesAttributesPMO != null)
                    {
                        m_setFacesAttributesPMO.DisposeContents();
                        m_setFacesAttributesPMO.Dispose();
                    }

                    if (m_setEdgesAttributesPMO != null)
                    {
                        m_setEdgesAttributesPMO.DisposeContents();
                        m_setEdgesAttributesPMO.Dispose();
                    }

                    if (m_setVerticesAttributesPMO != null)
                    {
                        m_setVerticesAttributesPMO.DisposeContents();
                        m_setVerticesAttributesPMO.Dispose();
                    }

                    if (m_removeReferenceConstraintCMD != null)
                    {
                        m_removeReferenceConstraintCMD.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoConstrainToFace(SubDExec);
        }

        /// <summary>
        /// Appends to the array, in place, the radial partner of each edge that is not already
        /// present, so both half-edges of a shared edge get the attribute. For example, three edges
        /// with two radial partners become five; boundary edges add nothing.
        /// </summary>
        private static void CollectRadialEdges(IwTArray<IwPolyEdge> edges)
        {
            var hashedResult = new HashSet<IwPolyEdge>();

            var numEdges = edges.Size;
            for (var i = 0; i < numEdges; i++)
            {
                var edge = edges[i];
                if (!hashedResult.Contains(edge))
                {
                    hashedResult.Add(edge);
                }
            }

            for (var i = 0; i < numEdges; i++)
            {
                var radialEdge = edges[i].Radial;
                if (radialEdge != null && !hashedResult.Contains(radialEdge))
                {
                    hashedResult.Add(radialEdge);
                    edges.Add(radialEdge);
                }
            }
        }


        /// <summary>
        /// Clears the three output arrays and fills them from the selection type. A face selection
        /// fills all three, an edge selection fills edges and vertices, and a vertex selection
        /// fills vertices only. Returns false when all three stay empty.
        /// </summary>
        static public bool GetFacesEdgesVerticesFromCurrentSelection(AbstractPolySelection currentSelection, IwTArray<IwPolyFace> selFaces, IwTArray<IwPolyEdge> selEdges, IwTArray<IwPolyVertex> selVerts)
        {
            bool found = false;

            selFaces.ReSet();
            selEdges.ReSet();
            selVerts.ReSet();

            if (currentSelection is PolyFaceSelection)
            {
                var faceSelAnno = currentSelection as PolyFaceSelection;
                selFaces.Append(faceSelAnno.GetSelectedFaces());
                selEdges.Append(faceSelAnno.GetPolyEdges());
                CollectRadialEdges(selEdges);
                selVerts.Append(faceSelAnno.GetPolyVertices());
            }
            else if (currentSelection is PolyEdgeSelection)
            {
                var edgeSelAnno = currentSelection as PolyEdgeSelection;
                selEdges.Append(edgeSelAnno.GetSelectedEdges(false));
                CollectRadialEdges(selEdges);
                selVerts.Append(edgeSelAnno.GetPolyVertices());

            }
            else if (currentSelection is PolyVertexSelection)
            {
                var vertSelAnno = currentSelection as PolyVertexSelection;
                selVerts.Append(vertSelAnno.GetSelectedVertices());
            }

            if (selFaces.Size > 0 || selEdges.Size > 0 || selVerts.Size > 0)
            {
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Applies a zero-displacement move to every given vertex, keyed by its edge list, and then
        /// snaps those same vertices to the reference geometry or the symmetry plane. The move
        /// operation is returned so the caller can undo it.
        /// </summary>
        public static void SnapVerticesToReference(IwTArray<IwPolyVertex> vertices, SubDExecutive inputSubDExec, out IwMoveVerticesPMO newMoveVertPMO)
        {
            // iterate over vertices to form a dictionary using the edge list as the key and a disp of zero as the disp;
            // as much as we would like to use a simple array here, the constructor for the PMO wants a dictionary
            var edgeListDispDict = new Dictionary<IwPolyEdge, IwVector3d>();
            for (int i = 0; i < vertices.Size; i++)
            {
                var vertex = vertices[i];
                // Dictionary.Add throws when two vertices share the same edge-list key, so the
                // vertices must be distinct.
                edgeListDispDict.Add(vertex.EdgeList, new IwVector3d(0, 0, 0));
            }

            // create and apply a "no displacement" move, which will reveal a non-constrained vertex to be snapped to its nearest point on the reference mesh;
            // apply vertex movement on all the meshes in the control mesh
            newMoveVertPMO = new IwMoveVerticesPMO(edgeListDispDict, false);
            newMoveVertPMO.ExecuteCommand(inputSubDExec.ControlMesh);

            // snap vertices to the reference geometry
            inputSubDExec.SnapVerticesToReferenceOrSymmetryPlane(edgeListDispDict);
        }

        /// <summary>
        /// Finds the constraint brep surface nearest to the point and returns the face-only
        /// constraint whose face id matches. It returns null when no constraint matches, or when
        /// the brep has no surfaces, and in that case the face id stays 0.
        /// </summary>
        private BrepConstraintAttribute GetClosestSurfaceBrepConstraint(IwVector3d pnt, IwBrep constraintBrep, IwTArray<BrepConstraintAttribute> constraints, out int closestFaceID)
        {

            closestFaceID = 0;

            // use a simple geometric distance between the vertex position and the closest point on each surface

            var constraintTestPoint = pnt;
            var surfaces = new IwTArray<IwSurface>();
            constraintBrep.GetSurfaces(surfaces);

            IwSurface closestSurface = null;
            var closestDist = IwUtils.MAX_DOUBLE;
            foreach (var surface in surfaces)
            {
                bool isInNurbDomain;
                double distance;
                IwVector2d closestParams;
                surface.ClosestPoint(constraintTestPoint, out isInNurbDomain, out distance, out closestParams);

                // A strict less-than keeps the first surface found when two surfaces lie at the
                // same distance.
                if (distance < closestDist)
                {
                    closestDist = distance;
                    closestSurface = surface;
                }
            }
            if (closestSurface == null)
            {
                IwAssert.Fails();
                return null;
            }

            var closestFace = closestSurface.SurfaceOwner as IwFace;
            closestFaceID = closestFace.UniqueId;

            // find a brep constraint with the same id
            var numConstraints = constraints.Size;
            for (var i = 0; i < numConstraints; i++)
            {
                var brepConstraint = constraints[i];
                // Only a pure surface constraint matches, meaning one with no point vertex and no
                // curve edge id.
                if (brepConstraint.PointVertexID == 0 && brepConstraint.CurveEdgeID == 0 && brepConstraint.SurfaceFaceID == closestFaceID)
                {
                    return brepConstraint;
                }
            }

            return null;
        }

        // find polyvertices belonging to the edge group, where each polyvertex in the group is unique;
        // insert polyvertices in multiset avoiding replications;
        private void GetUniqueVerticesFromEdgeGroup(IwTArray<IwPolyEdge> edges, IwTArray<IwPolyVertex> uniqueVerts)
        {
            // Output order follows the first time each vertex appears in an edge, start vertex
            // before end vertex.
            uniqueVerts.ReSet();

            var vertices = new IwTArray<IwPolyVertex>();
            var vertexMultiSet = new HashSet<IwPolyVertex>();
            var numEdges = edges.Size;
            for (var i = 0; i < numEdges; i++)
            {
                var edge = edges[i];

                vertices.ReSet();
                vertices.Add(edge.StartVertex);
                vertices.Add(edge.EndVertex);

                var numVerts = vertices.Size;
                for (var j = 0; j < numVerts; j++)
                {
                    var vert = vertices[j];
                    if (!vertexMultiSet.Contains(vert) && vert.FindAttribute(PolygonBrepConstraintAttributeID) == null)
                    {
                        vertexMultiSet.Add(vert);
                        uniqueVerts.Add(vert);
                    }
                }
            }
        }

        /// <summary>
        /// Collects edges, with their radial partners, and vertices of the faces, keeping only
        /// those without a brep constraint. Each item appears only once, even where faces share
        /// edges or vertices.
        /// </summary>
        private void GetUniqueEdgesVerticesFromFaceGroup(IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> uniqueEs, IwTArray<IwPolyVertex> uniqueVerts)
        {
            uniqueEs.ReSet();
            uniqueVerts.ReSet();

            var edges = new IwTArray<IwPolyEdge>();
            var verts = new IwTArray<IwPolyVertex>();
            var edgeMultiSet = new HashSet<IwPolyEdge>();
            var vertexMultiSet = new HashSet<IwPolyVertex>();

            var numFaces = faces.Size;
            for (var i = 0; i < numFaces; i++)
            {
                var face = faces[i];

                // The edges and verts arrays are reused for each face, so this call is expected to
                // refill them rather than append.
                face.GetPolyEdges(edges);
                var numEdges = edges.Size;
                for (var j = 0; j < numEdges; j++)
                {
                    var edge = edges[j];
                    if (!edgeMultiSet.Contains(edge) && edge.FindAttribute(PolygonBrepConstraintAttributeID) == null)
                    {
                        edgeMultiSet.Add(edge);
                        uniqueEs.Add(edge);

                        var radialEdge = edge.Radial;
                        if (radialEdge != null && !edgeMultiSet.Contains(radialEdge))
                        {
                            edgeMultiSet.Add(radialEdge);
                            uniqueEs.Add(radialEdge);
                        }
                    }
                }

                face.GetPolyVertices(verts);
                var numVerts = verts.Size;
                for (var j = 0; j < numVerts; j++)
                {
                    var vert = verts[j];
                    if (!vertexMultiSet.Contains(vert) && vert.FindAttribute(PolygonBrepConstraintAttributeID) == null)
                    {
                        vertexMultiSet.Add(vert);
                        uniqueVerts.Add(vert);
                    }
                }
            }
        }


        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Tweaker state is reset both here and at the end of undo, so a run always starts from
            // a reset tweaker.
            SubDExec.BrepConstraintTweakerReset();

            // invalidate both model and render graphs before command execution
            SubDExec.Invalidate(ValidationTypes.Model);
            SubDExec.Invalidate(ValidationTypes.Render);

            var currSelVertices = SubDExec.CurrentSelection.GetPolyVertices();

            if (SubDExec.ConstraintBrep == null)
            {
                // no constraint; this should not have happened since the command is proposed only when there is a BREP constraint.
                IwAssert.Fails();
                new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
            }

            var selFaces = new IwTArray<IwPolyFace>();
            var selEdges = new IwTArray<IwPolyEdge>();
            var selVerts = new IwTArray<IwPolyVertex>();
            var found = GetFacesEdgesVerticesFromCurrentSelection(SubDExec.CurrentSelection, selFaces, selEdges, selVerts);

            BrepConstraintAttribute constr = null;
            if (found)
            {
                // Every constraint created by this command gets the same surface face id of 1.
                var surfaceID = 1;
                if (selFaces.Size > 0)
                {
                    // group faces by their constraint attribute
                    var faceGroupsTable = new Dictionary<BrepConstraintAttribute, IwTArray<IwPolyFace>>();

                    // iterate over faces, collect them by constraint within faceGroupsTable, and create constraint attribute as needed
                    var numFaces = selFaces.Size;
                    for (var i = 0; i < numFaces; i++)
                    {
                        var face = selFaces[i];
                        face.GetPoint(true);

                        // A single constraint is created on the first face and shared by every
                        // later face, so all faces end up in one group.
                        if (constr == null)
                        {
                            constr = new BrepConstraintAttribute(ConstraintType.TopologyConstraint, OneOffConstraintType.ReferenceGeometry);
                            constr.SurfaceFaceID = surfaceID;
                            SubDExec.AddConstraint(constr);
                        }
                        if (constr == null)
                        {
                            IwAssert.Fails();
                        }
                        if (constr != null)
                        {
                            if (!faceGroupsTable.ContainsKey(constr))
                                faceGroupsTable.Add(constr, new IwTArray<IwPolyFace>());
                            faceGroupsTable[constr].Add(face);
                        }
                    }



                    // we currently change the constraint only after a new constraint is created;
                    if (constr != null)
                    {
                        var snappedEdgesArray = new IwTArray<IwPolyEdge>();
                        var snappedVerticesArray = new IwTArray<IwPolyVertex>();
                        // Safe to look up here: the loop above added this key whenever constr was
                        // set and the selection held at least one face.
                        var faceGroup = faceGroupsTable[constr];
                        GetUniqueEdgesVerticesFromFaceGroup(faceGroup, snappedEdgesArray, snappedVerticesArray);

                        if (faceGroup.Size > 0)
                        {
                            var setFaceAttributePMO = new IwSetFacesAttributePMO(faceGroup, constr);
                            setFaceAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                            SetFacesAttributesPMO.Add(setFaceAttributePMO);
                        }
                        if (snappedEdgesArray.Size > 0)
                        {
                            // Boundary edges and vertices of the face group get the attribute
                            // through their own operations, one per element type, so each type can
                            // be undone separately.
                            var setEdgeAttributePMO = new IwSetEdgesAttributePMO(snappedEdgesArray, constr, false);
                            setEdgeAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                            SetEdgesAttributesPMO.Add(setEdgeAttributePMO);
                        }
                        if (snappedVerticesArray.Size > 0)
                        {
                            var setVertexAttributePMO = new IwSetVerticesAttributePMO(snappedVerticesArray, constr, false);
                            setVertexAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                            SetVerticesAttributesPMO.Add(setVertexAttributePMO);
                        }
                    }
                }
                else if (selEdges.Size > 0)
                {
                    // group edges by their constraint attribute
                    var edgeGroupsTable = new Dictionary<BrepConstraintAttribute, IwTArray<IwPolyEdge>>();

                    // iterate over edges, collect them by constraint within edgeGroupsTable, and create constraint attribute as needed
                    var numEdges = selEdges.Size;
                    for (var i = 0; i < numEdges; i++)
                    {
                        var edge = selEdges[i];
                        edge.Evaluate(0.5);

                        if (constr == null)
                        {
                            constr = new BrepConstraintAttribute(ConstraintType.TopologyConstraint, OneOffConstraintType.ReferenceGeometry);
                            constr.SurfaceFaceID = surfaceID;
                            SubDExec.AddConstraint(constr);
                        }
                        if (constr != null)
                        {
                            if (!edgeGroupsTable.ContainsKey(constr))
                                edgeGroupsTable.Add(constr, new IwTArray<IwPolyEdge>());
                            edgeGroupsTable[constr].Add(edge);
                        }
                    }


                    // we currently change the constraint only after a new constraint is created;
                    if (constr != null)
                    {
                        var snappedVerticesArray = new IwTArray<IwPolyVertex>();
                        var edgeGroup = edgeGroupsTable[constr];
                        GetUniqueVerticesFromEdgeGroup(edgeGroup, snappedVerticesArray);

                        if (edgeGroup.Size > 0)
                        {
                            // Directly selected edges are built with true as the last argument,
                            // while edges derived from faces are built with false.
                            var setEdgeAttributePMO = new IwSetEdgesAttributePMO(edgeGroup, constr, true);
                            setEdgeAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                            SetEdgesAttributesPMO.Add(setEdgeAttributePMO);
                        }
                        if (snappedVerticesArray.Size > 0)
                        {
                            var setVertexAttributePMO = new IwSetVerticesAttributePMO(snappedVerticesArray, constr, false);
                            setVertexAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                            SetVerticesAttributesPMO.Add(setVertexAttributePMO);
                        }
                    }
                }
                else if (selVerts.Size > 0)
                {
                    var numSelVerts = selVerts.Size;
                    for (var i = 0; i < numSelVerts; i++)
                    {
                        var vert = selVerts[i];
                        var p = vert.Point;

                        // Every iteration builds an operation over the whole selVerts array, so n
                        // selected vertices store n operations over the same set.
                        if (constr == null)
                        {
                            constr = new BrepConstraintAttribute(ConstraintType.TopologyConstraint, OneOffConstraintType.ReferenceGeometry);
                            constr.SurfaceFaceID = surfaceID;
                            SubDExec.AddConstraint(constr);
                        }

                        var setVertexAttributePMO = new IwSetVerticesAttributePMO(selVerts, constr, true);
                        setVertexAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                        SetVerticesAttributesPMO.Add(setVertexAttributePMO);
                    }
                }


                // remove the reference mesh constraint from the selected vertices
                m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(currSelVertices);
                m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);


                // snap vertices to a nearby point on the reference geometry
                IwMoveVerticesPMO pmo;
                SnapVerticesToReference(currSelVertices, SubDExec, out pmo);
                m_moveVertsPMO = pmo;

            } // if found

            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo runs in reverse order of execution: first the move, then the reference mesh
            // change, then the attribute operations.
            if (m_moveVertsPMO != null)
            {
                m_moveVertsPMO.Undo(SubDExec.ControlMesh);
            }

            if (m_removeReferenceConstraintCMD != null)
            {
                m_removeReferenceConstraintCMD.Undo(SubDExec.ControlMesh);
            }

            // undo attribute setting for faces
            if (m_setFacesAttributesPMO != null)
            {
                foreach (var setFacesAttributesPMO in m_setFacesAttributesPMO)
                {
                    setFacesAttributesPMO.Undo(SubDExec.ControlMesh);
                }
            }

            // undo attribute setting for edges
            if (m_setEdgesAttributesPMO != null)
            {
                foreach (var setEdgesAttributesPMO in m_setEdgesAttributesPMO)
                {
                    setEdgesAttributesPMO.Undo(SubDExec.ControlMesh);
                }
            }

            // undo attribute setting for vertices
            if (m_setVerticesAttributesPMO != null)
            {
                foreach (var setVerticesAttributesPMO in m_setVerticesAttributesPMO)
                {
                    setVerticesAttributesPMO.Undo(SubDExec.ControlMesh);
                }
            }

            SubDExec.BrepConstraintTweakerReset();

            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.ConstrainToFace;
        }
    }
}
