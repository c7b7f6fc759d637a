using System;

using System.Collections.Generic;

using Teltazo.SolidsSharp.Brep;

using Teltazo.SolidsSharp.Core;

using Teltazo.SolidsSharp.Polygon;



namespace Teltazo.SolidsApplications
{
	
	internal class IwMechanicalTriangleMeshToNurbs: IwMeshToNurbs
	{
		public void
		ConvertMechanicalTriangleMeshToBrep(IwPolyBrep polygonalMesh,
                     					    double         blendScale,
                     					    double         tempFixForCompile,
                                            out IwBrep     resultingBrep)
		{
			resultingBrep = null;

			bool displayPolyBreps = false;

			if( displayPolyBreps )
			{
				Gfx.Erase();
				polygonalMesh.Draw(0);
				Gfx.Show(false);

				IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

				Gfx.Erase();
				polygonalMesh.GetPolyEdges(polyEdges);

				for( int n=0; n<polyEdges.Size; n++ )
				{
					polyEdges[n].Draw();
				}
				Gfx.Show(false);
			}
		
			AlwaysApproximateSurface = false;
			// Must be set before SetupMesh, which depends on the triangle mode.
			ProcessingTriangles = true; // need to do this before SetupMesh
			NumFaceExpansionRings = 0;

			IwTArray<IwPolyEdge> hardEdges = new IwTArray<IwPolyEdge>();

			// Hard edges are collected from three tests into one array: a face angle over 40
			// degrees, the maximum edge length, and smoothing group boundaries.
			EdgeDetectionByFaceAngle(polygonalMesh, 40.0, hardEdges, false);
			EdgeDetectionByFaceMaxEdgeLength(polygonalMesh, 4.0, hardEdges);
			EdgeDetectionBySmoothingGroup(polygonalMesh, hardEdges);

			if( displayPolyBreps )
			{
				Gfx.Red();
				foreach( IwPolyEdge edge in hardEdges )
				{
					edge.Draw();
				}
				Gfx.Show(false);
			}

			// The mesh is split at the hard edges before the quad-edge marking, so no patch spans
			// a sharp crease.
			SplitMeshAtHardEdges(polygonalMesh, hardEdges);
			MarkInvisibleQuadEdges(polygonalMesh , 80.001);

			RemoveInvisibleEdges(polygonalMesh, false);

			if( displayPolyBreps )
			{
				Gfx.Erase();
				polygonalMesh.Draw(0);
				Gfx.Show(false);
			}

			IwMechanicalTriangleMeshToNurbs meshToNurbs = this;

			meshToNurbs.SetupMesh(polygonalMesh, false);
			try
			{
				int debug = 0;

				meshToNurbs.ComputeVertexValences(false);

				meshToNurbs.ComputeTransitionEdgeRatioViolations(false);
				meshToNurbs.MarkBrepVerticesUsingSmoothFlags();

				meshToNurbs.CreateInterpolatedCurveGrid(false);

				if( debug != 0 )
				{
					meshToNurbs.Draw(0);
					Gfx.Show(false);
				}

				if( debug != 0 )
				{
					meshToNurbs.Draw(0);
					Gfx.Show(false);
				}

				meshToNurbs.UnfreezeAllCompositeFaces();

				meshToNurbs.BuildOrUpdateComposites(-1, true, true, true, false);

				meshToNurbs.CreateSubDCurves(false);

				meshToNurbs.CreateCurves(false, false);

				if( debug != 0 )
				{
					meshToNurbs.Draw(22);
					Gfx.Show(false);
				}

				meshToNurbs.CreateSurfaces(-1, false, null, true);

				meshToNurbs.SewFinalNurbsBrep(20.0, false);
				// Ownership of the brep passes to the caller. Clearing FinalBrep keeps ReSet from
				// affecting the result.
				resultingBrep = meshToNurbs.FinalBrep;
				meshToNurbs.FinalBrep = null;
			}
			catch
			{
				// On any failure the error is reported and resultingBrep stays null.
				IwAssert.Message("Fatal Error in Mesh To NURBS conversion");
			}
			finally
			{
				// ReSet always runs, so this instance can be reused after success or failure.
				meshToNurbs.ReSet();
			}

			return;
		}


		#region "Adding Fillet Toruses"

