/*
 * Builds a subdivision control mesh constrained to the sketch curves selected in SolidWorks. The
 * constructor reads the selected curves and their placement. UpdateInternal then swaps in a fresh
 * poly brep and passes it to CreateSubdFromCurveData, which turns the curves into a planar face on
 * the shared constraint brep. For each loop of that face, CreateSubDFromSketchLoop registers edge
 * and vertex constraints, builds fence polygons from points sampled along the loop, and ties runs
 * of the new poly vertices and edges to those constraints through ApplyConstraintToObjs.
 */
using System.Collections.Generic;
using Teltazo.SwExtension;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Application = System.Windows.Forms.Application;
using Cursors = System.Windows.Forms.Cursors;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager.Utilities;


namespace SolidWorksImporter
{
    public partial class UICreateConstrainedFromSketch : UIPrimitiveBase
    {
        /// <summary>
        /// Curves taken from the selection by SampleSketches; when null or empty, UpdateInternal
        /// does nothing.
        /// </summary>
        IwTArray<IwCurve> m_curves;
        /// <summary>
        /// Placement returned with the curves; its negated Z axis is the direction the fence
        /// polygons are built along.
        /// </summary>
        IwAxis2Placement m_place;

        public UICreateConstrainedFromSketch(VPGASubDObject subD)
        {
            m_subD = subD;
            InitializeComponent();

            this.BackColor = SubdivisionEditor.Addin.backColor;

            // Sampling runs before UpdatePrimitive so m_curves and m_place are already filled when
            // the first update reads them.
            SampleSketches();

            m_resizer = new ViewportResizer();
            UpdatePrimitive(true);
        }

        

        private void SampleSketches()
        {
            bool isSameCount = false;
            // The same-count flag is returned but not used; only the curves and placement are
            // kept.
            SwUtilities.GetSelectedCurvesForConstraintGeometry(out isSameCount, out m_curves, out m_place);
        }

        /// <summary>
        /// Rebuilds from scratch on each call: the previous control mesh is disposed and replaced
        /// by a new poly brep with tolerance 1e-6, which gets unique IDs before being filled. With
        /// no curves, the existing mesh is left untouched.
        /// </summary>
        protected override void UpdateInternal()
        {
            if (m_curves != null && m_curves.Size > 0)
            {
                IwPolyBrep subdBrep = new IwPolyBrep(1e-06);
                if (m_subD.SubDExec.ControlMesh != null)
                {
                    m_subD.SubDExec.ControlMesh.Dispose();
                    m_subD.SubDExec.ControlMesh = null;
                }
                if (m_subD.SubDExec.ControlMesh == null)
                {
                    subdBrep.IDMappersGenerateUniqueIDs();
                    m_subD.SubDExec.ControlMesh = subdBrep;
                }
                CreateSubdFromCurveData(subdBrep);
            }
        }

        /// <summary>
        /// Scans the edges starting at vert1 and returns the first whose counter-clockwise
        /// neighbour starts at vert2, or null when none does.
        /// </summary>
        private IwPolyEdge GetEdgeBetweenVertices(IwPolyVertex vert1, IwPolyVertex vert2)
        {
            IwPolyEdge edge = null;
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            vert1.GetStartingPolyEdges(polyEdges);

            int iCountEdge = polyEdges.Size;
            for (int stIndex = 0; stIndex < iCountEdge; stIndex++)
            {
                IwPolyEdge tempEdge = polyEdges[stIndex];
                if (tempEdge.CCWPolyEdge.StartVertex == vert2)
                {
                    edge = tempEdge;
                    break;
                }
            }

            return edge;
        }

