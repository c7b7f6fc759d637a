namespace Teltazo.SolidsSharp.Sketch
{
	/// <summary>
	/// Edge representing a subset a parametric curve
	/// </summary>
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.iwsketchsubsetedge", 1)]
	public class IwSketchSubsetEdge : IwSketchEdge
	{
		/// <summary>
		/// A default subset edit constructor for streaming purposes only
		/// </summary>
		public IwSketchSubsetEdge()
		{
			AllocateDataArrays( 10, 10, 10, 0, 0 );
		}

		/// <summary>
		/// A default sketch-subset constructor for internal purposes
		/// </summary>
		/// <param name="executive"></param>
		/// <param name="classType"></param>
		public IwSketchSubsetEdge( IwSketch executive, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve )
			: this()
		{
			Initialize( IwSketchEdgeType.SubsetCurve, classType, executive );
		}
		
		/// <summary>
		/// Return true if this edge needs more points to complete (return false if not). @deprecated see CanTakeMorePoints()
		/// </summary>
		/// <returns></returns>
		public override bool NeedsMorePoints()
		{
			if( Vertices.Size >= 2 )
				return false;

			return true;
		}

		/// <summary>
		/// Return TRUE if this edge can take more points and FALSE if should not have anymore DOF added, closed loop allows addition of a final vertex to 
		/// close the loop but no more after, but not open loop (i.e., the closed loop detection happened).
		/// @see Vertices
		/// </summary>
		/// <returns></returns>
		public override bool CanTakeMorePoints( out bool rbClosedLoop )
		{
			rbClosedLoop = false;

			if( Vertices.Size >= 2 )
				return false;

			return true;
		}

		/// <summary>
		/// Update the curve derived for this edge from the defining inputs
		/// </summary>
		public override void UpdateCurve()
		{
			Teltazo.SolidsSharp.Core.IwTArray<IwSketchVertex> aVertices = Vertices;

			// If there is only the 1 fixed vertex, it is not a very interesting subset curve
			if( aVertices.Size < 2 )
			{
				this.Curve = null;
				return;
			}

			// If there is not already an input reference edge we need to compute it on the fly
			// (necessary for old files and sketch to algorithm migration -- make sure all subset edges
			// have a single curve reference edge.
			if( InputReferenceEdges.Size != 1 )
			{
				// Recovering the parent needs a middle vertex, so at least three vertices are
				// required.
				if( aVertices.Size < 3 )
				{
					this.Curve = null;
					return;
				}

				// Let's find the parent curve in the subset chain; to do this we need to loop over the connections
				// of the second vertex
				IwSketchVertex aVert = aVertices[ 1 ];

				// Single point edges with an input reference point to the parent curve
				for( int i = 0; i < aVert.Edges.Size; i++ )
				{
					IwSketchEdge aEdge = aVert.Edges[ i ];

					// Every matching single point edge adds a reference; more than one found is
					// rejected below.
					if( ( aEdge.IsSinglePointEdge ) && ( aEdge.InputReferenceEdges.Size > 0 ) )
					{
						InputReferenceEdges.Add( aEdge.InputReferenceEdges[ 0 ] );
					}
				}

				if( InputReferenceEdges.Size != 1 )
				{
					Teltazo.SolidsSharp.Core.IwAssert.Fails();
					return;
				}
			}

			IwSketchEdge rSrcCurveEdge = InputReferenceEdges[ 0 ];
			// The parent is updated first so the subset is cut from its current geometry.
			rSrcCurveEdge.UpdateCurve();
			IsFullyConstrained = rSrcCurveEdge.IsFullyConstrained;

			// Set up for subsetting
			Teltazo.SolidsSharp.Curve.IwCurve pNewCurve;

			// Works on a copy so trimming never alters the parent curve.
			rSrcCurveEdge.Curve.Copy( out pNewCurve );

			// Remove old dependency
			Teltazo.SolidsSharp.Core.IwAttribute pAttribute = pNewCurve.FindAttribute( 113 ); // should be IW_SKET_CURVE_SKET_DEPENDENCY_ATTRIBUTE_ID);
			if( pAttribute != null )
				pNewCurve.RemoveAttribute( pAttribute, false );
			Teltazo.SolidsSharp.Core.IwExtent1d rTrimInterval = pNewCurve.NaturalInterval;
			Teltazo.SolidsSharp.Core.IwExtent1d rIntervalForSolve = pNewCurve.NaturalInterval;

			// Set a tighter tolerance for the projection of the vertices
			double dCurveLength = pNewCurve.ApproximateLength( rTrimInterval, 10 );
			// Tolerance is a millionth of the curve length, e.g. 1e-4 for length 100.
			double dTolerance = dCurveLength * 1.0e-6;

			Teltazo.SolidsSharp.Core.IwSolutionArray aProjections = new Teltazo.SolidsSharp.Core.IwSolutionArray( 8 );

			Teltazo.SolidsSharp.Core.IwTArray<double> new_parameters = new Teltazo.SolidsSharp.Core.IwTArray<double>( 8 );
			for( int i = 0; i < aVertices.Size; i++ )
			{
				IwSketchVertex pVert = aVertices[ i ];

				pNewCurve.GlobalPointSolve( rIntervalForSolve,
							  Teltazo.SolidsSharp.Core.IwSolverOperationType.Minimize,
							  pVert.Point,
							  dTolerance,
							  null,
							  null,
							  Teltazo.SolidsSharp.Core.IwSolutionRequestedType.Single,
							  aProjections );

				// Topo error
				if( aProjections.Size == 0 )
				{
					Teltazo.SolidsSharp.Core.IwAssert.Fails();
				}

				double dTrimParam = aProjections[ 0 ].StartValues[ 0 ];

				Teltazo.SolidsSharp.Core.IwVector3d dummyPoint = new Teltazo.SolidsSharp.Core.IwVector3d();
				// Ensure trim is not too close to a knot
				pNewCurve.SnapToKnots( dTrimParam, ( 1.0e-4 * ( rIntervalForSolve.Length ) ), out dTrimParam );

				pNewCurve.EvaluatePoint( dTrimParam, out dummyPoint );

				// Enforce that points cannot be projected both to the min and max ends of a closed curve domain (that would yield a zero length subset curve)
				if( ( pNewCurve.IsClosed( rIntervalForSolve ) ) && ( Teltazo.SolidsSharp.Core.IwMath.AreSame( rIntervalForSolve.Min, dTrimParam ) ) && ( i > 0 ) )
				{
					dTrimParam = rIntervalForSolve.Max;
				}

				if( ( pNewCurve.IsClosed( rIntervalForSolve ) ) && ( Teltazo.SolidsSharp.Core.IwMath.AreSame( rIntervalForSolve.Max, dTrimParam ) ) && ( i == 0 ) )
				{
					dTrimParam = rIntervalForSolve.Min;
				}

				new_parameters.Add( dTrimParam );

				pVert.Point = dummyPoint;

				// Synchronize all edges of this vertex, skipping those connected to this vertex that are other
				// subset edges, because that subset edge's parent edge is this parent edge too, thus infinite recursion
				// Will happen if we call update on other subset edges.
				for( int j = 0; j < pVert.Edges.Size; j++ )
				{
					IwSketchEdge aAdjEdge = pVert.Edges[ j ];

					// Other subset or joined edges are skipped, since updating them would recurse
					// back into this parent.
					if( ( aAdjEdge.EdgeType != IwSketchEdgeType.SubsetCurve ) && ( aAdjEdge.EdgeType != IwSketchEdgeType.JoinedCurve ) )
						aAdjEdge.UpdateCurve();
				}



				// Trim the curve by adding a point
				if( i == 0 )
				{
					// Trim to the paramater
					rTrimInterval.SetMinMax( dTrimParam, dTrimParam );
				}
				else // Add a parameter
				{
					// Drag out the span if this is not the first vertex
					rTrimInterval.AddValue( dTrimParam );
				}
			}

			// Correct for closed loops so they are not assumed closed in the natural interval and stored in files incorrectly
			if( pNewCurve.IsClosed( rIntervalForSolve ) )
			{
				// If the second parameter lies beyond the third on a closed curve, the subset wraps past the
				// end of the domain, so it is trimmed from the last parameter to the end.
				if( ( new_parameters.Size == 3 ) && ( ( new_parameters[ 1 ] > new_parameters[ 2 ] ) ) )
				{
					rTrimInterval.SetMinMax( new_parameters[ 2 ], rIntervalForSolve.Max );
				}
			}

			// A span under 1e-12 clears the curve instead of trimming to a point.
			if( ( rTrimInterval ).Length < 1e-12 )
			{
				this.Curve = null;
				return;
			}
			pNewCurve.Trim( ref rTrimInterval );

			this.Curve = pNewCurve;

			TrimInterval = rTrimInterval;

			if( this.Curve != null )
			{
				Teltazo.SolidsSharp.Core.IwGuidAttribute uniqueID = new Teltazo.SolidsSharp.Core.IwGuidAttribute( this.UniqueGUID );
				// Replace rather than add, because the copied curve already carries the parent's
				// attributes.
				this.Curve.AddOrReplaceAttribute( uniqueID );
			}
		}
	}
}
