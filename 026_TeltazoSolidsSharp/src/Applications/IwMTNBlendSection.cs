using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
	// Blend section is a group of edges bounded by two corners that may require special 
	// attention while replacing faceted mesh elements with surfaces and trimmed surfaces.
	// 
	// Important Note On Blend Section Definition:
	// Corners cannot be G1 continuous by definition. 
	// Interior edges of a blend section are all G1 continuous.
	// Start edge is where the CW and CCW directions begin.
	// CCW edges are all to the left of an observer on the start edge. Likewise for CW edges 
	class IwMTNBlendSection
	{
		internal IwPolyEdge StartEdge { get; set; }
		internal IwTArray<IwPolyEdge> CcwEdges { get; set; }
		internal IwTArray<IwPolyEdge> CwEdges { get; set; }
		internal bool BadSection { get; set; }

		internal IwMTNBlendSection ( IwPolyEdge startEdge,
			IwTArray<IwPolyEdge> ccwEdges, IwTArray<IwPolyEdge> cwEdges )
		{
			BadSection = false;
			StartEdge = startEdge;
			CcwEdges = ccwEdges;
			CwEdges = cwEdges;
		}

		internal void Draw (  )
		{
			Gfx.Yellow (  );
			StartEdge.Draw (  );

			Gfx.Cyan (  );

			foreach(IwPolyEdge ccwEdge in CcwEdges)
			{
				ccwEdge.Draw ( );
			}

			Gfx.White (  );

			foreach(IwPolyEdge cwEdge in CwEdges)
			{
				cwEdge.Draw (  );
			}
		}

		internal void GetCCWOrderedEdges(IwTArray<IwPolyEdge> orderedEdges)
		{
			// Order is CW edges, then the start edge, then CCW edges; CwEdges is walked from the
			// far CW end toward the start edge.
			orderedEdges.ReSet (  );
			for(int i = CwEdges.Size - 1; i >= 0; --i)
			{
				orderedEdges.Add ( CwEdges[i] );
			}
			orderedEdges.Add ( StartEdge );
			orderedEdges.Append ( CcwEdges );
		}

		public override string ToString (  )
		{
			return  $"Blend Section: # CCW Edges: {CcwEdges.Size} # CW Edges: {CwEdges.Size}" +
				$"  BadSection : {BadSection}";
		}
		internal double TraversalAngleDeg (  )
		{
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			GetCCWOrderedEdges ( polyEdges );

			// Sums unsigned angles between successive CCW vectors, so turns in opposite directions
			// add up rather than cancel.
			IwVector3d currCCWvec = polyEdges.FirstElement.CCWVector;

			polyEdges.RemoveFirst (  );

			double angleTraversed = 0.0;

			foreach(IwPolyEdge polyEdge in polyEdges)
			{
				IwVector3d nextCCWVec = polyEdge.CCWVector;

				angleTraversed += currCCWvec.AngleBetweenInDegrees ( nextCCWVec );

				currCCWvec = nextCCWVec;
			}

			return angleTraversed;
		}
		/// <summary>
		/// Returns true if blend section contains a given IwPolyVertex.
		/// If true, also returns the number of faces, edges, and vertices in
		/// blend section from the start of a CCW traversal and the number of 
		/// faces, edges, and vertices in blend section from the end of a CCW traversal.
		/// </summary>
		internal bool IncludesVertex (
			IwPolyVertex vertex, out int distFromCCWEnd, out int distFromCWEnd )
		{
			distFromCCWEnd = 0;
			distFromCWEnd = 0;

			// Counts both end edges as well as the start edge; the walk covers numEdges - 1 steps,
			// checking start vertices, then the last edge's end vertex.
			int numEdges = CcwEdges.Size + CwEdges.Size + 2;
			// Begins at the outer CW edge and steps back through CwEdges toward the start edge
			// before moving on through CcwEdges. CwEdges must not be empty here.
			IwPolyEdge currPolyEdge = CwEdges.LastElement;

			int i = 0;
			for(; i < ( numEdges - 1 ); ++i)
			{
				if(currPolyEdge.StartVertex == vertex)
				{
					distFromCWEnd = i;
					distFromCCWEnd = numEdges - i - 1;
					return true;
				}

				if(i < ( CwEdges.Size - 1 ))
				{
					currPolyEdge = CwEdges[CwEdges.Size - 2 - i];
				}
				else if(i == ( CwEdges.Size - 1 ))
				{
					currPolyEdge = StartEdge;
				}
				else if(i < ( numEdges - 2 ))
				{
					currPolyEdge = CcwEdges[i - CwEdges.Size];
				}
			}

			// After the loop only the final edge's end vertex is left unchecked; it sits at
			// distance numEdges - 1 from the CW end.
			if(currPolyEdge.EndVertex == vertex)
			{
				distFromCWEnd = i;
				distFromCCWEnd = numEdges - i - 1;
				return true;
			}

			return false;
		}
	}
}