		/// <summary>
		/// Finds edges with radius of curvature less than BlendRadius. Sorts
		/// from high curvature to low curvature.
		/// Starts at the highest curvature edge and adds edges to an array
		/// of consecutive edges. This array is used to create an array of
		/// triangles that we'll blend.
		///  
		/// Call SortArrayOfEdges to sort these edges by radius of curvature.
		/// 
		/// 
		/// </summary>
		public void
		BuildBlendsOnMechanicalTriangleMesh()
		{
			
			// setup
			
			IwTArray<IwPolyEdge> highCurvEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> filletEdges = new IwTArray<IwPolyEdge>();
			
			IwTArray<IwPolyEdge> meshEdges = new IwTArray<IwPolyEdge>();
			
			IwTArray<IwPolyFace> filletFaces = new IwTArray<IwPolyFace>();
			
			OrigMesh.GetPolyEdges( meshEdges );
            
            // gather edges of sufficiently high curvature
            
			foreach( IwPolyEdge meshEdge in meshEdges )
			{
				if( meshEdge.GetOrigEdgeRadiusOfCurvature() < BlendRadius )
				{
					highCurvEdges.Add(meshEdge);
				}
			}
			
			// Sorting from high to low curvature means the tightest fillets are traced first,
			// before their faces can be claimed by broader ones.
			IwMTNCompositeEdge.SortArrayOfEdges(highCurvEdges, IwMTNCompositeEdge.GetSortEdgesByCurvature());
			
			foreach( IwPolyEdge highCurvEdge in highCurvEdges )
			{
				if( highCurvEdge != null )
				{
					
					// find fillet
					
					IwMTNBlendTracer.CollectTriangleFilletFaces(highCurvEdge, this, 20.0, 100.0, filletFaces);
					
					if( filletFaces.Size > 0 )
					{
						
						// build composite
						
						IwMTNCompositeFace newBlendComposite = GetCompositeFaceOfFace(highCurvEdge.PolyFace);
						
						// The fillet is added to the face's existing composite when there is one;
						// a new composite is made only otherwise.
						if( newBlendComposite == null )
						{
							newBlendComposite = new IwMTNCompositeFace(this);
						}
						
						newBlendComposite.FindInteriorEdgesOfAdjFaces(filletFaces, filletEdges);
					}
				}
			}
		}

		#endregion


		#region "Ruled Surfaces and Planes"

