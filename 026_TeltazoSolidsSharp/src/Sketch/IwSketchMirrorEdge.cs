namespace Teltazo.SolidsSharp.Sketch
{
	/// <summary>
	/// Edge representing a mirrored version of another curve
	/// </summary>
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.iwsketchmirroredge", 1)]
	public class IwSketchMirrorEdge : IwSketchEdge
	{
		/// <summary>
		/// A default mirror edit constructor for streaming purposes only
		/// </summary>
		public IwSketchMirrorEdge()
		{
			AllocateDataArrays( 10, 10, 10, 0, 0 );
		}

		/// <summary>
		/// A default sketch-mirror constructor for internal purposes
		/// </summary>
		/// <param name="executive"></param>
		/// <param name="classType"></param>
		public IwSketchMirrorEdge( IwSketch executive, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve )
			: this()
		{
			Initialize( IwSketchEdgeType.MirrorCurve, classType, executive );
			// A mirror is fully set by its reference and mirror points, so it starts fully
			// constrained.
			IsFullyConstrained = true;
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

			// Exactly two vertices stop further input, unlike the other edges' at least two test.
			if( Vertices.Size == 2 )
				return false;

			return true;
		}

		/// <summary>
		/// Update the curve derived for this edge from the defining inputs
		/// </summary>
		public override void UpdateCurve()
		{
			Teltazo.SolidsSharp.Core.IwTArray<IwSketchVertex> aVertices = Vertices;

			// Get the vertex points
			Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> aVertexPoints =
				new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();

			GetVertexPoints( aVertexPoints );

			Teltazo.SolidsSharp.Curve.IwCurve rOldCurve = this.Curve;

			// If there is no reference edge, the edge is invalid
			if( InputReferenceEdges.Size == 0 )
			{
				this.Curve = rOldCurve;
				rOldCurve = null;
				return;
			}

			// Degenerate curve
			if( aVertexPoints.Size == 0 )
			{
				this.Curve = rOldCurve;
				rOldCurve = null;
				return;
			}

			// More than two vertices cannot define the mirror plane, so the previous curve stays.
			if( aVertices.Size > 2 )
			{
				this.Curve = rOldCurve;
				rOldCurve = null;
				return;
			}

			// The plane is built before the reference curve is checked; a null reference curve
			// still keeps the old one.
			Teltazo.SolidsSharp.Core.IwAxis2Placement pAxisPlacement = IwSketch.CreateMirrorPlaneFromPoints( aVertexPoints );

			IwSketchEdge rRefEdge = InputReferenceEdges[ 0 ];

			Teltazo.SolidsSharp.Curve.IwCurve pRefCurve = rRefEdge.Curve;

			if( pRefCurve == null )
			{
				this.Curve = rOldCurve;
				rOldCurve = null;
				return;
			}

			Teltazo.SolidsSharp.Curve.IwCurve pMirrorCurve;
			// Let the reference curve create its mirror
			pRefCurve.CreateMirrorCurve( pAxisPlacement, out pMirrorCurve );

			this.Curve = pMirrorCurve;

			// If no mirror curve is produced this line is reached with a null Curve.
			TrimInterval = this.Curve.NaturalInterval;

			if( this.Curve != null )
			{
				Teltazo.SolidsSharp.Core.IwGuidAttribute uniqueID = new Teltazo.SolidsSharp.Core.IwGuidAttribute( this.UniqueGUID );
				this.Curve.AddAttribute( uniqueID );
			}
		}
	}
}
