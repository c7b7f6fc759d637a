using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Intersection;

using Adjacency;

namespace Teltazo.SolidsApplications {
    /// <summary>
    /// Class to convert Meshes to NURBS objects
    /// </summary>
    public partial class IwQuadMeshToNurbs : IwMeshToNurbs {
        /// <summary>
        /// Converts a SubD mesh for an organic object to a NURBS Brep
        /// </summary>
        /// <param name="polygonalMesh">Polygonal Mesh - generally from a SubD model. Treated as organic</param>
        /// <param name="constraintBrep">If specified, the resulting NURBS object will fit this Brep</param>
        /// <param name="blendScale">Value to scale tangents, 1.0 is Catmul=Rom since neighbor knots are generally not uniform, 0.0 is Linear</param>
        /// <param name="resultingBrep">Output Brep</param>
        public void ConvertOrganicSubDMeshToBrep( IwPolyBrep polygonalMesh, IwBrep constraintBrep,double blendScale, out IwBrep resultingBrep ) {
            if( ProgressTracker == null ) {
                ProgressTracker = new IwProgressPrinter();
                ProgressTracker.SetCurrentOuterTask( EmbeddedResourceLoader.GetString(7199), 0, 100 );
            }

            ProgressTracker.SetCurrentTask( EmbeddedResourceLoader.GetString(7256), 0, 15 );
            HiPerfTimer startTiming = new HiPerfTimer();
            startTiming.Start();

            IwExtent3d bbox = new IwExtent3d();
            polygonalMesh.CalculateBoundingBox( ref bbox );
            double diagonal = bbox.DiagonalVector.Length();
            ProgressTracker.UpdateCurrentTaskPercentage( 0.05 );

            // Normalizes the model so its bounding-box diagonal becomes 100, letting the fixed
            // angle and distance tolerances below behave the same at any input size. A zero
            // diagonal (empty or single-point mesh) makes this infinite.
            double scaleFactor = 100 / diagonal;
            IwVector3d scaleVec = new IwVector3d( scaleFactor, scaleFactor, scaleFactor );
            // The inverse scale is applied to the final Brep, so scaleVec and invScaleVec must
            // stay exact reciprocals or the result will not return to the input size.
            IwVector3d invScaleVec = new IwVector3d( 1.0/scaleFactor, 1.0 / scaleFactor, 1.0 / scaleFactor );

            // The center is taken in scaled coordinates, so translating by its negative after
            // scaling moves the mesh center to the origin. Example: center (10,0,0) with
            // scaleFactor 2 becomes (20,0,0), and the placement shifts by (-20,0,0).
            IwVector3d centerPt = bbox.Evaluate( 0.5, 0.5, 0.5 ); centerPt *= scaleFactor;
            IwAxis2Placement scaleCenterAxis2Placement = new IwAxis2Placement( -centerPt );
            // Dividing by scaleFactor restores the unscaled center, so scaling back by invScaleVec
            // and then translating returns geometry to its original place.
            IwAxis2Placement scaleBackCenterAxis2Placement = new IwAxis2Placement( (centerPt/scaleFactor) );

            // scale the mesh about its center so it has a bounding box diagonal of 100
            polygonalMesh.Transform( scaleCenterAxis2Placement, scaleVec );

            // The finer mesh must get the same transform as the main mesh so both stay in one
            // coordinate frame.
            if( FinerPolyBrep != null )
                FinerPolyBrep.Transform( scaleCenterAxis2Placement, scaleVec );

            // if we're using symmetry, just scale the symmetry plane too
            if( UsingSymmetry ) {
                // This is the same transform as the mesh, with the scale folded into the
                // placement, so the plane stays aligned with the scaled geometry.
                IwAxis2Placement scaleAxis = scaleCenterAxis2Placement;
                scaleAxis.Scale = scaleVec;
                SymmetryPlane = SymmetryPlane.TransformAxis2PlacementWithScale( scaleAxis );
            }

            // scale down the constraint Brep if we're using it
            bool usingConstraintBrep = false;
            if( constraintBrep != null ) {
                usingConstraintBrep = true;
                // The constraint Brep is changed in place; the finally block scales it back, so
                // the caller's object returns to its original size on success or failure.
                constraintBrep.Transform( scaleCenterAxis2Placement, scaleVec );
            }

            // scale down the points map that exactly defines sharp edges (crease lines)
            if( EdgePointMap != null ) {
                foreach( KeyValuePair<IwPolyEdge, IwTArray<IwVector3d>> entry in EdgePointMap ) {
                    IwTArray<IwVector3d> points = entry.Value;
                    for( int i = 0; i < points.Size; i++ ) {
                        IwVector3d pt = points[i];
                        // Crease points are scaled first and then translated, matching the
                        // scale-about-center applied to the mesh, so they stay on the scaled
                        // crease edges.
                        pt.x = pt.x * scaleVec.x;
                        pt.y = pt.y * scaleVec.y;
                        pt.z = pt.z * scaleVec.z;
                        IwVector3d newPt = scaleCenterAxis2Placement.TransformPoint( pt );
                        points[i] = newPt;
                    }
                }
            }

            ProgressTracker.UpdateCurrentTaskPercentage( zeroAngleDeg);



            {
                resultingBrep = null;

                // These overrides are set on this instance for every call before any mesh
                // processing, so earlier settings do not carry into this conversion.
                NumFaceExpansionRings = 0;
                // use same defaults as mechanical;
                MaxEdgeAngleDeg = 180.0;
                MaxQuadExtensionAngleDeg = 30.0;
                TangentSurfaceAngleToleranceDeg = 1.0;

                // Every step runs on this same instance; the alias does not create a separate
                // mesh.
                IwQuadMeshToNurbs tooBigTryIwQuadMesh = this;
                try {

                    IwTArray<IwPolyEdge> edgesDivideFacesByAngle = new IwTArray<IwPolyEdge>();
                    // The edge list found here is filled in further by the surface-angle detection
                    // later, so one collection holds hard edges from both passes.
                    EdgeDetectionByFaceAngle( polygonalMesh, EdgeDetectionFaceAngle, edgesDivideFacesByAngle );
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.15 );
                    if( ShouldSplitMeshAtHardEdges ) {
                        SplitMeshAtHardEdges( polygonalMesh, edgesDivideFacesByAngle );
                    }
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.20 );
                    // Splitting at hard edges can leave zero-area faces, and they are removed
                    // before invisible-edge processing.
                    polygonalMesh.RemoveDegenerateFaces();
                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(7267) );

