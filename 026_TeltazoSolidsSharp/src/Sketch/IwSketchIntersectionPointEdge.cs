namespace Teltazo.SolidsSharp.Sketch
{
	/// <summary>
	/// A Parametric edge that stores a single intersection point between two other edges
	/// </summary>
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.iwsketchintersectionpointedge", 1)]
	public class IwSketchIntersectionPointEdge : IwSketchEdge
	{
		/// <summary>
		/// Edge Parameter 1
		/// </summary>
		public double FirstEdgeParameter { get { return Doubles[ 2 ]; } set { Doubles[ 2 ] = value; } }

		/// <summary>
		/// Edge Parameter 2
		/// </summary>
		public double SecondEdgeParameter { get { return Doubles[ 3 ]; } set { Doubles[ 3 ] = value; } }

		/// <summary>
		/// A default intersection point constructor for streaming purposes only
		/// </summary>
		public IwSketchIntersectionPointEdge()
		{
			// No array container is allocated, so this edge keeps only the two scalar parameters.
			AllocateDataArrays( 10, 10, 10, 0, 0 );
		}

		/// <summary>
		/// A default intersection point constructor for internal purposes
		/// </summary>
		/// <param name="executive"></param>
		/// <param name="classType"></param>
		public IwSketchIntersectionPointEdge( IwSketch executive, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve )
			: this()
		{
			Initialize( IwSketchEdgeType.IntersectionPoint, classType, executive );
		}

		/// <summary>
		/// Update the curve derived for this edge from the defining inputs
		/// </summary>
		public override void UpdateCurve()
		{
			Teltazo.SolidsSharp.Core.IwTArray<IwSketchEdge> aEdges = InputReferenceEdges;

			if( aEdges.Size == 2 )
			{

				// This edge accepts two input edges
				Teltazo.SolidsSharp.Curve.IwCurve rInput1 = aEdges[ 0 ].Curve;
				Teltazo.SolidsSharp.Curve.IwCurve rInput2 = aEdges[ 1 ].Curve;

				double dLength1 = rInput1.ApproximateLength( rInput1.NaturalInterval, 5 );
				double dLength2 = rInput2.ApproximateLength( rInput2.NaturalInterval, 5 );

				double dTolerance = ( dLength1 + dLength2 ) * 1.0e-6 * 10;

				Teltazo.SolidsSharp.Core.IwSolutionArray aSolution = new Teltazo.SolidsSharp.Core.IwSolutionArray( 8 );

				rInput1.GlobalCurveIntersect( rInput1.NaturalInterval, rInput2, rInput2.NaturalInterval, dTolerance, aSolution );

				// Needed vertexes
				IwSketchVertex rMainVertex = GetVertex( 0 );
				Teltazo.SolidsSharp.Core.IwVector3d ptMainPoint = rMainVertex.Point;

				// The points to use initially are based on the current vertex's encoded location
				FirstEdgeParameter = 0;
				SecondEdgeParameter = 0;
				double lowest1 = 0;
				double lowest2 = 0;
				// Find the closest intersection point, if we had no points
				double lowest = 1.7976931348623158e+307;

				// Update the point locations
				for( int iSol = 0; iSol < aSolution.Size; iSol++ )
				{
					// Evaluate the solution on the first input curve
					double dPt1 = aSolution[ iSol ].StartValues[ 0 ];
					double dPt2 = aSolution[ iSol ].StartValues[ 1 ];

					Teltazo.SolidsSharp.Core.IwVector3d vEvaluation = new Teltazo.SolidsSharp.Core.IwVector3d();
					rInput1.EvaluatePoint( dPt1, out vEvaluation );

					double dDistance = vEvaluation.DistanceBetween( ptMainPoint );

					// Choose the closest
					if( dDistance < lowest )
					{
						lowest = dDistance;
						lowest1 = dPt1;
						lowest2 = dPt2;
					}
				}

				// Only change the point if it was found
				if( lowest < 1.7976931348623158e+307 )
				{
					// Store the parameters of the closest intersection
					FirstEdgeParameter = lowest1;
					SecondEdgeParameter = lowest2;

					Teltazo.SolidsSharp.Core.IwVector3d vMainEvaluation = new Teltazo.SolidsSharp.Core.IwVector3d();
					rInput1.EvaluatePoint( lowest1, out vMainEvaluation );
					rMainVertex.Point = vMainEvaluation;
				}

				if( this.Curve != null )
				{
					Teltazo.SolidsSharp.Core.IwGuidAttribute uniqueID = new Teltazo.SolidsSharp.Core.IwGuidAttribute( this.UniqueGUID );
					this.Curve.AddAttribute( uniqueID );
				}
			}
		}
	}
}
