namespace Teltazo.SolidsSharp.Sketch
{
	/// <summary>
	/// An edge that stores all intersection points between two curves
	/// </summary>
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.iwsketchintersectpointsedge", 1)]
	public class IwSketchIntersectPointsEdge : IwSketchEdge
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
		/// A default intersect points constructor for streaming purposes only
		/// </summary>
		public IwSketchIntersectPointsEdge()
		{
			// Allocates double array 0, which UpdateCurve fills with parameter pairs.
			AllocateDataArrays( 10, 10, 10, 0, 0 );
			AllocateArrayContainer( 0, 0, 1, 0 );
		}

		/// <summary>
		/// A default intersect points constructor for internal purposes
		/// </summary>
		/// <param name="executive"></param>
		/// <param name="classType"></param>
		public IwSketchIntersectPointsEdge( IwSketch executive, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve )
			: this()
		{
			Initialize( IwSketchEdgeType.IntersectPoints, classType, executive );
		}

		/// <summary>
		/// Copying self
		/// </summary>
		/// <returns></returns>
		public override IwSketchEdge Copy()
		{
			IwSketchIntersectPointsEdge rNewEdge = new IwSketchIntersectPointsEdge();
			rNewEdge.Initialize( IwSketchEdgeType.IntersectPoints, this.Classification, this.Sketch );
			rNewEdge.CopyDataFrom( this );

			return rNewEdge;
		}

		/// <summary>
		/// Update the curve derived for this edge from the defining inputs
		/// </summary>
		public override void UpdateCurve()
		{
			if( InputReferenceEdges.Size == 2 )
			{
				Teltazo.SolidsSharp.Core.IwTArray<double> parameters = new Teltazo.SolidsSharp.Core.IwTArray<double>();

				// This edge accepts two input edges
				Teltazo.SolidsSharp.Curve.IwCurve rInput1 = InputReferenceEdges[ 0 ].Curve;
				Teltazo.SolidsSharp.Curve.IwCurve rInput2 = InputReferenceEdges[ 1 ].Curve;

				// The tolerance scales with curve size: lengths 40 and 60 give 100 × 1e-5 = 0.001.
				double dLength1 = rInput1.ApproximateLength( rInput1.NaturalInterval, 5 );
				double dLength2 = rInput2.ApproximateLength( rInput2.NaturalInterval, 5 );

				double dTolerance = ( dLength1 + dLength2 ) * 1.0e-6 * 10;

				Teltazo.SolidsSharp.Core.IwSolutionArray aSolution = new Teltazo.SolidsSharp.Core.IwSolutionArray( 8 );

				rInput1.GlobalCurveIntersect( rInput1.NaturalInterval, rInput2, rInput2.NaturalInterval, dTolerance, aSolution );

				// Needed vertexes
				Teltazo.SolidsSharp.Core.IwTArray<IwSketchVertex> aVertices = Vertices;

				// If are more solutions than points, add more points
				if( aSolution.Size > aVertices.Size )
				{
					int vertexSize = aVertices.Size;
					int newPointsToAdd = aSolution.Size - vertexSize;
					// New vertices are marked Derived since the intersection, not the user, places
					// them.
					for( int i = 0; i < newPointsToAdd; i++ )
					{
						// Make a new vertex to hold stuff
						IwSketchVertex newVertex = new IwSketchVertex( Sketch );
						newVertex.VertexType = IwSketchVertexType.Derived;
						AddSketchVertex( newVertex );

						// Adding arbitrary agreement points, just as handle points really
						parameters.Add( 0.5 );
						parameters.Add( 0.5 );
					}
				}
				// If are more points than solutions, remove the excess vertexes
				else if( aSolution.Size < aVertices.Size )
				{
					// The bound is taken once, since the last vertex is dropped from aVertices
					// (a copy of Vertices) on each pass, so the count shrinks while looping.
					int vertexesToRemove = aVertices.Size - aSolution.Size;
					for( int i = 0; i < vertexesToRemove; i++ )
					{
						// Remove the vertex from this curve
						aVertices.LastElement.RemoveEdge( this );
						aVertices.RemoveLast();

						// Remove the parameters too
						parameters.RemoveLast();
						parameters.RemoveLast();
					}
				}
				// There should be the same number of solutions and points at this point
				parameters.SetSize( aSolution.Size * 2 );

				// Update the point locations
				for( int iSol = 0; iSol < aSolution.Size; iSol++ )
				{
					// Evaluate the solution on the first input curve
					double dPt1 = aSolution[ iSol ].StartValues[ 0 ];
					// Entry 0 is the parameter on the first curve, entry 1 on the second; only the
					// first is evaluated for the point.
					double dPt2 = aSolution[ iSol ].StartValues[ 1 ];

					Teltazo.SolidsSharp.Core.IwVector3d vEvaluation = new Teltazo.SolidsSharp.Core.IwVector3d();
					rInput1.EvaluatePoint( dPt1, out vEvaluation );

					// Drag the slaved point to the evaluation
					aVertices[ iSol ].Point = vEvaluation;

					// Store the parameters of this intersection
					parameters[ iSol * 2 ] = dPt1;
					// Parameters are stored interleaved: solution k sits at 2k and 2k+1.
					parameters[ iSol * 2 + 1 ] = dPt2;
				}

				// Store the parameters on this edge
				SetDoubleArray( 0, parameters );

				if( this.Curve != null )
				{
					Teltazo.SolidsSharp.Core.IwGuidAttribute uniqueID = new Teltazo.SolidsSharp.Core.IwGuidAttribute( this.UniqueGUID );
					this.Curve.AddAttribute( uniqueID );
				}
			}
		}
	}
}