		/// <summary>
		/// [Construct1] Run the algorithmn to create ruled surfaces in
		/// the mesh (if there are any) and planes (when two consecutive
		/// coplanar triangles are found).
		/// </summary>
		/// <remarks>
		/// </remarks>
		public void
		BuildRuledSurfacesAndPlanesInMechanicalTriMesh()
		{
			
			// find all candidate cylindrical triangles
			
			IwTArray<IwPolyFace> meshFaces     = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyFace> candidateFaces = new IwTArray<IwPolyFace>();
			
			IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyVertex> pVertices = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyEdge>                feEdges = new IwTArray<IwPolyEdge>();
			Dictionary<IwPolyFace, IwPolyFace > ptrs     = new Dictionary<IwPolyFace, IwPolyFace>();
			
			SetCoplanarEdgeFlags( );
			
			OrigMesh.GetPolyFaces( meshFaces );
            
            // Create planar composite faces wherever GetConnectedPlanarFaces
            // link 4 or more triangles
            
			foreach( IwPolyFace face in meshFaces )
			{
				// ptrs records faces already in a composite, so each face joins at most one group
				// across both passes.
				if( !ptrs.ContainsKey(face) )
				{
					GetConnectedPlanarFaces(face, ptrs, candidateFaces);
					
					// Groups of fewer than 4 triangles are left for the cylinder pass below; only
					// larger groups are claimed in ptrs.
					if( candidateFaces.Size >= 4 )
					{
						foreach( IwPolyFace cFace in candidateFaces )
						{
							ptrs.Add(cFace, cFace);
						}
						
						GetFaceGroupVertices(candidateFaces, vertices, pVertices);
						
						double minAngle; IwVector3d rbVec;
						IwMTNCompositeFace.ComputeAverageNormAndOffAngle(candidateFaces, false, out minAngle, out rbVec);
						
						if( minAngle < 0.0 )
						{
							continue;
						}
						
						// The group is used only when it has no pVertices or when the off-angle is
						// below 4 degrees. A negative minAngle means no valid normal, and the
						// group is skipped, although its faces stay claimed in ptrs.
						if( pVertices.Size == 0 || minAngle < 4.0 )
						{
							// A new mark plus a reset and refill removes duplicate faces from the
							// candidate list before the composite is built.
							OrigMesh.NewMark();
							IwTArray<IwPolyFace> groupFaces = new IwTArray<IwPolyFace>(candidateFaces);
							candidateFaces.ReSet();
							
							foreach( IwPolyFace candFace in groupFaces )
							{
								if( !candFace.IsMarked() )
								{
									candFace.Mark();
									candidateFaces.Add(candFace);
								}
							}
							
							if( candidateFaces.Size == 0 ) IwAssert.Fails();
							
							IwMTNCompositeFace newCompositePlaneOrRs = GetCompositeFaceOfFace(candidateFaces[0]);
							
							if( newCompositePlaneOrRs == null )
							{
								newCompositePlaneOrRs = new IwMTNCompositeFace(this);
							}
							
							newCompositePlaneOrRs.FindInteriorEdgesOfAdjFaces(candidateFaces, feEdges);
						}
					}
				}
			}
			
            // Create cylinders wherever GetConnectedCylindricalFaces
            // returns 4 or more triangles
            
			foreach( IwPolyFace face in meshFaces )
			{
				if( !ptrs.ContainsKey(face) )
				{
					GetConnectedCylindricalFaces(face, ptrs, candidateFaces);
					
					if( candidateFaces.Size >= 4 )
					{
						foreach( IwPolyFace cFace in candidateFaces )
						{
							ptrs.Add(cFace, cFace);
						}
						
						GetFaceGroupVertices(candidateFaces, vertices, pVertices);
						
						if( pVertices.Size == 0 )
						{
							IwTArray<IwPolyFace> remainingFaces = new IwTArray<IwPolyFace>(candidateFaces);
							while( remainingFaces.Size > 0 )
							{
								// Each outer pass clears the marks and rebuilds the strip by
								// popping faces from the end of the list; only unmarked faces are
								// kept.
								OrigMesh.NewMark();
								candidateFaces.ReSet();
								
								double bendAngle = 0.0;
								IwVector3d prevNorm = new IwVector3d(0.0, 0.0, 0.0);
								
								while( remainingFaces.Size > 0 )
								{
									IwPolyFace polyFace = remainingFaces.LastElement;
									remainingFaces.RemoveLast();
									
									IwPolyFace candFace = polyFace;
									
									if( !candFace.IsMarked() )
									{
									
										candFace.Mark();
										candidateFaces.Add(candFace);
										
										if( candidateFaces.Size == 1 )
										{
											prevNorm = polyFace.GetNormal(true);
										}
										else
										{
											IwVector3d origNormalOfPole = polyFace.GetNormal(true);
										
											double angle = prevNorm.AngleBetweenInDegrees(origNormalOfPole);
											
											bendAngle += angle;
											
											prevNorm = origNormalOfPole;
										}
									
										// Once the accumulated normal turn passes 90 degrees, the
										// strip is closed, so one ruled composite never wraps more
										// than a quarter turn. The remaining faces start a new
										// strip on the next outer pass.
										if( bendAngle > 90.0 )
										{
											remainingFaces.Add(polyFace);
											candidateFaces.RemoveLast();
											break;
										}
									}
								}
							
								if( candidateFaces.Size == 0 )
									break;
								
								IwMTNCompositeFace rsComposite = GetCompositeFaceOfFace(candidateFaces[0]);
							
								if( rsComposite == null )
								{
									rsComposite = new IwMTNCompositeFace(this);
								}
	
								rsComposite.FindInteriorEdgesOfAdjFaces(candidateFaces, feEdges);
							}
						}
					}
				}
			}
		}

		#endregion

		

		#region "Computing Curvatures for Mechanical Part Testing"

