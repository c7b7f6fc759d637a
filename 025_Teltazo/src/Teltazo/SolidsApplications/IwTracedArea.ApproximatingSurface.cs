/*
 * Builds spline surfaces over the faces of a traced area of the original polygon mesh, and
 * prepares those faces first. CreateSubsetBrep copies the area's faces into a fresh SubsetBrep,
 * optionally grown by rings, and records in OrigToSubsetRel how each original vertex maps to its
 * copy. The surface builders then work only on that copy. CreateApproximatingSurface cleans the
 * copy into quads, reads its vertices as a row-by-column grid and interpolates a B-spline through
 * them. CreatePreciseSurface walks quad rows from a corner to set FinalSurface.
 * ExpandSubsetForApproximatingSurface grows a subset outward ring by ring, and
 * RepaveNonQuadFacesToBoundary reorders the four boundary sides before repaving.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsApplications {
    public partial class IwTracedArea : IwAObject {

        /// <summary>
        /// Adds numberOfRings rings of faces around the open border of subset, each about one
        /// average edge length wide, then smooths and tidies the new border. Example: edges of
        /// lengths 1, 2 and 3 give an offset of 2. A subset with no edges gives 0/0, a NaN offset.
        /// </summary>
        public void ExpandSubsetForApproximatingSurface(IwPolyBrep subset, int numberOfRings) {
            // GetStartingPolyEdges refills this one array for each lamina vertex rather than
            // allocating a new array per vertex.
            IwTArray<IwPolyEdge> edgeAsTArray = new IwTArray<IwPolyEdge>();//by reference

            double totalLength = 0;
            IwTArray<IwPolyEdge> polyEdges = subset.GetPolyEdges();
            foreach (var v in polyEdges) {
                totalLength += v.Length();
            }

            double avgLength = totalLength / polyEdges.Size;

            DropLaminaVertsToMesh(subset);
            for (int i=0; i<numberOfRings; i++) {
                IwTArray<IwPolyEdge> extendedEdgesSet = new IwTArray<IwPolyEdge>();
                //Extend out to complete a ring!

                IwTArray<IwPolyVertex> subsetVertices = subset.GetPolyVertices();
                IwTArray<IwPolyVertex> laminaVertices = new IwTArray<IwPolyVertex>();


                // A border vertex seeds a ring only when it has one starting edge or fewer; that
                // edge's first element becomes a start for tracing the border.
                foreach (IwPolyVertex polyVertex in subsetVertices) {
                    //out is the starting edge radial to it.
                    if (polyVertex.IsLaminaVertex()) {
                        laminaVertices.Add(polyVertex);
                        polyVertex.GetStartingPolyEdges(edgeAsTArray);
                        if (edgeAsTArray.Size <= 1) {
                            extendedEdgesSet.Add(edgeAsTArray.FirstElement);
                        }
                    }
                }

                foreach (IwPolyEdge cWEdgeOfNewRing in extendedEdgesSet) {
                    // The edge clockwise of the first traced edge is split at its midpoint to open
                    // the corner of the new ring.
                    IwTArray<IwPolyEdge> traversedEdges = TraverseToNextCorner(cWEdgeOfNewRing, false); //Traces from boundary edge to boundary edge
                    IwPolyEdge edgeToSplit = traversedEdges.FirstElement.CWPolyEdge;

                    subset.MakeVertexSplitPolyEdge(edgeToSplit, edgeToSplit.Evaluate(.5), out _, out _);

                    // For each traced border edge, the edge counter-clockwise of it is split at
                    // its midpoint. A manifold edge is then made in that face between
                    // polyEdge.CWPolyEdge and the edge two steps counter-clockwise, which cuts a
                    // strip of faces along the border.
                    foreach (IwPolyEdge polyEdge in traversedEdges) {
                        IwPolyEdge cCWRadial = polyEdge.CCWPolyEdge;
                        IwPolyEdge newCCWEdge;
                        IwPolyVertex irrelevantVert;
                        subset.MakeVertexSplitPolyEdge(cCWRadial, cCWRadial.Evaluate(.5), true, out newCCWEdge, out irrelevantVert);

                        cCWRadial.PolyFace.MakeManifoldEdge(polyEdge.CWPolyEdge, polyEdge.CCWPolyEdge.CCWPolyEdge, false, out _, out _, out _, false);
                    }

                    // The vertex behind the first edge is pinned to that edge's current start
                    // point before the edge's start vertex moves out by avgLength along the unit
                    // direction of its counter-clockwise side. StartPoint is read before the move,
                    // so the order of these two assignments matters.
                    IwPolyEdge firstRingEdge = traversedEdges.FirstElement;
                    IwVector3d newEdgeVector = firstRingEdge.CCWPolyEdge.CWVector;
                    newEdgeVector.Unitize();
                    newEdgeVector *= avgLength;

                    firstRingEdge.CWPolyEdge.StartVertex.Point = firstRingEdge.StartPoint;
                    firstRingEdge.StartVertex.Point = firstRingEdge.StartPoint + newEdgeVector;

                    // The same move is applied at each edge's end vertex, so the whole new border
                    // lies one average edge length out, e.g. 2 units for the lengths above.
                    foreach (IwPolyEdge iwPolyEdge in traversedEdges) {
                        IwVector3d newCCWEdgeVector = iwPolyEdge.CCWPolyEdge.CWVector;
                        newCCWEdgeVector.Unitize();
                        newCCWEdgeVector *= avgLength;

                        iwPolyEdge.CCWPolyEdge.EndVertex.Point = iwPolyEdge.EndPoint;
                        iwPolyEdge.EndVertex.Point = iwPolyEdge.EndPoint + newCCWEdgeVector;
                    }
                }
                // The border has changed, so lamina vertices are gathered afresh. They are then
                // smoothed against Exec.Mesh with four passes at weight .5.
                IwTArray<IwPolyVertex> newlyLaminaVerts = new IwTArray<IwPolyVertex>();
                foreach (IwPolyVertex polyVertex in subset.GetPolyVertices()) {
                    if (polyVertex.IsLaminaVertex()) {
                        newlyLaminaVerts.Add(polyVertex);
                    }
                }
                subset.SmoothVertices(newlyLaminaVerts, null, 4, .5, Exec.Mesh);

                // A border vertex of valence 3 is where a ring corner meets the border. The next
                // border edge is reached through the clockwise side's radial and that radial's
                // clockwise edge, and it is asserted to be lamina.
                foreach (IwPolyEdge laminaEdge in subset.GetLaminaEdges()) {
                    if (laminaEdge.StartVertex.ComputeValence() == 3) {
                        IwPolyEdge cWNewBoundaryEdge = laminaEdge.CWPolyEdge.Radial.CWPolyEdge;
                        if (cWNewBoundaryEdge.IsLamina()) {
                            // A negative dot product means the two border edges fold back on each
                            // other, so the vertex moves to the midpoint of the neighbouring
                            // border points.
                            if (laminaEdge.CCWVector.Dot(cWNewBoundaryEdge.CCWVector) < 0) {
                                laminaEdge.StartVertex.Point = (laminaEdge.EndPoint + cWNewBoundaryEdge.StartPoint) / 2;
                            }
                            else if(laminaEdge.Length()>5*cWNewBoundaryEdge.Length()|| 5 * laminaEdge.Length()<cWNewBoundaryEdge.Length()) {
                                laminaEdge.StartVertex.Point = (laminaEdge.EndPoint + cWNewBoundaryEdge.StartPoint) / 2;
                            }
                        }
                        else {
                            IwAssert.Fails();
                        }
                    }
                }

            }
            // Runs again after all rings, so border vertices moved by the offsets and smoothing
            // are also dropped to the mesh.
            DropLaminaVertsToMesh(subset);
        }

        /// <summary>
        /// Disposes any previous SubsetBrep and builds a new one with the original mesh's
        /// tolerance. With zero rings only FacesInArea is copied. Otherwise the faces from growing
        /// the group by rings are joined with the area's own faces and copied together.
        /// </summary>
        public void CreateSubsetBrep(int rings) {
            Dictionary<object, object> edgesToEdgesForSubset = new Dictionary<object, object>();
            Dictionary<object, object> vertsToPointsForSubset = new Dictionary<object, object>();

            if (SubsetBrep != null) {
                SubsetBrep.Dispose();
            }

            SubsetBrep = new IwPolyBrep(Exec.OrigPoly.Tolerance);
            if (rings == 0) {
                SubsetBrep.CopyFacesFrom(Exec.OrigPoly, FacesInArea, false, false, edgesToEdgesForSubset, vertsToPointsForSubset, false, false);
            }
            else {
                IwTArray<IwPolyFace> polfacesToGrowForSubset = new IwTArray<IwPolyFace>(FacesInArea);
                var facesInRings = IwPolyBrep.RingExpandFaceGroup(SubsetBrep, polfacesToGrowForSubset, rings, null, true);
                facesInRings.Append(polfacesToGrowForSubset);
                SubsetBrep.CopyFacesFrom(Exec.OrigPoly, facesInRings, false, false, edgesToEdgesForSubset, vertsToPointsForSubset, false, false);
            }
            // The map filled by CopyFacesFrom is stored pair by pair, so later lookups such as
            // OrigToSubsetRel[vertex] find the subset copy.
            foreach (var i in vertsToPointsForSubset) {
                OrigToSubsetRel.RelatePair(i.Key, i.Value);
            }
        }

        //Precondition: needs to be quad-schemable. SubsetBrep should only be the faces inside TracedArea, at any ring distance
        public void CreateApproximatingSurface() {


            // Only four-sided areas get a surface; other area types leave ApproximatingSurface
            // unchanged.
            if (TypeOfArea == AreaType.FourSided) {
                CreateSubsetBrep(0);
                MakeSubsetCompliantForApproximatingSurface();

                Exec.TracerExec.FlattenTVertexEdges(SubsetBrep);


                // The start of the first boundary side serves as the grid's lower-left corner. It
                // is mapped into the subset, which is why CreateSubsetBrep must run first.
                IwPolyVertex cwBoundaryEdgeStart = BoundaryEdges[0].Edges.FirstElement.StartVertex;
                var lowerLeftCorner = OrigToSubsetRel[cwBoundaryEdgeStart] as IwPolyVertex;

                DrawSubsetsOfRings(3);
                
                bool isChanged;
                // Faces with more than four edges are filled in pass after pass. Any successful
                // fill triggers another pass, and the loop ends after a pass with no success, so a
                // face that cannot be filled does not keep it running.
                do {
                    isChanged = false;
                    foreach (IwPolyFace polyface in SubsetBrep.GetPolyFaces()) {
                        if (polyface.GetNumberOfPolyEdges() > 4) {

                            //This wont do if there are 3xT valence verts.
                            Exec.TracerExec.FillInFiveSidedOrMoreSquareFace(polyface, out bool success);

                            if (success) {
                                isChanged = true;
                            }
                        }
                    }
                } while (isChanged);

                // The set gathers each vertex shared by several faces once; all are smoothed
                // before their positions are read.
                HashSet<IwPolyVertex> verticesOfFaces = IwPolyBrep.GetVerticesOfFaces(SubsetBrep.GetPolyFaces());
                var iwPolyVertices = new IwTArray<IwPolyVertex>();
                foreach (var vertex in verticesOfFaces) {
                    iwPolyVertices.Add(vertex);
                }

                SubsetBrep.SmoothVertices(iwPolyVertices, null, 4, .5, Exec.Mesh);
                
                // The grid is flattened row by row, so point (row, col) sits at index row *
                // colCount + col, matching the counts passed to InterpolatePoints.
                var quadMesh = ExtractControlPointsFromQuadMesh(lowerLeftCorner, out var faceGridAsSet, out var fromFaceToFaceArray);
                int rowCount = quadMesh.GetLength(0);
                int colCount = quadMesh.GetLength(1);
                
                IwTArray<IwVector3d> vector3DArray = new IwTArray<IwVector3d>();
                for (int row = 0; row < rowCount; row++) {
                    for (int col = 0; col < colCount; col++) {
                        vector3DArray.Add(quadMesh[row, col]);
                    }
                }

                // Degree is capped by point count: a 3 by 5 grid gets degrees 2 and 3, and a
                // two-row grid gets degree 1 in that direction.
                IwBSplineSurface.InterpolatePoints(vector3DArray, rowCount, colCount, Math.Min(3,rowCount-1), Math.Min(3,colCount-1), null, null, null, IwCurveParameterizationType.Uniform, out IwBSplineSurface approximatingSurface);

                ApproximatingSurface = approximatingSurface;

            }



        }

        /// <summary>
        /// Follows a grid line across quads. From the last edge it steps to the side edge
        /// (counter-clockwise, or clockwise when reversed), crosses to the neighbouring face
        /// through its radial and takes the next edge there. The string always contains
        /// startOfString and ends at the first side edge with no radial.
        /// </summary>
        internal IwTArray<IwPolyEdge> GetEdgeStringFromSubset(IwPolyEdge startOfString, bool reverseOrientation) {
            IwTArray<IwPolyEdge> edgesFromGridLine = new IwTArray<IwPolyEdge>();
            edgesFromGridLine.Add(startOfString);
            while (true) {
                var lPolyEdge = edgesFromGridLine.LastElement;
                if (reverseOrientation == false) {
                    var cCWRadial = lPolyEdge.CCWPolyEdge.Radial;
                    if (cCWRadial == null) {
                        return edgesFromGridLine;
                    }
                    edgesFromGridLine.Add(cCWRadial.CCWPolyEdge); //          LPolyEdge                CCWRadial   
                }
                else {
                    var cCWRadial = lPolyEdge.CWPolyEdge.Radial;
                    if (cCWRadial == null) {
                        return edgesFromGridLine;
                    }
                    edgesFromGridLine.Add(cCWRadial.CWPolyEdge); //   CCWRadial     LPolyEdge

                }
            }
        }

        /// <summary>
        /// Reads a quad grid from a corner edge into a point grid and builds a surface. Each next
        /// row starts at the radial of the edge two counter-clockwise steps from the current row's
        /// first edge. When that edge has no radial it is the top border, which is read in reverse.
        /// Returns null if any row's edge count differs from the first row's.
        /// </summary>
        internal IwBSplineSurface CreateSurfaceFromSubsetBrep(IwPolyEdge lowerLeftCorner) {
            var edgesOfSurface = new IwTArray<IwTArray<IwPolyEdge>>();
            var reverseOrientationArray = new IwTArray<bool>();


            IwTArray<IwPolyEdge> edgesFromGridLine = GetEdgeStringFromSubset(lowerLeftCorner, false);
            edgesOfSurface.Add(edgesFromGridLine);
            reverseOrientationArray.Add(false);

            IwPolyEdge lastEdgeInLine;
            while (true) {
                lastEdgeInLine = edgesOfSurface.LastElement.FirstElement.CCWPolyEdge.CCWPolyEdge;
                var lastEdgesCCWradial = lastEdgeInLine.Radial;
                if (lastEdgesCCWradial == null) {
                    break;
                }
                edgesFromGridLine = GetEdgeStringFromSubset(lastEdgesCCWradial, false);
                if (edgesFromGridLine.Size != edgesOfSurface.FirstElement.Size) {
                    return null;
                }
                edgesOfSurface.Add(edgesFromGridLine);
                reverseOrientationArray.Add(false);
            }

            edgesFromGridLine = GetEdgeStringFromSubset(lastEdgeInLine, true);
            if (edgesFromGridLine.Size != edgesOfSurface.FirstElement.Size) {
                return null;
            }
            edgesOfSurface.Add(edgesFromGridLine);
            reverseOrientationArray.Add(true);


            // A row of n edges gives n + 1 points, and the reversed top row adds one point row:
            // two rows of three quads give a 3 by 4 grid.
            int colCount = edgesOfSurface.FirstElement.Size + 1;
            int rowCount = edgesOfSurface.Size;
            IwVector3d[,] quadMesh = new IwVector3d[rowCount, colCount];
            for (int row = 0; row < rowCount; row++) {
                
                IwTArray<IwPolyEdge> rowEdges = edgesOfSurface[row];
                bool reverseOrientation = reverseOrientationArray[row];
                for (int col=0; col<colCount-1; col++) {
                    var currEdge = rowEdges[col];
                    // Reversed rows run against the edges, so end points are used and the last
                    // start point closes the row.
                    if (reverseOrientation == false) {
                        quadMesh[row, col] = currEdge.StartPoint;
                    }
                    else {
                        quadMesh[row, col] = currEdge.EndPoint;
                    }
                }

                if (reverseOrientation == false) {
                    quadMesh[row, colCount - 1] = rowEdges.LastElement.EndPoint;
                }
                else {
                    quadMesh[row, colCount-1] = rowEdges.LastElement.StartPoint;
                }
            }
            double epsilon = 1.7976931348623158e+307;
            // Knots are clamped in both directions before the surface is built from the grid.
            IwQuadMeshToNurbsPrecise.ClampKnots(quadMesh, rowCount, colCount, true, true);
            return IwQuadMeshToNurbsPrecise.BuildSurface(quadMesh, rowCount, colCount, epsilon, false);
        }

        /// <summary>
        /// Builds FinalSurface from a subset of the area's own faces. Each border edge starting at
        /// a valence-2 vertex is tried as a corner. The first that yields a full grid sets
        /// FinalSurface and ends the search. If every try fails, FinalSurface is null; with no such
        /// edges it keeps its previous value.
        /// </summary>
        public void CreatePreciseSurface() {
            DrawSubsetsOfRings(1);
            
            CreateSubsetBrep(0);

            IwTArray<IwBSplineSurface> iwBSplineSurfaces = new IwTArray<IwBSplineSurface>();
            

            // This first pass builds a surface from each corner into a local list.
            foreach (IwPolyEdge cWStart in SubsetBrep.GetLaminaEdges()) {
                if (cWStart.StartVertex.ComputeValence() == 2) {
                    var surface = CreateSurfaceFromSubsetBrep(cWStart);
                    if(surface != null) {
                        iwBSplineSurfaces.Add(surface);
                    }
                }
            }

            foreach (var cWStart in SubsetBrep.GetLaminaEdges()) {
                if(cWStart.StartVertex.ComputeValence() == 2) {
                    FinalSurface = CreateSurfaceFromSubsetBrep(cWStart);
                    if(FinalSurface != null) {
                        return;
                    }
                }
            }

        }

        /// <summary>
        /// Marks single-face areas as blending faces, then stops unless the area has four sides. It
        /// rotates the sides so a pair with equal edge counts is placed suitably, repaves all rows
        /// but the top, and removes the first face left with more than four edges.
        /// </summary>
        public void RepaveNonQuadFacesToBoundary() {
            if (FacesInArea.Count == 1) {
                TypeOfArea = AreaType.BlendingFace;
            }

            if (BoundaryEdges.Size != 4) {
                return;
            }

            IwBoundaryEdge cwEdgeStartRow = BoundaryEdges[0];
            IwBoundaryEdge cwBoundaryEdgeOnRightSide = BoundaryEdges[1];
            IwBoundaryEdge ccwEdgeEndRow = BoundaryEdges[2];
            IwBoundaryEdge ccwBoundaryEdgeOnLeftSide = BoundaryEdges[3];

            int cwEdgeStartRowEdgeCount = cwEdgeStartRow.Edges.Size;
            int ccwEdgeEndRowEdgeCount = ccwEdgeEndRow.Edges.Size;
            int cWBoundaryEdgeOnRightSideSize = cwBoundaryEdgeOnRightSide.Edges.Size;
            int ccwBoundaryEdgeOnLeftSideSize = ccwBoundaryEdgeOnLeftSide.Edges.Size;

            // If both pairs match, the first branch handles it. Example: rows of 3 and 5 edges
            // with sides of 4 and 4 rotate by two, which in a four-entry array swaps opposite
            // sides and puts the 5-edge row at index 0. If neither pair matches, nothing changes.
            int unevenLoopFormat = Math.Abs(cwEdgeStartRowEdgeCount - ccwEdgeEndRowEdgeCount);
            int unevenRowFormat = Math.Abs(ccwBoundaryEdgeOnLeftSideSize - cWBoundaryEdgeOnRightSideSize);
            if (unevenLoopFormat == 0|| unevenRowFormat == 0) {
                if (unevenRowFormat == 0) {
                    if (ccwEdgeEndRowEdgeCount > cwEdgeStartRowEdgeCount) {
                        BoundaryEdges.RotateArray(2);
                    }
                }
                else if (unevenLoopFormat == 0) {
                    if (ccwBoundaryEdgeOnLeftSideSize > cWBoundaryEdgeOnRightSideSize) {
                        BoundaryEdges.RotateArray(3);
                    }
                    else {
                        BoundaryEdges.RotateArray(1);
                    }
                }


                // Locals are reread because rotation changed which side sits at each index.
                cwEdgeStartRow = BoundaryEdges[0];
                cwBoundaryEdgeOnRightSide = BoundaryEdges[1];
                ccwEdgeEndRow = BoundaryEdges[2];
                ccwBoundaryEdgeOnLeftSide = BoundaryEdges[3];

                RepaveAllButTopRow(cwBoundaryEdgeOnRightSide, ccwBoundaryEdgeOnLeftSide, cwEdgeStartRow, 99999999);
                IwPolyFace aboveSizeFourFace = null;
                foreach (IwPolyFace face in FacesInArea) {
                    if (face.GetNumberOfPolyEdges() > 4) {
                        aboveSizeFourFace = face;
                        break;
                    }
                }

                if (aboveSizeFourFace == null) {
                    return;
                }

                // The removed face is drawn over the freshly redrawn mesh after the erase.
                RemoveFace(aboveSizeFourFace);

                //This is cheating, but since we only denormalize one face, this is what can be done.
                Gfx.Erase();
                Exec.OrigPoly.DrawAndShow();
                aboveSizeFourFace.DrawAndShow();
                // The end row is unsewn and given the start row's new edge count, with an empty
                // set to collect boundary sides whose count becomes indeterminate.
                ccwEdgeEndRow.UnsewAndDisconnect();
                HashSet<IwBoundaryEdge> indeterminateeBoundaryEdges = new HashSet<IwBoundaryEdge>();
                ccwEdgeEndRow.PushNewEdgeCountToBoundaryEdge(cwEdgeStartRow.NewEdgeCount, indeterminateeBoundaryEdges);

            }
        }
    }
    
}