                    // Try removing Invisible Edges before doing anything else
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.25 );
                    // Invisible edges are removed both before and after the radial-pair marking,
                    // because marking can create new invisible edges that the second pass then
                    // removes.
                    RemoveInvisibleEdges( polygonalMesh, ShouldTriangulateInvalidQuads );
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.30 );

                    // Mark Edges between Radial pairs
                    MarkInvisibleQuadEdges( polygonalMesh, 60.001 );
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.35 );

                    RemoveInvisibleEdges( polygonalMesh, ShouldTriangulateInvalidQuads );
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.40 );

                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(7310) );

                    // The mesh must be set up after its topology is final; the steps below use the
                    // adjacency built here.
                    tooBigTryIwQuadMesh.SetupMesh( polygonalMesh, false );

                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(7351) );
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.50 );
                    // This runs after SetupMesh, so the surface angle is measured on the set-up
                    // mesh; 120 degrees is the threshold used here.
                    EdgeDetectionBySurfaceAngle( polygonalMesh, 120.0, edgesDivideFacesByAngle, true );

                    ProgressTracker.UpdateCurrentTaskPercentage( 0.60 );
                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(15253) );

                    // Valences and edge ratio violations are computed before the curve grid is
                    // built, which uses them.
                    tooBigTryIwQuadMesh.ComputeVertexValences( false );
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.70 );
                    tooBigTryIwQuadMesh.ComputeTransitionEdgeRatioViolations( false );
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.80 );

                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(7370) );


                    // Save the original point positions for the triangulated wrap mesh
                    // We do this before creating purely interpolated spline curves because those
                    // curves get the wrap faces with a straightened shape
                    ProgressTracker.SetCurrentTask( EmbeddedResourceLoader.GetString(15294), 15, 20 );
                    ProgressTracker.ItterateToTaskEnd();

                    // Create the initial Grid of purely interpolated spline curves
                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(15343) );
                    ProgressTracker.SetCurrentTask( EmbeddedResourceLoader.GetString(15404), 20, 30 );
                    // When a constraint Brep is supplied, the curve grid is built with it in mind,
                    // which is how the result is made to fit the constraint.
                    tooBigTryIwQuadMesh.CreateInterpolatedCurveGrid( usingConstraintBrep );
                    ProgressTracker.ItterateToTaskEnd();

                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(15439) );

                    tooBigTryIwQuadMesh.RemoveHighValenceVertices( HighValenceVertexRemovalMinEdgeCount, HighValenceVertexRemovalExpansionRings );

                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(7413) );

                    ProgressTracker.UpdateCurrentTaskPercentage( 1 );

                    if( UsingQuadWrapMesh  ) {
                        ProgressTracker.SetCurrentTask( EmbeddedResourceLoader.GetString(15494), 32, 35 );
                        ProgressTracker.UpdateCurrentTaskPercentage( zeroAngleDeg);
                        tooBigTryIwQuadMesh.BuildQuadPatchComposites();
                    }

                    ProgressTracker.SetCurrentTask( EmbeddedResourceLoader.GetString(7462), 30, 32 );
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.01 );

                    tooBigTryIwQuadMesh.CollectEdgeChain(  0 );

                    ProgressTracker.UpdateCurrentTaskPercentage( 1 );

                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(7491) );


                    ProgressTracker.SetCurrentTask( EmbeddedResourceLoader.GetString(15494), 32, 35 );
                    ProgressTracker.UpdateCurrentTaskPercentage( zeroAngleDeg);
                    tooBigTryIwQuadMesh.BuildAllCompositeFaces();
                    // Composites are rebuilt here and again after the face merge, since merging
                    // changes which composite edges exist.
                    tooBigTryIwQuadMesh.BuildOrUpdateComposites( -1, true, false, true, false );


                    ProgressTracker.SetCurrentTask( EmbeddedResourceLoader.GetString(15517), 35, 40 );
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.40 );

                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(15550) );

                    // Quad faces are frozen here and unfrozen after, so the steps in between do
                    // not build composite surfaces for them.
                    tooBigTryIwQuadMesh.FreezeAllQuadFaces();

                    ProgressTracker.UpdateCurrentTaskPercentage( 0.60 );
                    ProgressTracker.UpdateCurrentTaskPercentage( 0.80 );

                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(15629) );

                    // re-enable building of composite surfaces for all faces
                    tooBigTryIwQuadMesh.UnfreezeAllCompositeFaces();

                    // Merge Adjacent faces that have a long composite edge in common and both are 3 or 6 sided
                    // For quad (Organic) meshes only
                    tooBigTryIwQuadMesh.MergeSquareFacesWithSharedCompositeEdge();

                    // Rebuild all the composite edges
                    tooBigTryIwQuadMesh.BuildOrUpdateComposites( -1, true, false, true, false );


                    tooBigTryIwQuadMesh.CreateSubDCurves( true );

                    ProgressTracker.UpdateCurrentTaskPercentage( 1 );

                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(15668) );

                    // The build phase is set before edge partitions and surfaces are processed,
                    // since those steps take it into account.
                    tooBigTryIwQuadMesh.BuildPhase = IwMTNBuildPhase.BuildSurfacesForFaces;

                    // Build the NURBS surfaces for the faces that explicitly have them
                    tooBigTryIwQuadMesh.ProcessEdgePartitions();
                    tooBigTryIwQuadMesh.CreateSurfaces();

                    ProgressTracker.UpdateCurrentTaskPercentage( 1 );
                    ProgressTracker.ItterateToTaskEnd();

                    startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(15701) );

                    // can't make this default true yet since we always build catmull-rom tangency samples
                    // when it's false - causes non-catmull-rom surface, the sewer barfs on
                    // the ones where the organic class changes the tangency.
                    if( tooBigTryIwQuadMesh.ShouldFixTangencies )
                        tooBigTryIwQuadMesh.SubdivideEdgesByLevel( tooBigTryIwQuadMesh.FixedTangenciesRefinementLevel );


                    tooBigTryIwQuadMesh.BuildNurbsBrepFaces();

                    tooBigTryIwQuadMesh.ProcessCompositeFaces();

                    if( tooBigTryIwQuadMesh.ShouldDoSewing ) {
                        tooBigTryIwQuadMesh.SewFinalNurbsBrep( 2.0, false );
                        startTiming.ShowAndReStart( EmbeddedResourceLoader.GetString(15730) );
                    }

                    IwTimerCallback pCabNewModelProcess = new IwTimerCallback();
                    bool flippedCorrectNormalDirections = false;
                    // Normals are oriented after sewing so all trimmed surfaces face consistently
                    // across the joined shell.
                    tooBigTryIwQuadMesh.FinalBrep.OrientTrimmedSurfaces( true, ref flippedCorrectNormalDirections, true, pCabNewModelProcess );

                    resultingBrep = tooBigTryIwQuadMesh.FinalBrep;

                    // Reverses the normalizing transform: inverse scale about the original center
                    // puts the Brep back at input size and position.
                    resultingBrep.Transform( scaleBackCenterAxis2Placement, invScaleVec );

                    // Tolerances are reset after scaling back, since values taken at the
                    // diagonal-100 scale would not match the restored size.
                    resultingBrep.SetTolerance();

                    // The instance drops its reference so ReSet and later runs do not touch the
                    // Brep handed to the caller.
                    tooBigTryIwQuadMesh.FinalBrep = null;

                    ProgressTracker.SetCurrentTask( EmbeddedResourceLoader.GetString(7546), 90, 100 );
                } 
                
                catch( IwCanceledImportException ex ) {
                    throw ex;
                }
                catch( System.Exception ex ) {
                    // Cancellation can arrive wrapped in another exception; it is unwrapped so
                    // callers always see the cancel type.
                    if( ex.InnerException is IwCanceledImportException ) {
                        throw ex.InnerException as IwCanceledImportException;
                    }

                    // Any other failure is reported and swallowed, leaving resultingBrep null.
                    IwAssert.Message( EmbeddedResourceLoader.GetString(7571) );
                }
                finally {
                    // scale constraint Brep back
                    if( constraintBrep != null )
                        constraintBrep.Transform( scaleBackCenterAxis2Placement, invScaleVec );

                    // ReSet runs on every path, so this instance's per-run state does not leak
                    // into the next conversion.
                    tooBigTryIwQuadMesh.ReSet();
                }
            }
        }

        /// <summary>
        /// Converts a Quad mesh for a mechanical object to a NURBS Brep.  This and SubD meshes are
        /// represented as a PolygonalMesh with quad (4) faces.
        /// </summary>
        /// <param name="polygonalMesh">Polygonal Mesh - generally from a SubD model. Treated as Mechanical</param>
        /// <param name="blendScale">Value to scale tangents, 1.0 is Catmul=Rom since neighbor knots are generally not uniform, 0.0 is Linear</param>
        /// <param name="resultingBrep">Output Brep</param>
        public void ConvertMechanicalSubDMeshToBrep( IwPolyBrep polygonalMesh, double blendScale, out IwBrep resultingBrep ) {
            resultingBrep = null;
        }

        /// <summary>
        /// Breaks down the edges collection into subsets of connected edges.
        /// </summary>
        /// <param name="edgeCollection">The edges.</param>
        internal void UnsmoothEdgeGroups(
            IwTArray<IwPolyEdge> edgeCollection, HashSet<IwPolyEdge> visitedEdges,HashSet<IwPolyVertex> visitedVertices) {

            // Each edge starts as its own single-edge set; connected sets are joined below.
            IwTArray<IwTArray<IwPolyEdge>> edgesSets = new IwTArray<IwTArray<IwPolyEdge>>();

            foreach( IwPolyEdge edge in edgeCollection ) {
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                edges.Add( edge );

                if( !visitedEdges.Contains( edge ) ) {
                    visitedEdges.Add( edge );
                }
                // An edge and its radial partner are both marked visited, so the joining step does
                // not take up the other side of a visited edge.
                if( edge.Radial != null ) {
                    if( !visitedEdges.Contains( edge.Radial ) )
                        visitedEdges.Add( edge.Radial );
                }

                edgesSets.Add( edges );
            }

            bool done = false;
            IwTArray<bool> hasBeenNUrbs = new IwTArray<bool>();
            for( int i = 0; i < edgesSets.Size; i++ ) {
                hasBeenNUrbs.Add( true );
            }

            // Joining is repeated until a pass joins nothing, since one join can connect sets that
            // were not connected before.
            while( !done ) {
                done = true;
                bool didJoinEdgeSets;
                JoinEdgeSetsHavingConnectingEdgesToOtherSets( edgesSets, hasBeenNUrbs, visitedEdges, visitedVertices, out didJoinEdgeSets );
                if( didJoinEdgeSets )
                    done = false;
            }



            foreach( IwTArray<IwPolyEdge> edges in edgesSets ) {
                foreach( IwPolyEdge testEdge in edges ) {
                    // Both sides of every grouped edge are marked not smooth, so the crease holds
                    // whichever half-edge is looked at later.
                    testEdge.Attr().IsSmooth = false;
                    if( testEdge.Radial != null )
                        testEdge.Radial.Attr().IsSmooth = false;
                }
                edges.Dispose();
            }
        }
    }
}
