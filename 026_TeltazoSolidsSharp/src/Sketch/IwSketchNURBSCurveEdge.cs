namespace Teltazo.SolidsSharp.Sketch
{
	/// <summary>
	/// An edge that represents a NURBS curve
	/// </summary>
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.iwsketchnurbscurveedge", 1)]
	public class IwSketchNurbsCurveEdge : IwSketchEdge
	{
		/// <summary>
		/// Degree of the curve
		/// </summary>
		public int Degree { get { return Integers[ 4 ]; } set { Integers[ 4 ] = value; } }

		/// <summary>
		/// Whether the curve is periodic
		/// </summary>
		public bool Periodic { get { return Booleans[ 1 ]; } set { Booleans[ 1 ] = value; } }

		/// <summary>
		/// Whether the curve is rational
		/// </summary>
		public bool Rational { get { return Booleans[ 2 ]; } set { Booleans[ 2 ] = value; } }

		/// <summary>
		/// A default sketch-NURBS constructor for streaming purposes only
		/// </summary>
		public IwSketchNurbsCurveEdge()
		{
			// The streaming constructor sizes the data arrays; Degree and the Booleans read fixed
			// slots of them, so slot indices must stay within these sizes.
			AllocateDataArrays( 10, 10, 10, 0, 0 );
			// Provides the integer array 0 (knot multiplicities) and double arrays 0 (knots) and 1
			// (weights) that SetKnotsAndMult and SetWeights fill.
			AllocateArrayContainer( 0, 1, 2, 0 );
		}

		/// <summary>
		/// A default sketch-NURBS constructor for internal purposes
		/// </summary>
		/// <param name="sketch"></param>
		/// <param name="classType"></param>
		public IwSketchNurbsCurveEdge( IwSketch sketch, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve )
			: this()
		{
			Initialize( IwSketchEdgeType.NURBSCurve, classType, sketch );
		}

		/// <summary>
		/// Copying self
		/// </summary>
		/// <returns></returns>
		public override IwSketchEdge Copy()
		{
			IwSketchNurbsCurveEdge rNewEdge = new IwSketchNurbsCurveEdge();
			// Initialize runs before CopyDataFrom so the copied data lands on an edge already
			// bound to this sketch and type.
			rNewEdge.Initialize( IwSketchEdgeType.NURBSCurve, this.Classification, this.Sketch );
			rNewEdge.CopyDataFrom( this );

			return rNewEdge;
		}

		/// <summary>
		/// A sketch-NURBS constructor that makes a complete copy of the NURBS curve input
		/// </summary>
		/// <param name="sketch"></param>
		/// <param name="degree"></param> 
		/// <param name="rational"></param> 
		/// <param name="isClosed"></param> 
		/// <param name="isPeriodic"></param> 
		/// <param name="ctrlPnts"></param> 
		/// <param name="knotMult"></param> 
		/// <param name="knots"></param> 
		/// <param name="optWeights"></param>
		/// <param name="classType"></param>
		public IwSketchNurbsCurveEdge( IwSketch sketch,
	 int degree,
	 bool rational,
bool isClosed,
bool isPeriodic,
Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> ctrlPnts,
Teltazo.SolidsSharp.Core.IwTArray<int> knotMult,
Teltazo.SolidsSharp.Core.IwTArray<double> knots,
Teltazo.SolidsSharp.Core.IwTArray<double> optWeights,
IwSketchVertex optStartVertex = null,
IwSketchVertex optEndVertex = null,
IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve )
			: this()
		{
			Initialize( IwSketchEdgeType.NURBSCurve, classType, sketch );
			this.Sketch = sketch;
			Degree = degree;
			Rational = rational;
			Periodic = isPeriodic;
			// Store knots and control pts
			SetKnotsAndMult( knots, knotMult );
			// A weight count that differs from the control point count, or a rational curve with
			// no weights, only raises an assert; construction still goes on.
			if( optWeights != null )
			{
				/* This assert is an important check when concerned
				that the curve was created internally. We do not want
				to attempt to fix errors coming from external source. */
				if( optWeights.Size != ctrlPnts.Size )
				{
					Teltazo.SolidsSharp.Core.IwAssert.Fails();
				}
				SetWeights( optWeights );
			}
			else if( Rational )
			{
				Teltazo.SolidsSharp.Core.IwAssert.Fails();
			}

			// Add the control point vertices
			int index = 0;
			// A given start vertex is shared rather than copied, and it stands in for the first
			// control point.
			if( optStartVertex != null )
			{
				AddSketchVertex( optStartVertex );
				index = 1;
			}
			int totalControlPts = ctrlPnts.Size;
			// Each supplied end vertex or closed flag drops one trailing control point, so 6
			// points with an end vertex and closed give 4 new vertices plus the shared end.
			if( optEndVertex != null )
				totalControlPts--;
			if( isClosed )
				totalControlPts--;
			// index is 1 when a start vertex is supplied, so that vertex replaces ctrlPnts[0]
			// rather than being added in front of it.
			for( int i = index; i < totalControlPts; i++ )
			{
				IwSketchVertex v = new IwSketchVertex( sketch, ctrlPnts[ i ] );
				AddSketchVertex( v );
			}
			if( optEndVertex != null )
				AddSketchVertex( optEndVertex );

			// All but the first and last are invisible
			Teltazo.SolidsSharp.Core.IwTArray<IwSketchVertex> aVertices = Vertices;
			// Only the two end vertices stay visible and selectable; inner control points are
			// hidden handles.
			for( int i = 1; i < aVertices.Size - 1; i++ )
			{
				// Currently hiding the control point in all cases
				aVertices[ i ].IsVisible = false;
				aVertices[ i ].IsSelectable = false;
			}
		}

		/// <summary>
		/// Needed for streaming data in
		/// </summary>
		/// <param name="weights"></param>
		public void SetWeights( Teltazo.SolidsSharp.Core.IwTArray<double> weights )
		{
			Teltazo.SolidsSharp.Core.IwTArray<double> thisWeights = GetDoubleArray( 1 );
			// ReSet then Append replaces the stored weights instead of adding to them.
			thisWeights.ReSet();
			thisWeights.Append( weights );
		}

		/// <summary>
		/// Needed for streaming data in
		/// </summary>
		/// <param name="knots"></param>
		/// <param name="knotMult"></param>
		public void SetKnotsAndMult( Teltazo.SolidsSharp.Core.IwTArray<double> knots, Teltazo.SolidsSharp.Core.IwTArray<int> knotMult )
		{
			Teltazo.SolidsSharp.Core.IwTArray<int> theKnotMults = GetIntegerArray( 0 );
			theKnotMults.ReSet();
			theKnotMults.Append( knotMult );

			Teltazo.SolidsSharp.Core.IwTArray<double> theKnots = GetDoubleArray( 0 );
			theKnots.ReSet();
			theKnots.Append( knots );
		}

		/// <summary>
		/// Show control polygon for BSplines only
		/// </summary>
		/// <returns></returns>
		public override bool HasControlEdgesToDraw()
		{
			return true;
		}

		/// <summary>
		/// Vertices can be inserted into this curve
		/// </summary>
		/// <returns></returns>
		public override bool CanInsertVerticesToThisEdge()
		{
			return true;
		}

		/// <summary>
		/// Return true if this edge needs more points
		/// </summary>
		/// <returns></returns>
		public override bool NeedsMorePoints()
		{
			// Two vertices are enough for a degree 1 curve, so the edge is complete from then on.
			if( Vertices.Size >= 2 )
				return false;

			return true;
		}

		/// <summary>
		/// As long as we are not back to the start point, then we can accept points
		/// </summary>
		/// <returns></returns>
		public override bool CanTakeMorePoints( out bool rbClosedLoop )
		{
			rbClosedLoop = false;

			Teltazo.SolidsSharp.Core.IwTArray<IwSketchVertex> Points = Vertices;

			// A last vertex equal to the first marks a closed loop, after which no more points are
			// accepted.
			if( Points.Size > 1 && ( Points[ 0 ] == Points.LastElement ) )
			{
				rbClosedLoop = true;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Translate the stored BSpline parameters into an IwBsplineCurve (see engine docs for more information)
		/// </summary>
		public override void UpdateCurve()
		{
			Teltazo.SolidsSharp.Core.IwTArray<IwSketchVertex> aVertices = Vertices;

			Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> aVertexPoints =
				new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();

			GetVertexPoints( aVertexPoints );

			Teltazo.SolidsSharp.Curve.IwCurve rOldCurve = this.Curve;

			// With fewer than two points no curve can be built and the previous curve is kept.
			if( aVertexPoints.Size < 2 )
			{
				this.Curve = rOldCurve;
				rOldCurve = null;
				return;
			}

			int iNewDegree = Degree;

			// Degree is clamped to points minus one, e.g. degree 3 with 3 points becomes 2.
			if( aVertexPoints.Size < ( iNewDegree + 1 ) )
				iNewDegree = aVertexPoints.Size - 1;

			bool bRational = Rational;

			Teltazo.SolidsSharp.Core.IwTArray<int> newMult = GetIntegerArray( 0 );

			Teltazo.SolidsSharp.Core.IwTArray<double> newKnots = GetDoubleArray( 0 );

			// The end multiplicities are set to degree plus one in the stored array itself, so
			// this writes back into the edge data.
			newMult[ 0 ] = iNewDegree + 1;
			newMult[ newMult.Size - 1 ] = iNewDegree + 1;

			Teltazo.SolidsSharp.Core.IwTArray<double> newWeights = null;
			if( bRational )
			{
				newWeights = new Teltazo.SolidsSharp.Core.IwTArray<double>();
				newWeights.Append( GetDoubleArray( 1 ) );
			}

			Teltazo.SolidsSharp.Curve.IwBSplineCurve pBSplineCrv;

			// If there are identical adjacent vertices, we need to remove one of them so we can create a proper curve
			bool removedInvalidPoint;

			// Restarts the scan after each removal because RemoveAt shifts later points; points
			// closer than 1e-12 apart count as identical.
			do
			{
				removedInvalidPoint = false;
				for( int i = 1; i < aVertexPoints.Size; i++ )
				{
					if( aVertexPoints[ i - 1 ].DistanceBetweenSquared( aVertexPoints[ i ] ) < 1.0e-24 )
					{
						aVertexPoints.RemoveAt( i );

						// Weights are removed in step with points so the two arrays stay aligned.
						if( bRational )
							newWeights.RemoveAt( i );
						removedInvalidPoint = true;
						break;
					}
				}
			} while( removedInvalidPoint );

			// Not enough point to make a curve
			if( aVertexPoints.Size < 2 )
			{
				this.Curve = rOldCurve;
				rOldCurve = null;
				return;
			}

			// Adjust for the expected minimum
			if( iNewDegree > ( aVertexPoints.Size - 1 ) )
				iNewDegree = aVertexPoints.Size - 1;

			newMult[ 0 ] = iNewDegree + 1;
			newMult[ newMult.Size - 1 ] = iNewDegree + 1;

			// Adjust the curve for weights if needed
			if( newWeights != null && newWeights.Size == aVertexPoints.Size )
			{
				for( int i = 0; i < aVertexPoints.Size; i++ )
					aVertexPoints[ i ] = aVertexPoints[ i ] * newWeights[ i ];
			}

			// Any exception from construction is treated like a null result, leaving the previous
			// curve.
			try
			{
				Teltazo.SolidsSharp.Curve.IwBSplineCurve.CreateCanonical( 3 // enum IwSpaceDimensionality dim, 
				, iNewDegree // int order, 
				, aVertexPoints // IwTArray<IwVector3d> pts, 
				, Teltazo.SolidsSharp.Core.IwBSplineCurveForm.Unspecified // IwBSplineCurveForm form,
				, newMult // IwTArray<int> mult,
				, newKnots // IwTArray<double> knots,
				, Teltazo.SolidsSharp.Core.IwKnotType.UnspecifiedKnots // IwKnotType ktype,
				, newWeights // IwTArray<double> weights,
				, null
				, out pBSplineCrv // out IwCurve newCurve,
				);
			}
			catch
			{
				pBSplineCrv = null;
			}

			if( pBSplineCrv == null )
			{
				Teltazo.SolidsSharp.Core.IwAssert.Fails();
				this.Curve = rOldCurve;
				rOldCurve = null;
				return;
			}

			// The trim interval follows the new curve's full natural interval.
			TrimInterval = pBSplineCrv.NaturalInterval;
			this.Curve = pBSplineCrv;

			if( this.Curve != null )
			{
				Teltazo.SolidsSharp.Core.IwGuidAttribute uniqueID = new Teltazo.SolidsSharp.Core.IwGuidAttribute( this.UniqueGUID );
				this.Curve.AddAttribute( uniqueID );
			}
		}
	}
}
