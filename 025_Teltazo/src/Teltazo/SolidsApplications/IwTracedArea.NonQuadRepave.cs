/*
 * Reshapes a four-sided traced area whose opposite sides have unequal edge counts into faces that
 * can be paved as quads. RepaveNonQuadWithFaces reads the four boundary edges and sends strongly
 * uneven areas to RepaveTriangularFace. Otherwise it rotates BoundaryEdges so the chosen sides
 * come first, peels rows with RepaveAllButTopRow, and hands a leftover face with more than four
 * edges to a new IwTracedArea that repeats the process. RepaveTriangularFace inserts two interior
 * vertices evaluated on ApproximatingSurface, splits the face around them, records their valences
 * in Exec, repaves each piece as its own area and smooths interior vertices. SubdivideEdge places
 * vertices along an edge at even steps in UV space, and all steps edit the poly brep in place.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsApplications{
    /// <summary>
    /// Represents an area traced by the pave logic.  This area can be represented by a face,
    /// quad area, multi-quad area, or blending areas.
    /// </summary>
	public partial class IwTracedArea : IwAObject{

		/// <summary>
		/// Splits a four-sided area whose opposite sides differ strongly in edge count into faces
		/// around two new interior vertices, then repaves each piece as a four-sided area. Reads
		/// four entries of BoundaryEdges and uses ApproximatingSurface before any check. When the
		/// counts cannot be balanced it asserts and returns, with only the boundary order changed.
		/// </summary>
		public void RepaveTriangularFace()
		{

            // The smallest side of the triangle should be used as the base for this calculation.
            // So first rotate the array so it starts with the smalled boundary edge.

            var be1=BoundaryEdges[0];
            var be2=BoundaryEdges[1];
            var be3=BoundaryEdges[2];
            var be4=BoundaryEdges[3];

            // Edge counts per side; sides 0 and 2 form one opposite pair, sides 1 and 3 the other.
            var e1=be1.Edges.Size;
            var e2=be2.Edges.Size;
            var e3=be3.Edges.Size;
            var e4=be4.Edges.Size;

            // Each ratio is shorter over longer within a pair, so 1.0 means equal and small values
            // mean uneven. Example: e1=8, e3=2 gives 0.25, and e2=e4=5 gives 1.0, so the first
            // pair becomes the base.
            var rat1=1.0 * Math.Min(e1, e3) / Math.Max(e1, e3);
            var rat2=1.0 * Math.Min(e4, e2) / Math.Max(e4, e2);

            // The pair with the lower ratio, the more uneven one, is oriented into positions 0 and
            // 2; on a tie the second pair is used.
            if (rat1<rat2)
            {
                if (e3>e1)
                {
                    // Rotating four entries by 2 swaps each side with its opposite, so the longer
                    // side of this pair becomes side 0.
                    BoundaryEdges.RotateArray(2);
                }
            }
            else
            {
                // Rotation by 3 or 1 brings one side of the second pair to the front, chosen by
                // whether e4 or e2 is longer.
                if (e4>e2)
                {
                    BoundaryEdges.RotateArray(3);
                }
                else
                {
                    BoundaryEdges.RotateArray(1);
                }

            }

            // Reset the values
            be1=BoundaryEdges[0];
            be2=BoundaryEdges[1];
            be3=BoundaryEdges[2];
            be4=BoundaryEdges[3];

            e1=be1.Edges.Size;
            e2=be2.Edges.Size;
            e3=be3.Edges.Size;
            e4=be4.Edges.Size;

            // diff is the imbalance of sides 1 and 3, diffBase the excess of side 0 over side 2,
            // and toRepave that excess less two. In the example diff=0, diffBase=6, toRepave=4.
            var diff=Math.Abs(e4-e2);
            var diffBase=e1-e3;
            var toRepave=diffBase-2;

            int oddOrEven=0;
            if (IwMath.IsOddNumber(diffBase))
            {
                oddOrEven=1;
            }

            // The base excess must be at least the side imbalance plus two, or the counts are
            // rejected.
            if (toRepave<diff)
            {
                IwAssert.Fails("Bad Count");
                return;
            }

            // if the number of faces to repave is odd and number of faces to remove of of the same parity then fail
            if (IwMath.IsEvenNumber(diff) && IwMath.IsOddNumber(diffBase))
            {
                // An odd base excess is accepted only together with an odd side imbalance.
                IwAssert.Fails("Bad Count");
                return;
            }

            if (diff==0 && oddOrEven>0)
            {
                IwAssert.Fails("Bad Count");
                return;
            }

            // When side 2 has one edge the area is left unsplit.
            if (e3==1)
            {
                return;
            }

            // A single face with short sides is filled with paving instead.
            if (e4<=2 && e2<=2 && FacesInArea.Count==1)
            {
                // The single face is filled by QuadFillFacesWithPaving into a separate brep, the
                // faces it reports are deleted from the original poly brep, the paved faces are
                // copied in and sewn at the brep tolerance, and the area's faces are replaced by
                // the copies.
                var facesToPave=new IwTArray<IwPolyFace>(FacesInArea);
                IwQuadPaving.QuadFillFacesWithPaving(Exec.OrigPoly, Exec.Mesh, 10, 2.0, facesToPave, false, true, out bool _, out bool _, out IwPolyBrep pavedBrep, out IwTArray<IwPolyFace> pavedFaces, false, true);
                Exec.OrigPoly.DeletePolyFaces(pavedFaces, false, true, true);

                var copiedMap=new Dictionary<object, object>();
                var sourceMap=new Dictionary<object, object>();
                // copiedMap receives the copies; only its IwPolyFace values are added to the area
                // below.
                Exec.OrigPoly.CopyFacesFrom(pavedBrep, pavedBrep.GetPolyFaces(), false, false, sourceMap, copiedMap, false, false);
                Exec.OrigPoly.Sew(Exec.OrigPoly.Tolerance, true, false, false, out int _, out int _, false, false, null, true);

                // Only the first reported paved face is removed from FacesInArea, which held a
                // single face on this path.
                FacesInArea.Remove(pavedFaces.FirstElement);
                foreach (var pair in copiedMap)
                {
                    if (pair.Value is IwPolyFace)
                    {
                        AddFace(pair.Value as IwPolyFace);
                    }
                }

                // Boundary edges are rebuilt because the area's faces were replaced.
                CreateBoundaryEdges(10000);
                return;
            }


            // Side 2's count is split into a floor half and a ceiling half, and the remaining
            // edges of side 0 are split the same way. Example: e1=8, e3=2 gives halves 1 and 1,
            // diffDivided=6, halves 3 and 3.
            int e1Floor=e3/2;
            int e1Ceiling=e3-e1Floor;
            int diffDivided=e1-e1Floor-e1Ceiling;

            int diffDividedFloor=diffDivided/2;
            int diffDividedCeil=diffDivided-diffDividedFloor;

            // totalRows equals e3; removeRho is what remains of side 1 after those rows and the
            // floor half of the excess, in the example 5-2-3=0.
            int totalRows=e1Floor+e1Ceiling;
            int removeRho=e2-totalRows-diffDividedFloor;

            // Too few rows against removeRho resets the rows to a third of removeRho. Example:
            // e2=20, totalRows=2, floor half 2 gives removeRho=16; 2<8, so totalRows=5 and
            // removeRho=13.
            if (totalRows<removeRho/2)
            {
                totalRows=removeRho/3;
                removeRho=e2-totalRows-diffDividedFloor;
            }

            // Both counts become fractions of the mean of sides 1 and 3 and set how far the
            // interior vertices sit from the v ends. Example: totalRows=2 with mean 5 gives
            // afPeel=0.4.
            double afPeel=totalRows/((e4+e2)/2.0);
            double rhoPeel=removeRho/((e4+e2)/2.0);


            // pe1 lies on side 0 past the floor halves of side 2 and of the excess; pe2 lies on
            // side 2, e1Floor edges from its end.
            var startEdge=e1Floor+diffDividedFloor;
            var pe1=be1.Edges[startEdge];

            var pe2=be3.Edges[be3.Edges.Size-e1Floor];

            var getUVStartPoint=pe1.StartVertex.Point;
            var uv1=default(IwVector2d);
            // The start point's parameters orient the surface: u outside 0.1..0.9 swaps the
            // parameters and v above 0.9 reverses v. Each change is followed by a new projection
            // so uv1 matches the current parameterization.
            ApproximatingSurface.DropPoint(getUVStartPoint, ref uv1);
            var uvBounds=ApproximatingSurface.NaturalUVDomain;
            if (uv1.x>0.9 || uv1.x<0.1)
            {
                ApproximatingSurface.SwapUV();
            }

            ApproximatingSurface.DropPoint(getUVStartPoint, ref uv1);
            if (uv1.y>0.9)
            {
                ApproximatingSurface.Reverse(IwSrfParamType.V);
            }

            ApproximatingSurface.DropPoint(getUVStartPoint, ref uv1);
            // The first interior point keeps the start point's u and sits at v equal to 0.85 times
            // rhoPeel.
            var afUV=new IwVector2d(uv1.x, rhoPeel*0.85);



            var getUVEndPoint=pe2.StartVertex.Point;
            var uv2=default(IwVector2d);
            ApproximatingSurface.DropPoint(getUVEndPoint, ref uv2);

            // The second interior point sits at v = 1 - afPeel, for example 0.6 when afPeel is
            // 0.4.
            var rho=new IwVector2d(uv2.x, 1.0-afPeel);
            // Both interior points take the average u of the two projections, so they share one
            // line of constant u.
            double avgV=(afUV.x+rho.x)/2;
            afUV.x=avgV;
            rho.x=avgV;

            var af=default(IwVector3d);
            var rh=default(IwVector3d);
            // Points are evaluated on the surface and rounded before vertices are made from them.
            ApproximatingSurface.EvaluatePoint(afUV, ref af);
            ApproximatingSurface.EvaluatePoint(rho, ref rh);
            af.Round();
            rh.Round();

            var tol=Exec.OrigPoly.Tolerance;

            // Each interior point becomes an isolated vertex loop in its face and is joined by an
            // edge from the chosen boundary edge; start and startEndVertex are these connecting
            // edges and anchor the splits below.
            pe1.PolyFace.MakeSingleVertexLoop(af, tol, out var afVertex, out IwPolyEdge _, out IwPolyLoop _);
            pe1.PolyFace.MakeEdgeToSingleVertexLoop(pe1, afVertex, out var start);

            pe2.PolyFace.MakeSingleVertexLoop(rh, tol, out var rhoVertex, out IwPolyEdge _, out IwPolyLoop _);
            pe1.PolyFace.MakeEdgeToSingleVertexLoop(pe2, rhoVertex, out var startEndVertex);

            // The connecting edges get removeRho-1 and totalRows-1 extra vertices, spaced in UV
            // between the interior point and the boundary point; a count of zero or less adds
            // none.
            SubdivideEdge(removeRho-1, start, afUV, uv1);
            SubdivideEdge(totalRows-1, startEndVertex, rho, uv2);




            // Now split the face up.

            var newFaces=new IwTArray<IwPolyFace>();
            // Four splits join boundary edges to the second interior vertex: two on side 0 at the
            // floor and ceiling offsets, one on side 3 at totalRows, one on side 1 totalRows edges
            // from its end. Each new edge is subdivided toward rho and each new face collected.
            var connectionPE=be1.Edges[e1Floor];
            var uvC=default(IwVector2d);
            ApproximatingSurface.DropPoint(connectionPE.StartPoint, ref uvC);
            connectionPE.PolyFace.MakeManifoldEdge(connectionPE, startEndVertex, false, out var splitEdge1, out _, out var newFace, false);
            SubdivideEdge(removeRho-1+diffDividedCeil, splitEdge1, uvC, rho);
            newFaces.Add(newFace);


            // The anchor for the second split is read after the first split has changed the edges
            // around that vertex.
            var connectionPE2=startEndVertex.Radial.CCWPolyEdge;

            var connectionPE3=be1.Edges[be1.Edges.Size-e1Ceiling];
            var uvC2=default(IwVector2d);
            ApproximatingSurface.DropPoint(connectionPE3.StartPoint, ref uvC2);
            connectionPE3.PolyFace.MakeManifoldEdge(connectionPE3, connectionPE2, false, out var splitEdge2, out _, out newFace, false);
            SubdivideEdge(removeRho-1+diffDividedFloor, splitEdge2, uvC2, rho);
            newFaces.Add(newFace);


            var connectionPE4=be4.Edges[totalRows];
            var uvC3=default(IwVector2d);
            ApproximatingSurface.DropPoint(connectionPE4.StartPoint, ref uvC3);
            connectionPE4.PolyFace.MakeManifoldEdge(connectionPE4, startEndVertex, false, out var splitEdge3, out _, out newFace, false);
            SubdivideEdge(e1Floor-1, splitEdge3, uvC3, rho);
            newFaces.Add(newFace);

            var connectionPE5=be2.Edges[be2.Edges.Size-totalRows];
            var uvC4=default(IwVector2d);
            ApproximatingSurface.DropPoint(connectionPE5.StartPoint, ref uvC4);
            connectionPE5.PolyFace.MakeManifoldEdge(connectionPE5, startEndVertex.Radial.CCWPolyEdge, false, out var splitEdge4, out _, out newFace, false);
            SubdivideEdge(e1Ceiling-1, splitEdge4, uvC4, rho);
            newFaces.Add(newFace);


            // fpe4 and fpe5 walk from the second interior vertex along neighbouring edges,
            // stepping diffDividedCeil and diffDividedFloor-1 times, to reach the edges the last
            // two splits join to the first interior vertex.
            var fpe4=startEndVertex.CWPolyEdge.Radial.CWPolyEdge.Radial;
            var fpe5=fpe4.CWPolyEdge;

            for (var iii=0; iii<diffDividedCeil; iii++)
            {
                fpe4=fpe4.CCWPolyEdge;
            }

            for (var iii=0; iii<diffDividedFloor-1; iii++)
            {
                fpe5=fpe5.CWPolyEdge;
            }

            // These two splits route the excess of side 0 to the first interior vertex,
            // subdividing their new edges toward afUV.
            fpe4.PolyFace.MakeManifoldEdge(fpe4, start, false, out var splitEdge5, out _, out newFace, false);
            var uvC5=default(IwVector2d);
            ApproximatingSurface.DropPoint(fpe4.StartPoint, ref uvC5);
            SubdivideEdge(diffDividedCeil-1, splitEdge5, uvC5, afUV);
            newFaces.Add(newFace);

            fpe5.PolyFace.MakeManifoldEdge(fpe5, start, false, out var splitEdge6, out _, out newFace, false);
            var uvc6=default(IwVector2d);
            ApproximatingSurface.DropPoint(fpe5.StartPoint, ref uvc6);
            SubdivideEdge(diffDividedFloor-1, splitEdge6, uvc6, afUV);
            newFaces.Add(newFace);

            // Exec records valences for the new corners: 5 at the second interior vertex, 3 at the
            // first, 4 elsewhere. RepaveNonQuadWithFaces reads these records to choose rotations
            // and row counts.
            Exec.AddOriginalVertexValence(startEndVertex.StartVertex, 5);
            Exec.AddOriginalVertexValence(start.StartVertex, 3);
            Exec.AddOriginalVertexValence(fpe4.StartVertex, 4);
            Exec.AddOriginalVertexValence(fpe5.StartVertex, 4);

            Exec.AddOriginalVertexValence(connectionPE4.StartVertex, 4);
            Exec.AddOriginalVertexValence(connectionPE5.StartVertex, 4);

            Exec.AddOriginalVertexValence(connectionPE4.StartVertex, 4);
            Exec.AddOriginalVertexValence(connectionPE5.StartVertex, 4);

            Exec.AddOriginalVertexValence(pe1.StartVertex, 4);
            Exec.AddOriginalVertexValence(connectionPE.StartVertex, 4);
            Exec.AddOriginalVertexValence(connectionPE3.StartVertex, 4);


            // This area's remaining boundary is rebuilt as one big face, marked four-sided and
            // repaved before the split-off faces are handled.
            CreateBoundaryEdgesOfBigFace(10000);
            BuildSubEdges();
            TypeOfArea=AreaType.FourSided;

            RepaveWithFaces(false);

            // Each collected face becomes its own four-sided area with a surface built from this
            // area's, and is repaved; a piece that still has one face is marked as blending.
            var al=new IwTArray<IwTracedArea>();
            for (var iii=0; iii<newFaces.Size; iii++)
            {
                var fa=new IwTArray<IwPolyFace>();
                fa.Add(newFaces[iii]);
                newFaces[iii].ComputeFaceNormal(true, true);

                var t=new IwTracedArea(Exec, fa);
                t.TypeOfArea=AreaType.FourSided;
                t.ApproximatingSurface=new IwBSplineSurface(ApproximatingSurface);

                al.Add(t);

                t.CreateBoundaryEdgesOfBigFace(10000);
                t.BuildSubEdges();
                t.RepaveWithFaces(false);

                if (t.FacesInArea.Count==1)
                {
                    t.TypeOfArea=AreaType.BlendingFace;
                }
            }



            var allFacesInAreas=new HashSet<IwPolyFace>();
            // This area joins the list so every area's boundaries are rebuilt and all their faces
            // feed the vertex search.
            al.Add(this);

            foreach(var a in al)
            {
                allFacesInAreas.UnionWith(a.FacesInArea);
                a.CreateBoundaryEdges(10000);
                a.BuildSubEdges();
            }

            var verticesInFace=new HashSet<IwPolyVertex>();
            var verticesOnBoundary=new HashSet<IwPolyVertex>();
            // Only interior vertices are smoothed; boundary vertices keep their positions.
            IwPolyBrep.FindInteriorAndBoundaryVerticesOfFaces(allFacesInAreas, verticesInFace, verticesOnBoundary);

            // Move the vertices to fit a splinesurface, this makes the pave nicer.
            var tArray=new IwTArray<IwPolyVertex>(verticesInFace);

            // Smoothing uses the approximating surface when present and a count of 50 otherwise,
            // then runs again against Exec.Mesh with 0.5.
            if (ApproximatingSurface!=null)
            {
                Exec.OrigPoly.SmoothVerticesWithIntersection(tArray, ApproximatingSurface, 5, 1.0);
            }
            else
            {
                Exec.OrigPoly.SmoothVerticesWithIntersection(tArray, null, 50, 1.0);
            }


            Exec.OrigPoly.SmoothVerticesWithIntersection(tArray, null, 5, 0.5, Exec.Mesh);
		}

        /// <summary>
        /// Subdivides the edge by specified number of new vertices.
        /// </summary>
        /// <param name="numberOfNewVertices"></param>
        /// <param name="edgeToSubdivide"></param>
        /// <param name="startUV"></param>
        /// <param name="endUV"></param>
        public void SubdivideEdge(int numberOfNewVertices, IwPolyEdge edgeToSubdivide, IwVector2d startUV, IwVector2d endUV)
		{
			// Places numberOfNewVertices points at equal parameter steps between endUV and
			// startUV, ends excluded, evaluated on ApproximatingSurface. Example: 3 vertices use
			// fractions 0.25, 0.5 and 0.75 measured from endUV. Zero or a negative count adds
			// nothing.
			for (int i = 1; i <= numberOfNewVertices; i++)
			{
				double iterate = (double)i / ((double)numberOfNewVertices + 1.0);
				var uv = endUV + iterate * (startUV - endUV);
				var newVertex = default(IwVector3d);
				ApproximatingSurface.EvaluatePoint(uv, ref newVertex);
				// Every vertex splits edgeToSubdivide itself; the split's output edge and vertex
				// are discarded.
				edgeToSubdivide.PolyBrep.MakeVertexSplitPolyEdge(edgeToSubdivide, newVertex, out IwPolyEdge _, out IwPolyVertex _);
			}
		}


		// This will remove the last face from the area, create a new area and
		// repave with the right shapes.
		public void RepaveNonQuadWithFaces()
		{

            // A one-face area is marked as blending up front, and the mark stays if the method
            // returns early.
            if (FacesInArea.Count==1)
            {
                TypeOfArea=AreaType.BlendingFace;
            }

            // Only areas with four boundary edges are processed.
            if (BoundaryEdges.Size!=4)
            {
                return;
            }

            var be1=BoundaryEdges[0];
            var be2=BoundaryEdges[1];
            var be3=BoundaryEdges[2];
            var be4=BoundaryEdges[3];

            var e1=be1.Edges.Size;
            var e2=be2.Edges.Size;
            var e3=be3.Edges.Size;
            var e4=be4.Edges.Size;

            var rat1=1.0 * Math.Min(e1, e3) / Math.Max(e1, e3);
            var rat2=1.0 * Math.Min(e4, e2) / Math.Max(e4, e2);

            // If either pair has a short-to-long ratio under 0.6, for example 5 against 10, the
            // triangular split is used instead.
            if (Math.Min(rat1, rat2)<0.6)
            {
                RepaveTriangularFace();
                return;
            }

            // An area with both sides of a pair at three edges or fewer is left unchanged.
            if (e1<=3 && e3<=3)
            {
                return;
            }

            if (e2<=3 && e4<=3)
            {
                return;
            }


            // diff and diff2 are each pair's imbalance, v1 and v2 that imbalance over the pair's
            // total, and shorter and shorter2 each pair's smaller count.
            var diff=Math.Abs(e1-e3);
            var diff2=Math.Abs(e4-e2);


            var v1=1.0 * diff/(e1+e3);
            var v2=1.0 * diff2/(e4+e2);

            var shorter=Math.Min(e3, e1);
            var shorter2=Math.Min(e4, e2);

            int numberOfRowsToRepave=0;

            var foundTopSubdivisionRow=false;


            // A pair whose shorter side is under half of the other pair's shorter side goes to
            // positions 0 and 2 and sets the top-row flag; otherwise the pair with larger relative
            // imbalance goes there. Example: e1=6, e3=4, e2=e4=5 gives v1=0.2, v2=0, so the order
            // stays.
            if (shorter*2<shorter2)
            {
                if (e3>e1)
                {
                    BoundaryEdges.RotateArray(2);
                    // In this branch the flag is set only when a rotation happens.
                    foundTopSubdivisionRow=true;
                }
            }
            else if (shorter2*2<shorter)
            {
                foundTopSubdivisionRow=true;

                if (e4>e2)
                {
                    BoundaryEdges.RotateArray(3);
                }
                else
                {
                    BoundaryEdges.RotateArray(1);
                }
            }
            else if (v1<v2)
            {
                if (e4>e2)
                {
                    BoundaryEdges.RotateArray(3);
                }
                else
                {
                    BoundaryEdges.RotateArray(1);
                }
            }
            else if (e3>e1)
            {
                BoundaryEdges.RotateArray(2);
            }

            // reset these.
            be1=BoundaryEdges[0];
            be2=BoundaryEdges[1];
            var be3a=BoundaryEdges[2];
            be4=BoundaryEdges[3];



            // The first poly edge of each side starts at that side's corner vertex.
            var lpe1=be1.Edges.FirstElement;
            var lpe2=be2.Edges.FirstElement;
            var lpe3=be3a.Edges.FirstElement;
            var lpe4=be4.Edges.FirstElement;



            // When either pair has a one-edge side, the area is skipped if its corner angles
            // include one over 125 degrees and one under 55.
            if (shorter==1 || shorter2==1)
            {
                var vertexAngle1=lpe1.CCWVector.AngleBetweenInDegrees(lpe1.CWPolyEdge.CWVector);
                var vertexAngle2=lpe2.CCWVector.AngleBetweenInDegrees(lpe2.CWPolyEdge.CWVector);
                var vertexAngle3=lpe3.CCWVector.AngleBetweenInDegrees(lpe3.CWPolyEdge.CWVector);
                var vertexAngle4=lpe4.CCWVector.AngleBetweenInDegrees(lpe4.CWPolyEdge.CWVector);

                var higherAngle=Math.Max(Math.Max(vertexAngle1, vertexAngle2), Math.Max(vertexAngle3, vertexAngle4));
                var lowerAngle=Math.Min(Math.Min(vertexAngle1, vertexAngle2), Math.Min(vertexAngle3, vertexAngle4));

                if (higherAngle>125 && lowerAngle<55)
                {
                    return;
                }

            }


            // Now make sure we rotate the array so all vertices are quad valence on the top row.  That way, we can stop on the
            // shorter.

            int t1=4;
            // Corner valences default to 4 unless Exec recorded another value, such as the 3 and 5
            // written by RepaveTriangularFace.
            if (Exec.OriginalVertexValence.ContainsKey(lpe1.StartVertex))
            {
                t1=Exec.OriginalVertexValence[lpe1.StartVertex];
            }

            int t2=4;
            if (Exec.OriginalVertexValence.ContainsKey(lpe2.StartVertex))
            {
                t2=Exec.OriginalVertexValence[lpe2.StartVertex];
            }

            int t3=4;
            if (Exec.OriginalVertexValence.ContainsKey(lpe3.StartVertex))
            {
                t3=Exec.OriginalVertexValence[lpe3.StartVertex];
            }

            int t4=4;
            if (Exec.OriginalVertexValence.ContainsKey(lpe4.StartVertex))
            {
                t4=Exec.OriginalVertexValence[lpe4.StartVertex];
            }

            // Any valence-3 corner sets three rows to repave. With the flag, a valence-3 corner on
            // side 3 or 2 rotates by 2 only when sides 0 and 1 start at no valence-3 corner.
            // Without it, the rotation depends on which corners carry valence 3; the t values are
            // not reread after rotating.
            if (foundTopSubdivisionRow)
            {
                if (t4==3 || t3==3)
                {
                    if (t2!=3 && t1!=3)
                    {
                        numberOfRowsToRepave=3;
                        BoundaryEdges.RotateArray(2);
                    }

                }

                if (t2==3 || t1==3)
                {
                    numberOfRowsToRepave=3;
                }
            }
            else
            {
                if (t4==3 || t3==3)
                {
                    if (t2==4 && t1==4)
                    {
                        numberOfRowsToRepave=3;
                        BoundaryEdges.RotateArray(2);
                    }
                    else if (t2==3 && t3==3)
                    {
                        numberOfRowsToRepave=3;
                        BoundaryEdges.RotateArray(1);
                    }
                    else if (t1==3 && t4==3)
                    {
                        numberOfRowsToRepave=3;
                        BoundaryEdges.RotateArray(3);
                    }
                    else
                    {
                        numberOfRowsToRepave=3;
                    }

                }
            }

            // Reset these.
            be1=BoundaryEdges[0];
            be2=BoundaryEdges[1];
            var be3c=BoundaryEdges[2];
            var be4a=BoundaryEdges[3];

            // If we are still at zero rows, then choose the rows to repave based on a ratio of the number
            // of faces on the top/bottom,


            if (numberOfRowsToRepave==0)
            {
                // Without a valence-3 corner the count comes from sides 3 and 1. Equal sizes give
                // size minus 2. Otherwise a difference over the mean above 0.5 skips the area,
                // above 0.30 uses half the bottom rounded up (10 against 7: 0.35, so 5 rows), and
                // smaller uses size minus 3 (10 against 9: 7).
                var sizeOfBottom=be4a.Edges.Size;
                var sizeOfTop=be2.Edges.Size;

                if (sizeOfBottom==sizeOfTop)
                {
                    numberOfRowsToRepave=sizeOfBottom-2;
                }
                else
                {
                    var rat=1.0 * Math.Abs(sizeOfBottom-sizeOfTop)/((sizeOfBottom+sizeOfTop)/2.0);

                    if (rat>0.5)
                    {
                        return;
                    }
                    else if (rat>0.30)
                    {

                        numberOfRowsToRepave=sizeOfBottom-sizeOfBottom/2;
                    }
                    else
                    {
                        numberOfRowsToRepave=sizeOfBottom-3;
                    }

                }

            }

            // Now repave all but the top row!
            if (numberOfRowsToRepave>2)
            {
                // Repaving runs only for more than two rows, with side 1 as right, side 3 as left
                // and side 0 as bottom.
                RepaveAllButTopRow(be2, be4a, be1, numberOfRowsToRepave);
            }


            // There should be only one face left in the array.  So break it out and use it to fix the topology
            if (FacesInArea.Count==1)
            {
                // One remaining face leaves nothing to hand on.
                return;
            }

            IwPolyFace f=null;
            foreach (var ff in FacesInArea)
            {
                // The first face found with more than four edges is taken, so enumeration order of
                // FacesInArea decides among several.
                var nNumber=ff.GetNumberOfPolyEdges();

                if (nNumber>4)
                {
                    f=ff;
                    break;
                }
            }


            // With no such face the area stays as it is.
            if (f==null)
            {
                return;
            }

            // The face moves to a new traced area with a surface built from this area's; both
            // rebuild boundaries before the new area runs this method on itself, handing on at
            // most one face per call.
            RemoveFace(f);
            var ar=new IwTArray<IwPolyFace>();
            ar.Add(f);
            f.ComputeFaceNormal(true, true);

            // Now create a traced area with this face.
            var t=new IwTracedArea(Exec, ar);
            t.ApproximatingSurface=new IwBSplineSurface(ApproximatingSurface);

            CreateBoundaryEdges(10000);
            BuildSubEdges();
            t.CreateBoundaryEdgesOfBigFace(10000);
            t.BuildSubEdges();

            t.RepaveNonQuadWithFaces();

            t.CreateBoundaryEdgesOfBigFace(10000);
            t.BuildSubEdges();

            // A child that still holds one face after its pass is marked as blending.
            if (t.FacesInArea.Count==1)
            {
                t.TypeOfArea=AreaType.BlendingFace;
            }

        }

        /// <summary>
        /// Rows of faces are repaved.  The top row is not repaved.  The maxRowsToRepave sets a limit to the
        /// number of rows to repave.
        /// </summary>
        /// <param name="beRight"></param>
        /// <param name="beLeft"></param>
        /// <param name="beBottom"></param>
        /// <param name="maxRowsToRepave"></param>
        public void RepaveAllButTopRow(IwBoundaryEdge beRight, IwBoundaryEdge beLeft, IwBoundaryEdge beBottom, int maxRowsToRepave=99999999)
		{

            // Rows follow the right side, capped by the shorter of left and right minus one and by
            // maxRowsToRepave. Each row adds colNumFaces vertices, one fewer than the bottom's
            // edge count.
            var minRowOfLeftRight=Math.Min(beRight.Edges.Size, beLeft.Edges.Size)-1;
            var colNumFaces=beBottom.Edges.Size-1;

            // Out values of the closest-point queries, reused across all rows.
            bool isOnSurface=false;
            double distance=0.0;
            bool isClose=false;
            var closestPoint=default(IwVector3d);

            for (int i = 0; i < minRowOfLeftRight; i++)
            {
                if (i>=maxRowsToRepave)
                {
                    break;
                }

                var lpe3=beRight.Edges[i];
                // Row i pairs right edge i with left edge size-i-1, counted from the end of the
                // left side.
                int rightEdgeNumber=beLeft.Edges.Size-i-1;
                if (rightEdgeNumber<0)
                {
                    rightEdgeNumber=0;
                }

                var lp=beLeft.Edges[rightEdgeNumber];

                // The row runs from the end of the right edge to the start of the left edge.
                var last=lpe3.EndPoint;
                var left=lp.StartPoint;

                var lastUV=IwVector2d.Zero;
                var leftUV=IwVector2d.Zero;
                var perimList=new IwTArray<IwVector3d>();
                if (ApproximatingSurface!=null)
                {

                    // With a surface, the row is sampled in UV as colNumFaces*3 points on the
                    // straight segment plus the exact left end, fitted with a B-spline curve and
                    // resampled to colNumFaces+1 equally spaced points. Example: colNumFaces=4
                    // gives 13 samples, first fitting argument 8, and 5 points.
                    ApproximatingSurface.ClosestPoint(last, ref isOnSurface, ref distance, ref lastUV);
                    ApproximatingSurface.ClosestPoint(left, ref isOnSurface, ref distance, ref leftUV);

                    var deltaUV=leftUV-lastUV;

                    var pointsOnPerim=new IwTArray<IwVector3d>();
                    for (int iii=0; iii<colNumFaces*3; iii++)
                    {
                        var iste=1.0 * iii/(colNumFaces*3.0);
                        var ppp=lastUV+iste*deltaUV;
                        var pPoint=default(IwVector3d);
                        ApproximatingSurface.EvaluatePoint(ppp, ref pPoint);

                        pointsOnPerim.Add(pPoint);
                    }

                    var lastPoint=default(IwVector3d);
                    ApproximatingSurface.EvaluatePoint(leftUV, ref lastPoint);
                    pointsOnPerim.Add(lastPoint);

                    // QuadSize/10 is passed to EquallySpacedPoints together with the point count.
                    var sizeApprox=Exec.QuadSize/10.0;

                    IwBSplineCurve.CreateApproximatingCurve(Math.Max(5, colNumFaces*2), IwCurveParameterizationType.Uniform, 3, 3, pointsOnPerim, null, null, null, out var cc, false);

                    var interval=cc.NaturalInterval;
                    cc.EquallySpacedPoints(interval.Min, interval.Max, colNumFaces+1, sizeApprox, perimList, null);
                }


                // Each step adds a vertex inside the current face, links it from lpe3's CCW
                // neighbour, and splits the face from that new edge to pe, adding the split-off
                // face to the area.
                for (var f=0; f<colNumFaces; f++)
				{
                    var pe = lpe3.CWPolyEdge;
					var start = pe.StartPoint;

					// Without a surface the point is the next edge's start offset by lpe3's CCW
					// vector, moved onto the mesh when a closest point within mesh tolerance is
					// found.
					var newPoint = start + lpe3.CCWVector;

					var poly = lpe3.PolyFace;

                    if (ApproximatingSurface!=null)
                    {
                        // Point f+1 is used, so point 0 at the row's start is skipped.
                        newPoint=perimList[f+1];
                    }else if (Exec.Mesh!=null)
                    {
                        Exec.Mesh.ClosestPoint(newPoint, Exec.Mesh.Tolerance, ref isClose, ref closestPoint);

                        if (isClose)
                        {
                            newPoint=closestPoint;
                        }

                    }

                    poly.MakeSingleVertexLoop(newPoint, poly.Tolerance, out var newVertex, out var _, out var _);

                    poly.MakeEdgeToSingleVertexLoop(lpe3.CCWPolyEdge, newVertex, out var newEdge);
                    poly.MakeManifoldEdge(newEdge, pe, false, out var splitEdge, out var _, out var newFace, false);

                    if (newFace==null)
                    {
                        IwAssert.Fails();
                    }

                    AddFace(newFace);
                    // Taking the radial of the split edge moves work into the remaining face for
                    // the next column.
                    lpe3=splitEdge.Radial;

				}

                // After the columns, the remaining face is split with an edge from lpe3's CCW
                // neighbour to the edge two steps clockwise, giving the row's last face.
                lpe3.PolyFace.MakeManifoldEdge(lpe3.CCWPolyEdge, lpe3.CWPolyEdge.CWPolyEdge, false, out var _, out var _, out var lastFace, false);
                AddFace(lastFace);
			}
		}




	}
}