		/// <summary>
		/// [Construct1] Set the radii of curvature of the edges in a triangle mesh 
		/// so that we can perform operations based around finding blend radii 
		/// and building blended edges in a mechanical part.  This implementation
		/// is definitely not robust, but it should work on most situations.
		/// </summary>
		/// <remarks>
		/// Not much work needs to be done to create the radii of curvature for a triangular mesh, in fact we can simply loop through it's faces and copy the radius of curvature of each triangle to its appropriate edges.
		/// </remarks>
		public void
		ComputeTriangleCurvaturesForMechanical()
		{
			
			IwTArray<IwPolyEdge> origEdges = new IwTArray<IwPolyEdge>();
			
			// A fresh mark pass, so the marks from this loop alone decide which edges are already
			// done.
			OrigMesh.NewMark();
			
			OrigMesh.GetPolyEdges(origEdges);
			
			foreach( IwPolyEdge currentEdge in origEdges )
			{
				IwVector3d edgeCCWVector = currentEdge.CCWVector;  
				if( !currentEdge.IsMarked() )
				{
					IwPolyEdge ccwEdge = currentEdge.CCWPolyEdge;
					IwPolyEdge cwEdge = currentEdge.CWPolyEdge;
					IwVector3d pos0Normal = currentEdge.Attr().startVertexNormal;
					IwVector3d pos1Normal = ccwEdge.Attr().startVertexNormal;
					IwVector3d pos2Normal = cwEdge.Attr().startVertexNormal;
					double dropX = 0.0, dropY = 0.0;
					
					//find a good bisecting vector
					IwVector3d bisectVec = edgeCCWVector;
					IwVector3d adjacentTrianglePoint = new IwVector3d();					
					// The bisector is refined only when this edge is the shortest of the triangle.
					// Each drop is used only when its foot lies strictly inside the edge (1% to
					// 99%); otherwise the edge vector stays the bisector.
					if ( currentEdge.Length() < ccwEdge.Length() && currentEdge.Length() < cwEdge.Length())
					{
						ccwEdge.DropPoint(currentEdge.StartPoint,ref dropX,ref dropY);
						if( dropX > 0.01 && dropX < 0.99 )
						{
							// The normal is linearly interpolated to the dropped foot point, so
							// the normal pair and bisectVec describe the same two points.
							pos1Normal = pos1Normal + dropX * (pos2Normal - pos1Normal);
							ccwEdge.EvaluatePoint(dropX, ref adjacentTrianglePoint);
							bisectVec = adjacentTrianglePoint - currentEdge.StartPoint;
						}
						
						cwEdge.DropPoint(ccwEdge.StartPoint,ref dropX,ref dropY);
						if( dropX > 0.01 && dropX < 0.99 )
						{
							pos0Normal = pos2Normal + dropX * (pos0Normal - pos2Normal);
							cwEdge.EvaluatePoint(dropX, ref adjacentTrianglePoint);
							bisectVec = ccwEdge.StartPoint - adjacentTrianglePoint;
						}
					}
					
					
					//calculate an average triangle normal
					IwVector3d triNormal = currentEdge.PolyFace.GetNormal();
					
					//next we need to use this average triangle normal and bisectVec to get the normal plane.
					IwVector3d norm = bisectVec * triNormal;
					// A near-zero cross product means bisectVec is parallel to the face normal;
					// the plane is then built from the edge direction and the start normal
					// instead.
					if( norm.LengthSquared() < 0.000000000000000000000001 )
					{
						//check if the bisectVec is parallel to the triNormal
						norm = edgeCCWVector * pos0Normal;
					}
					
					
					norm.Unitize();
					
					// Both normals are projected into the normal plane so the angle between them
					// measures bending across the edge only, not twist along it.
					IwGeometryUtilities.VectorProjectToPlane(pos0Normal, norm, ref pos0Normal);
					IwGeometryUtilities.VectorProjectToPlane(pos1Normal, norm, ref pos1Normal);
					if( pos0Normal.LengthSquared() < 0.000000000000000000000001 ||
					    pos1Normal.LengthSquared() < 0.000000000000000000000001 )
					{
						//the projected normal vectors did not lie in the plane
						currentEdge.Attr().radiusOfCurvature = 0.0;
						continue;
					}
					
					double offAngle = pos0Normal.AngleBetweenInDegrees(pos1Normal);
					double midScale = Math.Sin(IwMath.DegreesToRadians(offAngle * 0.5));
					// Clamping keeps nearly parallel normals from dividing by zero; it caps the
					// radius at half the chord length times 1e6, so flat regions get a very large
					// radius instead of infinity.
					if( midScale < 0.000001 ) midScale = 0.000001;
					// Chord-over-sine circle fit: a chord of length c between two normals
					// differing by angle a gives R = (c/2) / sin(a/2). Example: c = 2, a = 60
					// gives R = 1 / 0.5 = 2.
					double radiusOfCurvature = bisectVec.Length() * 0.5 / midScale;
					
					currentEdge.Attr().radiusOfCurvature = radiusOfCurvature;
					currentEdge.Mark();
				}
			}
		}

		#endregion
	}
}
