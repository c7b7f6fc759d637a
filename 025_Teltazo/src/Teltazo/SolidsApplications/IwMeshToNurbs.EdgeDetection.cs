/*
 * Triangulates polygon faces of an IwPolyBrep mesh, collects feature edges, subdivides edges where
 * the two sides turn sharply against each other, and grows a face group outward by rings of
 * tangent neighbours. Most routines start from mesh.GetPolyEdges and then either fill a caller's
 * edge or face array or change the mesh topology in place. Edges and faces that have been visited
 * are tracked with the brep's marks, and each routine that marks calls NewMark before it starts.
 * Two routines hand index ranges of the edge list to a state object's ProcessRange through
 * Parallel.ForEach and read the state once the loop has returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Intersect;
using Teltazo.SolidsSharp.NurbsCurves;
using Teltazo.SolidsSharp.NurbsSurface;
using Teltazo.SolidsSharp.Polygon;
using AdvancedSorting;
using IwTArrayPolyFace = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace>;
using IwTArrayPolyEdge = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>;
using IwTArrayPolyLoop = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyLoop>;
using IwTArrayPolyVertex = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex>;
using IwVector3d = Teltazo.SolidsSharp.Core.IwVector3d;
using static System.Math;

namespace Teltazo.SolidsApplications
{
    public partial class IwMeshToNurbs  : IwAObject
    {
        #region support functions

        /// ////////////////////////////////////////////////////////////////////
        /// ////////////////////////////////////////////////////////////////////
        //*\brief Triangulate a poly face by connecting poly edges with small
        //* angles to create the fewest number of new triangles.
        public static IwStatus TriangulateSingleLoopNonPlanarPolyFace( IwPolyFace polyFace, IwTArray<IwPolyFace> rNewPolyFaces  )
        {
	        // The output is cleared first and then receives each face that MakeManifoldEdge
	        // returns during this call, while polyFace itself is split in place.
	        rNewPolyFaces.ReSet();

	        // Get edges
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            polyFace.GetPolyEdges( polyEdges );

            // Check each polyedge if it shares its end polyvertex with edge that share the
            // other end polyvertex. The closer the pair of edges is to parallel, the better for the
            // equality measure. Store the minimum equality measure for each polyedge in the mark array.
            const int countDegreesFactor 	= 10;
            const int faceCountFactor 		= 10;
            const double MAX_COST = 1.7976931348623158e+307;
            int n = 0;
            IwTArray<double> minMarkArray = new IwTArray<double>();
	        foreach( IwPolyEdge polyEdge in polyEdges )
	        {
		        // UserIndex1 ties each edge to its slot in minMarkArray, which caches that
		        // corner's cost; a stored 0.0 means the cost is not yet computed, so it is worked
		        // out on the next pass.
		        polyEdge.UserIndex1 = n;
            	minMarkArray.Add( 0.0 );
		        n++; // matches minMarkArray.Size
	        }

            IwTArray<IwPolyVertex> noUseVertices = new IwTArray<IwPolyVertex>();
	        // Each pass scores the corners, splits at the cheapest one, and repeats until the face
	        // has three edges or no corner is usable.
	        while( true )
	        {
		        double lowestCost = MAX_COST;
                int lowestCostIndex = 0;
                // The edges are fetched again on every pass because each split changes the loop of
                // polyFace.
                polyFace.GetPolyEdges( polyEdges );
                if( polyEdges.Size == 3 )
                {
                    break;
                }
		        for( int n2 = 0; n2 < polyEdges.Size; n2++ )
		        {
			        IwPolyEdge polyEdge = polyEdges[ n2 ];
			        IwPolyEdge cwPolyEdge = polyEdge.CWPolyEdge;
			        IwPolyEdge ccwPolyEdge = polyEdge.CCWPolyEdge;
			        // A corner needs both neighbouring edges, and an edge without them is never a
			        // candidate.
			        if( (cwPolyEdge == null) || (ccwPolyEdge == null) )
			        {
				        continue;
			        }
			        // Only uncached corners are scored here, so corners away from the last split
			        // keep the cost they had in earlier passes.
			        if( minMarkArray[ polyEdge.UserIndex1 ] == 0 )
			        {
				        IwPolyVertex thisPolyVertex = polyEdge.StartVertex;
				        IwPolyVertex cwPolyVertex = cwPolyEdge.StartVertex;
                        IwPolyVertex ccwPolyVertex = ccwPolyEdge.StartVertex;
                        double markValue = 0;

				        // If the two other edges are parallel, the cosine function converts the parallel edge
				        // counts into angles of 0 degrees. As the angle increases from 0, the equality measure
				        // increases from 1.0.
				        IwVector3d vec1 = ccwPolyVertex.Point - thisPolyVertex.Point;
				        IwVector3d vec2 = cwPolyVertex.Point - thisPolyVertex.Point;
				        // Nearly parallel vectors more than 170 degrees apart mean the corner is
				        // almost straight; it is skipped with its cost left at 0, so it is tried
				        // again on the next pass.
				        if( (vec1.IsParallelTo( vec2, 10.0 ) == true) && (vec2.AngleBetweenInDegrees( vec1 ) > 170.0) )
				        {
					        continue;
				        }
				        // The product of the two vectors serves as the corner direction; a length
				        // of 1e-9 or less means the vectors are degenerate, and the corner is
				        // skipped the same way.
				        IwVector3d bisectVec = vec1 * vec2;
				        if( bisectVec.Length() <= 1.0e-9 )
				        {
					        continue;
				        }
				        bisectVec.Unitize();

				        // Sum of normal angles
				        double totalNormalAngle = 0.0;
                        IwTArray<IwPolyFace> tempPolyFaces = new IwTArray<IwPolyFace>();
				        // Sums the angle between that direction and the normal of every face at
				        // the corner vertex; with two faces at 30 and 40 degrees the sum is 70,
				        // which adds 700 to the cost.
				        thisPolyVertex.GetPolyFaces( tempPolyFaces );
				        for( int n3 = 0; n3 < tempPolyFaces.Size; n3++ )
				        {
					        IwVector3d normal = tempPolyFaces[ n3 ].GetNormal();
					        totalNormalAngle += bisectVec.AngleBetweenInDegrees( normal );
				        }
				        markValue += totalNormalAngle * faceCountFactor;

				        double angleDeg = 0.0;
				        double polarityMeasure = 0.0;
				        // A concave corner is set to MAX_COST, and the small terms added after it
				        // cannot bring the value below MAX_COST, so it can never be chosen.
				        if( polyEdge.IsConvexCorner( bisectVec, ref angleDeg, ref polarityMeasure ) == false )
				        {
					        markValue = MAX_COST;
				        }
				        // For example, a 60 degree opening angle adds 600.
				        markValue += angleDeg * countDegreesFactor;

				        // If another point is inside the triangle, penalize this triangle.
				        IwStatus status = FindVerticesInTriangleOnPolyFace( polyFace, polyEdge, ccwPolyEdge, cwPolyEdge,
					        noUseVertices);  
				        // A non-empty noUseVertices after the call adds 100000, which is far above
				        // what the angle terms of a few faces add, so such a corner loses to
				        // almost any unpenalised one.
				        if( noUseVertices.Size > 0 )
				        {
					        markValue += 100000.0;
				        }

				        // Set the value
				        minMarkArray[ polyEdge.UserIndex1 ] = markValue;
			        }
			        // Only a strictly lower cost replaces the best, so ties keep the earliest
			        // edge.
			        if( minMarkArray[ polyEdge.UserIndex1 ] < lowestCost )
			        {
				        lowestCost = minMarkArray[ polyEdge.UserIndex1 ];
				        lowestCostIndex = n2;
			        }
		        } // end for

		        // When every candidate was skipped or is concave, the face is left only partly
		        // triangulated and success is still returned.
		        if( lowestCost >= MAX_COST )
		        {
			        return( IwStatus.IW_SUCCESS );
		        }

		        // Split the face by the lowest scoring of polyedges.
                IwPolyEdge polyEdge1 = polyEdges[ lowestCostIndex ];
                IwPolyEdge cwPolyEdge1 = polyEdge1.CWPolyEdge;
                IwPolyEdge ccwPolyEdge1 = polyEdge1.CCWPolyEdge;

                IwPolyEdge newPolyEdge = null;
                IwPolyLoop newPolyLoop = null;
                IwPolyFace newPolyFace = null;
                // Adds an edge between the CW and CCW neighbours of the chosen corner, which
                // splits polyFace in two; if no edge or face comes back, the loop stops and
                // success is returned.
                polyFace.MakeManifoldEdge( cwPolyEdge1, ccwPolyEdge1, false,
                    out newPolyEdge, out newPolyLoop, out newPolyFace );
		        if( (newPolyEdge == null) || (newPolyFace == null) )
		        {
			        return( IwStatus.IW_SUCCESS );
		        }
		        rNewPolyFaces.Add( newPolyFace );
		        // The three edges around the cut corner get cost 0 so they are scored again, and
		        // the new edge and its radial twin get fresh slots at the end of minMarkArray;
		        // each index equals Size before its Add, so it is always in range.
		        minMarkArray[ ccwPolyEdge1.UserIndex1 ] = 0.0;
		        minMarkArray[ cwPolyEdge1.UserIndex1 ] = 0.0;
		        minMarkArray[ polyEdge1.UserIndex1 ] = 0.0;
		        newPolyEdge.UserIndex1 = minMarkArray.Size;
		        minMarkArray.Add( 0.0 );
		        newPolyEdge.Radial.UserIndex1 = minMarkArray.Size;
		        minMarkArray.Add( 0.0 );
	        }

	        return( IwStatus.IW_SUCCESS );
        }

        /// ////////////////////////////////////////////////////////////////////
        /// ////////////////////////////////////////////////////////////////////
        //*\brief Triangulate quads with different gaussian normal estimates
        // at each vertex.
        public static void TriangulateInvalidQuads( IwPolyBrep mesh, double angleOfEdgeDeg )
        {
            // The state carries the parallel pass's inputs and results; angleOfEdgeDeg is stored
            // in its MaxLength field, and its Faces array is what the loop below triangulates.
            FaceEdgeAnalysisState state = new FaceEdgeAnalysisState();
            state.MaxLength = angleOfEdgeDeg;
            state.Faces = new IwTArrayPolyFace();
            state.PolyEdges = new IwTArrayPolyEdge();
            state.BoundaryEdges = new IwTArrayPolyEdge();
            state.FaceIndexMap = new Dictionary<IwPolyFace, int>();

            int nNew;
	        // The loop repeats until a pass leaves state.Faces empty, so edges created by one
	        // triangulation pass are examined by the next.
	        do
	        {
		        // All three arrays are cleared on each pass, and PolyEdges is reloaded from the
		        // mesh as it now stands.
		        state.Faces.ReSet();
		        state.BoundaryEdges.ReSet();
		        state.PolyEdges.ReSet();
		        mesh.GetPolyEdges( state.PolyEdges );

		        // A mesh with no edges returns at once.
		        if( state.PolyEdges.Size == 0 )
		        {
                    return;
		        }

                int nTotalEdges = state.PolyEdges.Size;
                // The index range is cut into chunks of nTotalEdges / ProcessorCount, at least 1,
                // so 1000 edges on 8 processors give ranges of 125, and 5 edges on 8 give ranges
                // of 1.
                int nPartitions = System.Environment.ProcessorCount;

                // The range delegate is created once and kept in state.RangeAction, so later
                // passes reuse it instead of creating a new one.
                System.Threading.Tasks.Parallel.ForEach(
                    System.Collections.Concurrent.Partitioner.Create(
                    0, nTotalEdges, Math.Max(1, nTotalEdges / nPartitions)),
                    state.RangeAction ?? (state.RangeAction = state.ProcessRange));

                // Faces are triangulated one at a time, and only after Parallel.ForEach has
                // returned.
                IwTArrayPolyFace newPolyFaces = new IwTArrayPolyFace();
		        foreach( var tPolyFace in state.Faces )
			        tPolyFace.TriangulateSimple( newPolyFaces );

		        nNew = state.Faces.Size;

	        } while( nNew != 0 );
	
        } // TriangulateInvalidQuads 

        /// ////////////////////////////////////////////////////////////////////
        /// ////////////////////////////////////////////////////////////////////
        public static void EdgeDetectionByFaceAngle( IwPolyBrep mesh, double angleOfEdgeDeg,
	        IwTArray<IwPolyEdge> edgesFound, bool CollectBiggerAngleEdgeOnly = false  )
        {
	        // edgesFound is cleared, then every mesh edge goes to InputEdgesDetectionByFaceAngle
	        // with the same angle and flag.
	        edgesFound.ReSet();

            IwTArrayPolyEdge polyEdges = new IwTArrayPolyEdge();
            mesh.GetPolyEdges( polyEdges );

	        InputEdgesDetectionByFaceAngle( polyEdges, angleOfEdgeDeg, edgesFound, CollectBiggerAngleEdgeOnly );
        }

        public static void ResetSmoothFlag( IwPolyBrep mesh )
        {
	        var polyEdges = new IwTArrayPolyEdge();
	        mesh.GetPolyEdges( polyEdges );
		
	        // Each edge the mesh returns is set back to smooth through its attribute record.
	        foreach( var edge in polyEdges )
	        {
		        ExtensionMethodsMeshToNurbs.Attr( edge ).IsSmooth = true;
	        }
        	
        } // ResetSmoothFlag
		

        /// //////////////////////////////////////////////////////////////////
        /// //////////////////////////////////////////////////////////////////
        public static void EdgeDetectionBySmoothingGroup( IwPolyBrep mesh,
	        IwTArrayPolyEdge edgesFound )
        {
	        // Found edges are appended to edgesFound, which is not cleared here.
	        IwTArrayPolyEdge polyEdges = new IwTArrayPolyEdge();
            IwTArrayPolyEdge radialPolyEdges = new IwTArrayPolyEdge();

	        mesh.GetPolyEdges( polyEdges );

            // The fresh mark lets each edge pair be handled once: the first side met is marked
            // together with its radial, so the other side is skipped when the loop reaches it.
            int nEdgeMark = mesh.NewMark();
            foreach( IwPolyEdge polyEdge in polyEdges )
	        {
		        if( polyEdge.IsMarked() == true )
		        {
			        continue;
		        }
		        polyEdge.Mark();

		        // Non-manifold edges are never reported, and all of their radials are marked so
		        // none of them is looked at again.
		        if( polyEdge.IsManifold() == false )
		        {
			        polyEdge.GetAllRadials( radialPolyEdges );
			        foreach( var tPolyEdge in radialPolyEdges )
				        tPolyEdge.Mark();
			        continue;
		        }
		        polyEdge.Radial.Mark();
		        // Only the first-visited side of a pair is added, so each edge between smoothing
		        // groups appears once, and groups are compared by plain equality.
		        if( polyEdge.PolyFace.m_lSmoothGroup != polyEdge.Radial.PolyFace.m_lSmoothGroup )
		        {
			        edgesFound.Add( polyEdge );
		        }
	        }
        } // EdgeDetectionBySmoothingGroup


        /// //////////////////////////////////////////////////////////////////
        /// //////////////////////////////////////////////////////////////////
        public void SubdivideTwistedEdges( IwPolyBrep mesh, double maxTwistAngle  )
        {
	        // This is the weight of the edge midpoint in a new split vertex; the remaining quarter
	        // comes from one eighth of a vertex in each side face.
	        const double KEEP_OLD_VAL_FACTOR = 0.75;

	        IwVector3d oldVert = new IwVector3d();
	        IwTArrayPolyEdge polyEdges = new IwTArrayPolyEdge();
            IwTArrayPolyEdge radialPolyEdges = new IwTArrayPolyEdge();

	        mesh.GetPolyEdges( polyEdges );
            IwTArrayPolyEdge twistedOriginalEdges = new IwTArrayPolyEdge();

            // The first phase visits each manifold edge pair once, using the same mark-both-sides
            // scheme, and keeps one side of each twisted pair.
            int nEdgeMark = mesh.NewMark();
            foreach( IwPolyEdge polyEdge in polyEdges )
	        {
		        if( polyEdge.IsMarked() == true )
		        {
			        continue;
		        }
		        polyEdge.Mark();

		        if( polyEdge.IsManifold() == false )
		        {
			        polyEdge.GetAllRadials( radialPolyEdges );
                    foreach( var tPolyEdge in radialPolyEdges )
					        tPolyEdge.Mark();
			        continue;
		        }

		        // WARNING: Valid only for closed brep meshes
		        IwPolyEdge radialPolyEdge = polyEdge.Radial;
		        if( radialPolyEdge != null )
		        {
			        radialPolyEdge.Mark();

            		// If the normal of one face is almost different from the normal of the
            		// other face, then measure this condition. If this condition is
            		// satisfied, then subdivide the vertices of this edge.
			        IwVector3d normal1 = ((IwPolyVertNormal)polyEdge.AuxillaryEdgeData).m_vNormal;
			        IwVector3d normal2 = ((IwPolyVertNormal)radialPolyEdge.AuxillaryEdgeData).m_vNormal;
            		bool edgesGood = true;
            		IwVector3d vec1 = polyEdge.CCWVector;
            		vec1.Unitize();
            		// Both stored normals are projected with ProjectToPlane against the unit edge
            		// direction before they are compared; a projection whose squared length is
            		// below 1e-24 counts as twisted.
            		normal1 = normal1.ProjectToPlane( vec1 );
            		normal2 = normal2.ProjectToPlane( vec1 );
			        if( (normal1.LengthSquared() < 1.0e-24) || (normal2.LengthSquared() < 1.0e-24) )
			        {
				        edgesGood = false;
			        }
			        else if( normal1.AngleBetweenInDegrees( normal2 ) > maxTwistAngle )
			        {
				        edgesGood = false;
			        }
			        // The pair is also twisted when the two faces' own normals differ by more than
			        // maxTwistAngle, so either test alone selects the edge.
			        IwVector3d normalPoly1 = polyEdge.PolyFace.GetNormal(true);
			        IwVector3d normalPoly2 = radialPolyEdge.PolyFace.GetNormal(true);
			        if( normalPoly1.AngleBetweenInDegrees( normalPoly2 ) > maxTwistAngle )
			        {
				        edgesGood = false;
			        }
			        if( edgesGood == false )
			        {
				        twistedOriginalEdges.Add( polyEdge );
			        }
		        } // if( radialPolyEdge != null )
	        } // IwPolyEdge polyEdge

	        IwTArrayPolyEdge tempFaces1 = new IwTArrayPolyEdge();
	        IwTArrayPolyFace newPolyFaces = new IwTArrayPolyFace();
	        IwTArrayPolyEdge newEdges = new IwTArrayPolyEdge();
            IwTArrayPolyEdge removeEdges = new IwTArrayPolyEdge();

	        // removeEdges is the work list of edges to split; it starts as the twisted edges and
	        // is then replaced by long edges found beside them.
	        removeEdges.Append( twistedOriginalEdges );
	        // A new mark is started so that marks left by the search above do not count in the
	        // splitting below.
	        nEdgeMark = mesh.NewMark();

	        // SMOOTH_FACTOR is 1/64.
	        const double SMOOTH_FACTOR = 0.015625;
	        IwTArrayPolyVertex vertList = new IwTArrayPolyVertex();
	        IwTArray<IwVector3d> newPositions = new IwTArray<IwVector3d>();
	        IwTArrayPolyVertex vertListCpy = new IwTArrayPolyVertex();
	        foreach( IwPolyEdge polyEdge in removeEdges )
	        {
		        polyEdge.Mark();
		        if( polyEdge.Radial != null ) polyEdge.Radial.Mark();
		        // Each end vertex of a twisted edge gets one smoothed position, computed now from
		        // unmoved neighbours and applied only after all splits; vertList and newPositions
		        // grow together, so entry n of one matches entry n of the other.
		        for( int n = 0; n < 2; n++ )
		        {
			        IwPolyVertex vert = polyEdge.GetVertexByIndex( n );
			        if( vertList.DoesContainElement( vert ) == false )
			        {
				        vertList.Add( vert );
				        // The first entry of the ring list is dropped, and the remaining entries
				        // serve as the neighbours, whose count is the valence.
				        vert.GetAdjacentVertexRings( 1, vertListCpy );
				        vertListCpy.RemoveAt(0);

				        double valence = vertListCpy.Size;
				        // factorC is (40 - factor^2)/64, the form of Loop's vertex weight; for
				        // valence 6, cos(60°)=0.5, so factor is 4 and factorC is 24/64 = 0.375,
				        // giving 0.625 of the old point plus 0.375 of the neighbours' average.
				        double factor = 3.0 + 2.0 * Cos( (2.0 * PI) / valence );
				        double factorC = SMOOTH_FACTOR * ( 40.0 - factor * factor );

				        IwVector3d oldFaceVert = (1.0 - factorC) * vert.Point;

				        foreach( var adj in vertListCpy )
				        {
					        oldFaceVert += adj.Point * factorC / valence;
				        }
				        newPositions.Add( oldFaceVert );
			        }
		        } // int n
	        } // polyEdge

	        // Now triangulate until the operation causes no more changes
	        do
	        {
		        // Collect faces of the edges to remove
		        foreach( IwPolyEdge polyEdge in removeEdges )
		        {
			        // Each pass splits every edge in removeEdges; the faces on both sides are
			        // recorded once in newPolyFaces, with face marks stopping repeats, for the
			        // triangulation at the end.
			        IwPolyFace polyFace = polyEdge.PolyFace;
			        if( polyFace.IsMarked() == false )
			        {
				        polyFace.Mark();
				        newPolyFaces.Add( polyFace );
			        }

			        // Check radial edge
			        IwPolyFace radialPolyFace = null;
			        if( polyEdge.Radial != null )
			        {
				        radialPolyFace = polyEdge.Radial.PolyFace;
				        if( radialPolyFace.IsMarked() == false )
				        {
					        radialPolyFace.Mark();
					        newPolyFaces.Add( radialPolyFace );
				        }
			        }

                    // Increase segments of long edges
                    IwPolyFace[] pFaceList = { polyFace, radialPolyFace };
			        // In each side face, the longest unmarked edge longer than 1.2 times the edge
			        // being split is queued for the next pass and marked with its radial, so it is
			        // queued only once; splitting a 1.0 edge queues a 1.5 neighbour but not a 1.1
			        // one.
			        for( int n2 = 0; n2 < 2; n2++ )
			        {
   				        if( pFaceList[n2] != null )
        		        {
					        pFaceList[n2].GetPolyEdges( tempFaces1 );
					        double originalLength = polyEdge.Length();
					        double maxLength = 0.0;
					        IwPolyEdge longEdge = null;
					        foreach( IwPolyEdge nextPolyEdge in tempFaces1 )
					        {
						        if( nextPolyEdge.IsMarked() == false )
						        {
							        double faceLength = nextPolyEdge.Length();
							        if( (faceLength > originalLength * 1.2)
								        && (faceLength > maxLength) )
							        {
								        maxLength = faceLength;
								        longEdge = nextPolyEdge;
							        }
						        }
					        }
					        if( longEdge != null )
					        {
						        newEdges.Add( longEdge );
						        longEdge.Mark();
						        if( longEdge.Radial != null ) longEdge.Radial.Mark();
					        }
				        } // if (pFaces[n] != NULL)
			        } // for( int n=0; n<2; n++ )

			        // The new vertex starts at three quarters of the edge midpoint.
			        polyEdge.EvaluatePoint( 0.5, ref oldVert );
                    oldVert *= KEEP_OLD_VAL_FACTOR;

                    // From each side face, one eighth of the first non-topological vertex that is
                    // not an end of the edge is added, so with a triangle on each side the weights
                    // 3/4, 1/8 and 1/8 sum to 1, as in Loop's edge rule.
                    for( int n2 = 0; n2 < 2; n2++ )
			        {
				        if( pFaceList[n2] == null )
				        {
					        continue;
				        }
				        pFaceList[n2].GetPolyEdges( tempFaces1 );
				        foreach( IwPolyEdge localPolyEdge in tempFaces1 )
				        {
					        if( (localPolyEdge.StartVertex != polyEdge.StartVertex)
						      && (localPolyEdge.StartVertex != polyEdge.EndVertex) )
					        {
						        if( localPolyEdge.StartVertex.IsTopologicalVertex() == false )
						        {
							        oldVert += localPolyEdge.StartVertex.Point / 8.0;	
							        break;
						        }
					        }
				        }
			        } // for( int n2 = 0; n2 < 2; n2++ )

			        IwPolyEdge newEdge;
			        IwPolyVertex newVert;
			        // The new edge and its radial are marked so that long-edge searches in later
			        // passes skip them.
			        polyFace.MakeVertexSplitPolyEdge( polyEdge, oldVert, out newEdge, out newVert );
			        newEdge.Mark();
			        if( newEdge.Radial != null ) newEdge.Radial.Mark();
		        }
		        // The long edges queued in this pass become the next work list, and the loop ends
		        // when a pass queues none.
		        removeEdges = new IwTArrayPolyEdge( );
                removeEdges.Append( newEdges );
		        newEdges = new IwTArrayPolyEdge();
                
	        } while( removeEdges.Size != 0 );

	        // Moving to new position works best after splitting faces
	        {
		        // The splits above used unmoved points; the stored positions are now written back
		        // in vertList order.
		        int n = 0;
		        foreach( var vert in vertList )
			        vert.Point = ( newPositions[ n++ ] );
	        }

	        {
		        IwTArrayPolyFace tempList = new IwTArrayPolyFace();
		        {
			        // Every face touched by a split is triangulated with TriangulateNonPlanar, and
			        // the created faces go into tempList.
			        foreach( IwPolyFace polyFace in newPolyFaces )
				        polyFace.TriangulateNonPlanar( tempList );
		        } // polyFace

		        IwTArrayPolyFace polyFaces = new IwTArrayPolyFace();
                // removeEdges is reused to hold all edges of the triangulated mesh.
                mesh.GetPolyEdges( removeEdges);
                IwVector3d averageNormal;
                foreach ( IwPolyEdge polyEdge in removeEdges )
		        {
			        // An edge without IwPolyVertAuxData gets a record whose m_vNormal is the sum
			        // of the face normals around its start vertex, not rescaled to unit length.
			        if( polyEdge.AuxillaryEdgeData is IwPolyVertAuxData == false )
			        {
				        IwPolyVertAuxData auxData = new IwPolyVertAuxData();
				        averageNormal = new IwVector3d();
				        polyEdge.StartVertex.GetPolyFaces( polyFaces );
				        foreach( var polyFace in polyFaces)
					        averageNormal += polyFace.GetNormal( true );
				        auxData.m_vNormal = averageNormal;
				        polyEdge.SetAuxData( auxData );
			        }
		        }
	        }
        } // SubdivideTwistedEdges
		
        /// //////////////////////////////////////////////////////////////////////////////
        /// //////////////////////////////////////////////////////////////////////////////
        public static void EdgeDetectionBySurfaceAngle( IwPolyBrep mesh,
	        double angleOfEdgeDeg, IwTArrayPolyEdge edgesFound, bool resetSmoothFlag )
        {
            // The inputs are copied into an EdgeSetState: the angle into Tolerance, the caller's
            // array as ResultEdges, and resetSmoothFlag into IsValid; edgesFound is not cleared
            // here.
            EdgeSetState state = new EdgeSetState();
            state.Tolerance = angleOfEdgeDeg;
            state.ResultEdges = edgesFound;
            state.IsValid = resetSmoothFlag;
	        state.PolyEdges = new IwTArrayPolyEdge();
	        mesh.GetPolyEdges( state.PolyEdges );

            // EdgeSet starts empty on each call and is shared by all ranges of the parallel loop.
            state.EdgeSet = new HashSet<IwPolyEdge>();

            // The chunking matches TriangulateInvalidQuads, with num / ProcessorCount indices per
            // range and at least 1, and Parallel.ForEach returns only after every range has run.
            int num = state.PolyEdges.Size;
            int partitions = System.Environment.ProcessorCount;
            System.Threading.Tasks.Parallel.ForEach(
                System.Collections.Concurrent.Partitioner.Create(
                0, num, Math.Max(1, num / partitions)),
                new Action<Tuple<int, int>, System.Threading.Tasks.ParallelLoopState>(state.ProcessRange));
	
        } // EdgeDetectionBySurfaceAngle(IwPolyBrep mesh, double angleOfEdgeDeg, IwTArrayPolyEdge edgesFound, bool resetSmoothFlag)
		
        /// //////////////////////////////////////////////////////////////////////////////
        /// //////////////////////////////////////////////////////////////////////////////
        public void FaceGroupRingExpansion( IwTArrayPolyFace origFaces,
	        int numRings, double maxOffAngleDeg, double maxNormalizedCurvature,
	        IwTArrayPolyFace origPlusRings  )
        {
            // Every off-angle test compares against this one average normal of the original group,
            // not against the faces of the previous ring.
            IwVector3d compositeNormal = IwPolyFace.CalculateAveNormalOfFaces( origFaces );
	        origPlusRings.ReSet();
            // origFaces[0] is read, so origFaces must not be empty.
            int nPolyFaceMark = origFaces[0].PolyBrep.NewMark();

            IwTArrayPolyFace allFaces = new IwTArrayPolyFace();
	        allFaces.Append( origFaces );

            // facesAlreadyAdded holds every face that is in the group or has been tested, so no
            // face is tested twice; it is seeded with the original faces.
            HashSet<IwPolyFace> facesAlreadyAdded = new HashSet<IwPolyFace>();
	        foreach( var origFace in origFaces )
	        {
		        if( !facesAlreadyAdded.Contains( origFace ) )
		        {
                    bool dbgRc = facesAlreadyAdded.Add( origFace );
                }
            }

	        IwTArrayPolyFace prevFaces = new IwTArrayPolyFace();
	        prevFaces.Append( origFaces );
            IwTArrayPolyFace currentFaces = new IwTArrayPolyFace();
            IwTArrayPolyEdge currentPolyEdges = new IwTArrayPolyEdge();
            IwTArrayPolyEdge adjPolyEdges = new IwTArrayPolyEdge();

            // Ring n holds the accepted faces reached across one edge from ring n-1, so with
            // numRings 2 the result is the originals plus up to two rings.
            for ( int n = 0; n < numRings; n++ )
	        {
		        currentFaces.ReSet();
                foreach( var prevFace in prevFaces )
		        {
			        prevFace.GetPolyEdges( currentPolyEdges );
			        foreach( var currentPolyEdge in currentPolyEdges )
			        {
				        // Only edges that pass IsTangentEdge with TangentEdgeAngleToleranceDeg are
				        // crossed, so non-tangent edges bound the growth.
				        if( ExtensionMethodsMeshToNurbs.IsTangentEdge( currentPolyEdge, TangentEdgeAngleToleranceDeg ) == false )
				        {
					        continue;
				        }

				        IwPolyEdge radialPolyEdge = currentPolyEdge.Radial;
				        if( radialPolyEdge == null )
				        {
					        continue;
				        }

				        IwPolyFace radialPolyFace = radialPolyEdge.PolyFace;
				        if( radialPolyFace == null )
				        {
					        continue;
				        }
                        if ( !facesAlreadyAdded.Contains(radialPolyFace) )
				        {
					        double maxOffAngle;
					        IwMTNCompositeFace.ComputeOffAngleOfOrigFace( radialPolyFace, compositeNormal, out maxOffAngle );
					        // The face is recorded as seen before the tests below, so a face
					        // rejected once is not tried again from another edge or ring.
					        bool addRc = facesAlreadyAdded.Add( radialPolyFace );
					        if( maxOffAngle > maxOffAngleDeg )
					        {
						        continue; // Not close enough to the parent surface
					        }

					        radialPolyFace.GetPolyEdges( adjPolyEdges );

					        // The largest averageCrossRadiusOfCurvatureNormalized among the face's
					        // edges must not exceed maxNormalizedCurvature.
					        double maxNorm = 0.0;
					        foreach( IwPolyEdge adjPolyEdge in adjPolyEdges )
					        {
						        maxNorm = Max( maxNorm, ExtensionMethodsMeshToNurbs.Attr( adjPolyEdge ).averageCrossRadiusOfCurvatureNormalized );
					        }

					        if( maxNorm > maxNormalizedCurvature )
					        {
						        continue; // The surface is too curvy to have additional faces
					        }

					        // Add the face to the ring
					        currentFaces.Add( radialPolyFace );
				        }
			        } // for( currentPolyEdge
		        } // for( prevFace

		        // If no new faces, we are done
		        if( currentFaces.Size == 0 )
		        {
			        // An empty ring ends the growth early, because no later ring could be reached
			        // from it.
			        break;
		        }

                // Add the current faces to store up the ring faces for this face group
                allFaces.Append( currentFaces );
		        prevFaces.ReSet();
                prevFaces.Append( currentFaces );
	        } // for( loop

	        // The output holds the original faces in their given order, followed by each ring in
	        // the order it was found.
	        origPlusRings.Append( allFaces );

        } //FaceGroupRingExpansion
		
        /// //////////////////////////////////////////////////////////////////
        /// //////////////////////////////////////////////////////////////////
        // passed-in array must not be empty.
        public static IwPolyEdge FindLargestCornerAngle( IwTArrayPolyEdge loopEdges, out double angleDeg )
        {
	        // The search starts at 0 and keeps the first edge with the strictly largest
	        // CalculatePositiveCCWAngleDeg; if no angle exceeds 0, it returns null with angleDeg
	        // 0.
	        double maxAngle = 0.0;
	        IwPolyEdge polyEdge = null;
	        foreach( IwPolyEdge loopEdge in loopEdges)
	        {
		        double temp = loopEdge.CalculatePositiveCCWAngleDeg();
		        if( temp > maxAngle )
		        {
			        maxAngle = temp;
			        polyEdge = loopEdge;
		        }
	        }
	        angleDeg = maxAngle;
	        return polyEdge;
        } // FindLargestCornerAngle
		
        #endregion
    }
}