        /// <summary>
        /// Constrains the chain of poly vertices from stIndex to edIndex. Example: 3 and 6 give
        /// edges 3-4, 4-5 and 5-6 and inner vertices 4 and 5, all tagged with EConstraint; vertex 3
        /// takes stVertConstraint, and vertex 6 takes edVertConstraint only when
        /// bAddConstraintToLastVertex is set.
        /// </summary>
        private void ApplyConstraintToObjs(IwPolyBrep pPolyBrep, IwTArray<IwPolyVertex> vertices, int stIndex, int edIndex, BrepConstraintAttribute EConstraint, BrepConstraintAttribute stVertConstraint, BrepConstraintAttribute edVertConstraint, bool bAddConstraintToLastVertex)
        {
            //Should be atleast 2 vertices to setup constraint on edges
            if (stIndex >= edIndex)
            {
                return;
            }

            //First Collect the PolyEdges on which contraint needs to be applied
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            for (int stIndex1 = stIndex; stIndex1 <= edIndex - 1; stIndex1++)
            {
                IwPolyVertex vert1 = vertices[stIndex1];
                IwPolyVertex vert2 = vertices[stIndex1 + 1];
                var polyEdge = GetEdgeBetweenVertices(vert1, vert2);
                if (polyEdge == null)
                {
                    IwAssert.Fails();
                }

                polyEdges.Add(polyEdge);
            } 
            new IwSetEdgesAttributePMO(polyEdges, EConstraint, false).ExecuteCommand(pPolyBrep);

            IwTArray<IwPolyVertex> edgedVertices = new IwTArray<IwPolyVertex>();
            //Now add constraint to the other vertices as these are common vertices on which constraint will be applied            
            for (int stIndex1 = stIndex + 1; stIndex1 <= edIndex - 1; stIndex1++)
            {
                edgedVertices.Add(vertices[stIndex1]);                
            }
            if (edgedVertices.Size > 0) 
            {
                new IwSetVerticesAttributePMO(edgedVertices, EConstraint, false).ExecuteCommand(pPolyBrep);
            }

            IwPolyVertex stVert = vertices[stIndex];
            IwPolyVertex edVert = vertices[edIndex];

            edgedVertices.ReSet();
            edgedVertices.Add(stVert);
            new IwSetVerticesAttributePMO(edgedVertices, stVertConstraint, false).ExecuteCommand(pPolyBrep);

            // The end vertex is skipped when it is the same object as the start, so the start
            // constraint is not overwritten.
            if (stVert != edVert && bAddConstraintToLastVertex)
            {
                edgedVertices.ReSet();
                edgedVertices.Add(edVert);
                new IwSetVerticesAttributePMO(edgedVertices, edVertConstraint, false).ExecuteCommand(pPolyBrep);
            }
        }

        /// <summary>
        /// Constraints are created first and cached by edge and vertex, because the later pass over
        /// the sampled points looks them up by edge and by oriented end vertex.
        /// </summary>
        private void CreateSubDFromSketchLoop(IwPolyBrep pPolyBrep, IwLoopuse loopUse)
        {
            IwFace pFace = loopUse.Faceuse.Face;

            IwTArray<IwEdgeuse> edgeUses = new IwTArray<IwEdgeuse>();
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();

            loopUse.GetEdgeuses(edgeUses);
            for (int i = 0; i < edgeUses.Size; i++)
            {
                edges.Add(edgeUses[i].Edge);
            }

            // Dictionary.Add throws on a duplicate key, so each edge and vertex of the loop must
            // appear only once.
            Dictionary<IIdentifiable, BrepConstraintAttribute> cachedAttr = new Dictionary<IIdentifiable, BrepConstraintAttribute>();
            for (int index = 0; index < edges.Size; ++index)
            {
                IwEdge edge = edges[index];

                BrepConstraintAttribute edgeConstr = new BrepConstraintAttribute(ConstraintType.EDGE_2D, OneOffConstraintType.TANGENT);
                edgeConstr.CurveEdgeID = edge.UniqueId;
                edgeConstr.SurfaceFaceID = pFace.UniqueId;

                m_subD.SubDExec.AddConstraint(edgeConstr);
                cachedAttr.Add(edge, edgeConstr);
            }

            IwTArray<IwVertex> vertices = new IwTArray<IwVertex>();
            loopUse.GetVertices(vertices);
            int iCountVertices = vertices.Size;
            for (int index = 0; index < iCountVertices; ++index)
            {
                IwVertex vert = vertices[index];

                BrepConstraintAttribute vertConstr = new BrepConstraintAttribute(ConstraintType.EDGE_2D, OneOffConstraintType.TANGENT);
                vertConstr.PointVertexID = vert.UniqueId;
                vertConstr.SurfaceFaceID = pFace.UniqueId;

                m_subD.SubDExec.AddConstraint(vertConstr);
                cachedAttr.Add(vert, vertConstr);
            }

            int iCountEdges = edges.Size;
            IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
            curves.SetSize(iCountEdges);

            // Copies are reversed for reversed edge uses, so every curve runs in loop order
            // without altering the brep's own curves.
            for (int index = 0; index < iCountEdges; ++index)
            {
                IwEdgeuse edgeUse = edgeUses[index];

                IwBSplineCurve breakCurve = edgeUse.Edge.Curve as IwBSplineCurve;
                if (breakCurve == null)
                {
                    IwAssert.Fails();
                }

                IwBSplineCurve outBSpline = new IwBSplineCurve(breakCurve);
                if (edgeUse.Orientation == IwOrientationType.Reversed)
                {
                    outBSpline.ReverseParameterization();
                }

                curves[index] = outBSpline;
            }


            const double toleranceAngle = 90;
            const double sharpness = 3;
            const int maxBreakDownPoints = -1;

            IwTArray<IwVector3d> breakDownPoints = new IwTArray<IwVector3d>();
            IwTArray<int> iPointCounts = new IwTArray<int>();

            // breakDownPoints receives all sampled points in sequence, and iPointCounts holds the
            // point count of each curve, in edge order.
            if (IwCurve.GetBreakDownPointsFromCurves(curves, pPolyBrep.Tolerance, toleranceAngle, sharpness, maxBreakDownPoints, breakDownPoints, iPointCounts) != IwStatus.IW_SUCCESS)
            {
                IwAssert.Fails();
            }

            //Delete Curve allocations
            foreach (var curve in curves)
            {
                curve.Dispose();
            }
            curves.Dispose();

            IwExtent3d box = new IwExtent3d();
            pFace.CalculateBoundingBox(ref box);
            // The fence depth is a fifth of the face's bounding box diagonal; a diagonal of 50
            // gives 10.
            double boxLength = box.DiagonalVector.Length() * 0.2;

            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            // The indexing below relies on polyVertices holding one vertex per sampled point, in
            // the same order.
            pPolyBrep.CreateFencePolygonsFromPoints(null, pPolyBrep.Tolerance, breakDownPoints, -1 * m_place.ZAxis, boxLength, polyFaces, polyVertices);

            // iStart takes the previous iEnd, so neighbouring curves share their joining vertex:
            // counts 4, 3 and 5 give ranges 0-3, 3-5 and 5-9.
            int iStart = 0;
            int iCount = iPointCounts.Size;
            for (int index = 0; index < iCount; ++index)
            {
                int stepIndex = iPointCounts[index];
                int iEnd = iStart + stepIndex - 1;

                IwEdge edge = edges[index];
                // The end vertices follow the edge use orientation to match the direction the
                // curve copy was sampled in.
                bool isReversed = edgeUses[index].Orientation == IwOrientationType.Reversed;
                IwVertex start = isReversed ? edge.EndVertex : edge.StartVertex;
                IwVertex end = isReversed ? edge.StartVertex : edge.EndVertex;

                BrepConstraintAttribute Econstraint = cachedAttr[edge];
                BrepConstraintAttribute stVertconstraint = cachedAttr[start];
                BrepConstraintAttribute edVertconstraint = cachedAttr[end];
                bool bAddConstraintToLastVertex = false;
                // Only the last curve constrains its end vertex; each earlier end vertex starts
                // the next range and is constrained there.
                if (index == iCount - 1)
                {
                    bAddConstraintToLastVertex = true;
                }

                ApplyConstraintToObjs(pPolyBrep, polyVertices, iStart, iEnd, Econstraint, stVertconstraint, edVertconstraint, bAddConstraintToLastVertex);

                iStart = iEnd;
            }
        }      

