/*
 * Builds the geometry for a straight sweep along one fixed vector, in the form
 * IwSweepGeometryCreation expects. The Sweep...Higher methods raise an element by one dimension: a
 * vertex becomes a line segment, and an edge becomes a B-spline surface with four bounding
 * trimming curves. The Sweep...Same methods move a vertex point, an edge curve or a face surface
 * by the vector. Each method rejects, through IwAssert.Fails, a sweep vector shorter than twice
 * the relevant tolerance. The only shared state is mSweepVector, which is set by a constructor and
 * read by all five methods.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;


namespace Teltazo.SolidsSharp.Construction {
    internal sealed class IwLinearSweepGeometryCreation : IwSweepGeometryCreation {
        /// <summary>
        /// Translation used by every sweep. Its length is compared with tolerances: a vector of
        /// length 5 passes a tolerance of 0.001, since 5 &gt;= 0.002.
        /// </summary>
        private IwVector3d mSweepVector;

        /// <summary>
        /// Leaves mSweepVector at its default value, and no other member assigns it later.
        /// </summary>
        public IwLinearSweepGeometryCreation() { }
        public IwLinearSweepGeometryCreation( IwVector3d sweepVector ) {
            mSweepVector = sweepVector;
        }

        /// <summary>
        /// Sweeps a vertex into an edge: the new curve is the straight segment from the vertex
        /// point to that point plus mSweepVector, and it keeps the vertex tolerance.
        /// </summary>
        public override void VertexSweepHigher( IwVertex pOriginalVertex, out IwCurve rpNewCurve, out double rdNewEdgeTolerance ) {
            IwVector3d startPoint = pOriginalVertex.Point;
            IwVector3d endPoint = startPoint + mSweepVector;
            double tolerance = pOriginalVertex.Tolerance;
            // Rejects a segment whose ends would lie within two vertex tolerances of each other; a
            // tolerance of 0.01 requires a length of at least 0.02.
            if ( mSweepVector.Length() < (2.0 * tolerance) ) {
                IwAssert.Fails();
            }
            IwLine.CreateLineSegment( 3, startPoint, endPoint, out IwLine line );
            IwAssert.NotNull( line );
            rpNewCurve = line;
            rdNewEdgeTolerance = tolerance;
        }

        /// <summary>
        /// Gives the swept copy of the vertex, the original point translated by mSweepVector, and
        /// keeps the vertex tolerance.
        /// </summary>
        public override void VertexSweepSame( IwVertex pOriginalVertex, out IwVector3d rPoint, out double rdNewPointTolerance ) {
            IwVector3d startPoint = new IwVector3d( pOriginalVertex.Point );
            IwVector3d endPoint = new IwVector3d( startPoint + mSweepVector );
            double tolerance = pOriginalVertex.Tolerance;
            if ( mSweepVector.Length() < (2.0 * tolerance) ) {
                IwAssert.Fails();
            }
            rPoint = endPoint;
            rdNewPointTolerance = tolerance;
        }

        /// <summary>
        /// Sweeps an edge into a face. The edge curve, trimmed and turned into NURBS, is swept into
        /// a B-spline surface whose v-min side is the original curve and whose v-max side is its
        /// translated copy. It returns that surface, four 3D/UV trimming pairs bounding it, the
        /// curves of the edges swept from each vertex, the new edge curve and the normal at the
        /// start-vertex corner.
        /// </summary>
        public override void EdgeSweepHigher( IwEdge pOriginalEdge, out IwSurface rpNewSurface, out double rdNewFaceTolerance, out IwCurve rpStartCurve, out double rdStartCurveTolerance, out IwCurve rpStartVertexCurve, out double rdNewSVEdgeTolerance, out IwCurve rpEndVertexCurve, out double rdNewEVEdgeTolerance, out IwCurve rpNewEdgeCurve, out double rdNewEdgeTolerance, IwTArray<IwCurve> r3DTrimmingCurves, IwTArray<IwCurve> rUVTrimmingCurves, IwTArray<IwOrientationType> rOrients, IwVector3d rsSurfNormalStVtx ) {
            rpStartVertexCurve = null;
            rdNewSVEdgeTolerance = 0.0;
            rpEndVertexCurve = null;
            rdNewEVEdgeTolerance = 0.0;
            // The three arrays are cleared and then filled in parallel: entry i of each holds one
            // boundary curve, its UV image and its orientation.
            r3DTrimmingCurves.ReSet();
            rUVTrimmingCurves.ReSet();
            rOrients.ReSet();

            IwAssert.NotNull( pOriginalEdge );
            IwCurve curve = pOriginalEdge.Curve;
            IwAssert.NotNull( curve );
            // Trims a copy to the edge's interval, so the surface spans only the part of the curve
            // the edge uses.
            curve.Copy( out rpStartCurve );
            IwExtent1d interval = pOriginalEdge.Interval;
            rpStartCurve.Trim( ref interval );

            double tolerance = pOriginalEdge.Brep.Tolerance;
            IwVertex startVertex = pOriginalEdge.StartVertex;
            double dStartTol = startVertex.Tolerance;
            IwVertex otherVertex = pOriginalEdge.GetOtherVertex( startVertex );
            double dEndTol = otherVertex.Tolerance;
            // A closed edge has one vertex at both ends, so its end tolerance is set to 0 and only
            // the start tolerance counts in the vertex part of the check below.
            if ( otherVertex == startVertex ) {
                dEndTol = 0;
            }
            double dEdgeTol = pOriginalEdge.Tolerance;
            double dSweepLength = mSweepVector.Length();
            // Unlike the vertex and face methods, this check also fails when the length equals
            // exactly twice a tolerance.
            if ( ((dSweepLength <= (2.0 * dStartTol)) || (dSweepLength <= (2.0 * dEndTol))) || (dSweepLength <= (2.0 * dEdgeTol)) ) {
                IwAssert.Fails();
            }
            rdNewFaceTolerance = dEdgeTol;

            IwBSplineSurface surface = null;
            IwBSplineCurve pICrv = rpStartCurve.GetNURBS( false );
            IwAssert.NotNull( pICrv );
            IwBSplineSurface.CreateLinearSweep( pICrv, mSweepVector, out surface );
            IwAssert.NotNull( surface );

            // When the inherited m_bMakeAnalytics flag is set, the surface is replaced by the copy
            // from CopyAndAddAnalytics, cast back to IwBSplineSurface.
            if ( m_bMakeAnalytics ) {
                surface.CopyAndAddAnalytics( out IwSurface pICopiedSurface );
                surface = (IwBSplineSurface)pICopiedSurface;
            }

            IwExtent2d naturalUVDomain = surface.NaturalUVDomain;
            IwVector3d rPoint = new IwVector3d();
            IwVector3d point2 = new IwVector3d();
            // Evaluates the two corners on the v-min side, the ends of the original edge, to find
            // out which one the start vertex sits on.
            surface.EvaluatePoint( naturalUVDomain.Min, out rPoint );
            surface.EvaluatePoint( naturalUVDomain.Evaluate( 1.0, 0.0 ), out point2 );
            IwVector3d startPoint = startVertex.Point;
            double dDistStart = (rPoint - startPoint).Length();
            double dDistEnd = (point2 - startPoint).Length();
            double dMinDist = dDistStart;
            IwVector2d rUVPoint = naturalUVDomain.Min;
            bool bFlipped = false;
            // If the start vertex is nearer the u-max corner, bFlipped records it. A closed edge
            // has its vertex at both corners, so it is never flipped.
            if ( dDistEnd < dMinDist ) {
                if ( !pOriginalEdge.IsClosed() ) {
                    bFlipped = true;
                    rUVPoint = naturalUVDomain.Evaluate( 1.0, 0.0 );
                    dMinDist = dDistEnd;
                }
            }
            // The chosen corner must lie within the start-vertex tolerance; for example, a corner
            // 0.0004 away passes a tolerance of 0.001.
            if ( dMinDist > startVertex.Tolerance ) {
                IwAssert.Fails();
            }
            surface.EvaluateNormal( rUVPoint, true, true, out rsSurfNormalStVtx );
            // Boundary 1 is the u-min iso curve, mapped to the UV segment from Evaluate(0,0) to
            // Evaluate(0,1) and used opposite. In order, the four boundaries run left side down,
            // bottom forward, right side up and top backward, closing the loop.
            surface.CreateIsoParametricCurve( IwSrfParamType.U, naturalUVDomain.Min.x, dEdgeTol, out IwCurve pIsoCurve );
            IwLine.CreateLineSegment( 2, new IwVector3d( naturalUVDomain.Evaluate( 0.0, 0.0 ) ), new IwVector3d( naturalUVDomain.Evaluate( 0.0, 1.0 ) ), out IwLine pUVLine );
            r3DTrimmingCurves.Add( pIsoCurve );
            rUVTrimmingCurves.Add( pUVLine );
            rOrients.Add( IwOrientationType.OppositeOrientation );
            // The u-min side is the edge swept from whichever vertex sits there: the start vertex
            // normally, the end vertex when flipped. The u-max side takes the other vertex.
            if ( !bFlipped ) {
                rdNewSVEdgeTolerance = dStartTol;
                rpStartVertexCurve = pIsoCurve;
            } else {
                rdNewEVEdgeTolerance = dEndTol;
                rpEndVertexCurve = pIsoCurve;
            }
            // Boundary 2 is the trimmed original curve along v-min, used in its own direction with
            // the edge tolerance.
            IwLine.CreateLineSegment( 2, new IwVector3d( naturalUVDomain.Evaluate( 0.0, 0.0 ) ), new IwVector3d( naturalUVDomain.Evaluate( 1.0, 0.0 ) ), out pUVLine );
            r3DTrimmingCurves.Add( rpStartCurve );
            rUVTrimmingCurves.Add( pUVLine );
            rOrients.Add( IwOrientationType.SameOrientation );
            rdStartCurveTolerance = dEdgeTol;
            // Boundary 3 is the u-max iso curve, in its own direction.
            surface.CreateIsoParametricCurve( IwSrfParamType.U, naturalUVDomain.Max.x, dEdgeTol, out pIsoCurve );
            IwLine.CreateLineSegment( 2, new IwVector3d( naturalUVDomain.Evaluate( 1.0, 0.0 ) ), new IwVector3d( naturalUVDomain.Evaluate( 1.0, 1.0 ) ), out pUVLine );
            r3DTrimmingCurves.Add( pIsoCurve );
            rUVTrimmingCurves.Add( pUVLine );
            rOrients.Add( IwOrientationType.SameOrientation );
            if ( bFlipped ) {
                rdNewSVEdgeTolerance = dStartTol;
                rpStartVertexCurve = pIsoCurve;
            } else {
                rdNewEVEdgeTolerance = dEndTol;
                rpEndVertexCurve = pIsoCurve;
            }
            // Boundary 4 is the v-max iso curve, the translated edge, used opposite; it also
            // becomes the new edge curve.
            surface.CreateIsoParametricCurve( IwSrfParamType.V, naturalUVDomain.Max.y, dEdgeTol, out pIsoCurve );
            IwLine.CreateLineSegment( 2, new IwVector3d( naturalUVDomain.Evaluate( 0.0, 1.0 ) ), new IwVector3d( naturalUVDomain.Evaluate( 1.0, 1.0 ) ), out pUVLine );
            r3DTrimmingCurves.Add( pIsoCurve );
            rUVTrimmingCurves.Add( pUVLine );
            rOrients.Add( IwOrientationType.OppositeOrientation );
            rdNewEdgeTolerance = dEdgeTol;
            rpNewEdgeCurve = pIsoCurve;
            // For a closed edge both side curves come from one vertex, so only the u-min curve is
            // reported, as the start-vertex curve.
            if ( pOriginalEdge.IsClosed() ) {
                rpEndVertexCurve = null;
            }

            rpNewSurface = surface;
        }

        /// <summary>
        /// Moves the edge: a copy of its curve, trimmed to the edge interval, is translated by
        /// mSweepVector and keeps the edge tolerance.
        /// </summary>
        public override void EdgeSweepSame( IwEdge pOriginalEdge, out IwCurve rpNewCurve, out double rdNewEdgeTolerance ) {
            IwCurve curve = pOriginalEdge.Curve;
            double tolerance = pOriginalEdge.Tolerance;
            if ( mSweepVector.Length() < (2.0 * tolerance) ) {
                IwAssert.Fails();
            }
            curve.Copy( out IwCurve copiedCurve );
            IwExtent1d interval = pOriginalEdge.Interval;
            copiedCurve.Trim( ref interval );
            IwAxis2Placement transform = new IwAxis2Placement( false );
            transform.Translate( mSweepVector );
            copiedCurve.Transform( transform );
            rpNewCurve = copiedCurve;
            rdNewEdgeTolerance = tolerance;
        }

        /// <summary>
        /// Moves the face: its surface is copied with analytics added whatever m_bMakeAnalytics
        /// holds, translated by mSweepVector, and keeps the face tolerance.
        /// </summary>
        public override void FaceSweepSame( IwFace pOriginalFace, out IwSurface rpNewSurface, out double rdNewFaceTolerance ) {
            double tolerance = pOriginalFace.Tolerance;
            if ( mSweepVector.Length() < (2.0 * tolerance) ) {
                IwAssert.Fails();
            }
            IwSurface surface;
            pOriginalFace.Surface.CopyAndAddAnalytics( out surface );
            IwAssert.NotNull( surface );
            IwAxis2Placement transform = new IwAxis2Placement( false );
            transform.Translate( mSweepVector );

            surface.Transform( transform, new IwVector3d?() );
            rpNewSurface = surface;
            rdNewFaceTolerance = tolerance;
        }
    }
}
