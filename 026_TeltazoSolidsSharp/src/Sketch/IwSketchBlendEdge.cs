namespace Teltazo.SolidsSharp.Sketch
{
	/// <summary>
	/// Edge representing a blend between two curves
	/// </summary>
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.iwsketchblendedge", 1)]
	public class IwSketchBlendEdge : IwSketchEdge
	{
		/// <summary>
		/// Optimized
		/// </summary>
		public bool Optimized { get { return Booleans[ 1 ]; } set { Booleans[ 1 ] = value; } }

		/// <summary>
		/// The number of derivatives to match at the start
		/// </summary>
		public int NumberOfStartDerivatives { get { return Integers[ 4 ]; } set { Integers[ 4 ] = value; } }

		/// <summary>
		/// The number of derivatives to match at the end
		/// </summary>
		public int NumberOfEndDerivatives { get { return Integers[ 5 ]; } set { Integers[ 5 ] = value; } }

		/// <summary>
		/// Weight to blend the beginning derivative
		/// </summary>
		public double StartDerivativeWeight { get { return Doubles[ 2 ]; } set { Doubles[ 2 ] = value; } }

		/// <summary>
		/// Weight to blend the ending derivative
		/// </summary>
		public double EndDerivativeWeight { get { return Doubles[ 3 ]; } set { Doubles[ 3 ] = value; } }

		/// <summary>
		/// A default blend constructor for streaming purposes only
		/// </summary>
		public IwSketchBlendEdge()
		{
			AllocateDataArrays( 10, 10, 10, 0, 0 );
		}

		/// <summary>
		/// A default sketch-blend constructor for internal purposes
		/// </summary>
		/// <param name="executive"></param>
		/// <param name="classType"></param>
		public IwSketchBlendEdge( IwSketch executive, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve )
			: this()
		{
			Initialize( IwSketchEdgeType.Blend, classType, executive );
		}

		/// <summary>
		/// Copying self
		/// </summary>
		/// <returns></returns>
		public override IwSketchEdge Copy()
		{
			IwSketchBlendEdge rNewEdge = new IwSketchBlendEdge();
			rNewEdge.Initialize( IwSketchEdgeType.Blend, this.Classification, this.Sketch );
			rNewEdge.CopyDataFrom( this );

			return rNewEdge;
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

			Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> aVertexPoints =
				new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();

			GetVertexPoints( aVertexPoints );

			Teltazo.SolidsSharp.Curve.IwCurve rOldCurve = this.Curve;

			// A blend needs exactly two vertices; any other count keeps the previous curve.
			if( aVertexPoints.Size != 2 )
			{
				this.Curve = rOldCurve;
				rOldCurve = null;
				return;
			}
			// Find the limits for the input curves
			double dUForNext;
			bool bForward1;
			// The previous and next neighbouring curves supply position and derivatives at each
			// blend end.
			IwSketchEdge blendToThisEdge = GetPreviousSketchCurve( out dUForNext, out bForward1 );
			Teltazo.SolidsSharp.Curve.IwCurve pNextNearCurve = null;
			if( blendToThisEdge != null )
			{
				pNextNearCurve = blendToThisEdge.Curve;
			}

			double dUForNext2;
			bool bForward2;
			IwSketchEdge blendToThisEdge2 = GetNextSketchCurve( out dUForNext2, out bForward2 );
			Teltazo.SolidsSharp.Curve.IwCurve pNextNearCurve2 = null;
			if( blendToThisEdge2 != null )
			{
				pNextNearCurve2 = blendToThisEdge2.Curve;
			}

			if( ( pNextNearCurve != null ) && ( pNextNearCurve2 != null ) )
			{
				// Evaluate all the derivatives
				Teltazo.SolidsSharp.Core.IwVector3d[] vEvals1 = new Teltazo.SolidsSharp.Core.IwVector3d[ 4 ];
				Teltazo.SolidsSharp.Core.IwVector3d[] vEvals2 = new Teltazo.SolidsSharp.Core.IwVector3d[ 4 ];

				// Evaluate the first three
				pNextNearCurve.Evaluate( dUForNext, 3, true, vEvals1 );
				pNextNearCurve2.Evaluate( dUForNext2, 3, true, vEvals2 );

				// Pass in the proper edge
				Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> aTanSet =
					new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();

				Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> aTanSet2 =
					new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();

				// This is the node boundary derivatives
				double dFlip1 = 1.0;
				// Derivatives are negated when the neighbour runs the other way, so tangents point
				// consistently along the blend.
				if( !bForward1 )
					dFlip1 = -1.0;
				aTanSet.Add( vEvals1[ 1 ] * dFlip1 );
				aTanSet.Add( vEvals1[ 2 ] * dFlip1 );
				aTanSet.Add( vEvals1[ 3 ] * dFlip1 );
				double dFlip2 = 1.0;
				if( !bForward2 )
					dFlip2 = -1.0;
				aTanSet2.Add( vEvals2[ 1 ] * dFlip2 );
				aTanSet2.Add( vEvals2[ 2 ] * dFlip2 );
				aTanSet2.Add( vEvals2[ 3 ] * dFlip2 );

				bool bOptimzeBlend = Optimized;
				int iNumMatchOrder1 = NumberOfStartDerivatives;
				int iNumMatchOrder2 = NumberOfEndDerivatives;

				double dCurvatureWeight1 = StartDerivativeWeight;
				double dCurvatureWeight2 = EndDerivativeWeight;

				Teltazo.SolidsSharp.Construction.IwBlendPoint bpStart = new Teltazo.SolidsSharp.Construction.IwBlendPoint( vEvals1[ 0 ],
															  aTanSet,
															  iNumMatchOrder1, null, dCurvatureWeight1, 0.0, 0.0 );

				Teltazo.SolidsSharp.Construction.IwBlendPoint bpEnd = new Teltazo.SolidsSharp.Construction.IwBlendPoint( vEvals2[ 0 ],
															aTanSet2,
															iNumMatchOrder2, null, dCurvatureWeight2, 0.0, 0.0 );

				Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Construction.IwBlendPoint> aPointList =
					new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Construction.IwBlendPoint>();

				aPointList.Add( bpStart );
				aPointList.Add( bpEnd );

				// Spans
				int iSpans = System.Math.Max( iNumMatchOrder1, iNumMatchOrder2 );

				Teltazo.SolidsSharp.Construction.IwBlendCurve pBlendCurveConstruct = new Teltazo.SolidsSharp.Construction.IwBlendCurve(
													  Teltazo.SolidsSharp.Construction.IwBlendCurveType.InterpolatingBlend,	// IwBlendCurveType blendType, 
													   aPointList, // 	aPointList, 
													   iSpans, // int maxSpans, 
													   1.0, // double multiplierForMaxSpans, 
													   3, // int maxDeg, 
													   0.0, // double minLength,
													   0, //  int blendPointSelection,
													   false, // bool optimize, 
													   false // bool fastBlend

													   );

				// Set accuracy
				double dAccuracy = 1.0e-6 * ( 1 + ( vEvals1[ 0 ].MaxDimension ) );
				pBlendCurveConstruct.SetAccuracy( dAccuracy );

				// Set if optimized
				pBlendCurveConstruct.SetFairBlend( bOptimzeBlend );

				double dDistance = vEvals1[ 0 ].DistanceBetween( vEvals2[ 0 ] );

				Teltazo.SolidsSharp.Curve.IwBSplineCurve pResult;
				pBlendCurveConstruct.CreateBlendCurve( dDistance, out pResult );

				this.Curve = pResult;

				TrimInterval = pResult.NaturalInterval;
			}


			Teltazo.SolidsSharp.Core.IwVector3d ptStart = aVertexPoints[ 0 ];
			Teltazo.SolidsSharp.Core.IwVector3d ptEnd = aVertexPoints[ 1 ];

			// When no blend was built above and the two vertices differ by more than 1e-12, a
			// straight line is used instead.
			if( ( ( pNextNearCurve == null ) || ( pNextNearCurve2 == null ) ) && ptStart.DistanceBetween( ptEnd ) > 1e-12 )
			{
				Teltazo.SolidsSharp.Curve.IwLine newLine = new Teltazo.SolidsSharp.Curve.IwLine( 3, ptStart, ptEnd );

				this.Curve = newLine;

				TrimInterval = newLine.NaturalInterval;
			}

			if( this.Curve != null )
			{
				Teltazo.SolidsSharp.Core.IwGuidAttribute uniqueID = new Teltazo.SolidsSharp.Core.IwGuidAttribute( this.UniqueGUID );
				this.Curve.AddAttribute( uniqueID );
			}
		}
	}
}