        /// <summary>
        /// Adds the curves as a planar face on the constraint brep, which is created with tolerance
        /// 1e-6 on first use. It then regenerates unique IDs, which the constraints read as
        /// UniqueId.
        /// </summary>
        private void CreateSubdFromCurveData(IwPolyBrep pPolyBrep)
        {
            IwBrep brep = m_subD.SubDExec.ConstraintBrep;
            if (brep == null)
            {
                double tolerance = 0.000001;
                brep = new IwBrep();
                brep.SetTolerance(tolerance);
                m_subD.SubDExec.SetConstraintBrep(brep);
            }

            IwFace pFace;
            brep.CreatePlanarFaceWith3DCurves(brep.InfiniteRegion, m_curves, brep.Tolerance, out pFace, false);
            if (pFace == null)
            {
                IwAssert.Fails();
            }

            brep.IDMappersGenerateUniqueIDs();

            // The display object is made only once, with faces hidden and removed from the graph.
            if (m_subD.ConstraintGeometry == null)
            {
                VPGABrepObject pConstGeom = new VPGABrepObject(Global.OpenContext.GraphicObjContainer, brep);
                pConstGeom.ObjectColor = Global.PlatformSettings.BrepDefaultColor;
                pConstGeom.HideFaces = false;
                pConstGeom.HideEdges = false;
                pConstGeom.HideVertices = false;
                pConstGeom.SurfaceInfoDisplay = SurfaceInfoDisplayType.INFO_REMOVE_ALL;
                pConstGeom.HideFaces = true;                

                pConstGeom.RemoveFromGraph();

                m_subD.ConstraintGeometry = pConstGeom;
            }

            // Every loop of the face is processed separately.
            IwTArray<IwLoopuse> loopUses = new IwTArray<IwLoopuse>();
            pFace.UpwardFaceuse.GetLoopuses(loopUses);
            for (int i = 0; i < loopUses.Size; i++)
            {
                IwLoopuse loopUse = loopUses[i];
                CreateSubDFromSketchLoop(pPolyBrep, loopUse);
            }
        }
    }
}
