/*
 * Puts one directed polygon edge into an LTCurve and finds its neighbours along the lamina
 * boundary. Its endpoints and lamina topology are not stored. They are looked up through
 * Curve.Loop.LaminaTopology, whose VertexMap turns the poly edge's end vertices into LTVertex
 * objects. So Curve must be set before those properties, NextEdge, PrevEdge or ToString are used.
 * NextEdge and PrevEdge step across non-lamina poly edges by their radials until they reach a
 * lamina edge, then map it back to its LTEdge through EdgeMap.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Text;

namespace Teltazo.SolidsApplications
{
	internal class LTEdge
	{
		/*******************************************************************************************
		* PROPERTIES
		*******************************************************************************************/
		internal static Int32 IDCounter;
		internal Int32 ID { get; set; }
		internal IwPolyEdge PolyEdge { get; set; }
		internal LTCurve Curve { get; set; }
		internal IwLaminaTopologyOnPolyBrep LaminaTopology { get { return this.Curve.Loop.LaminaTopology; } }
		internal LTVertex StartLTVertex { get { return this.LaminaTopology.VertexMap[this.PolyEdge.StartVertex]; } }
		internal LTVertex EndLTVertex { get { return this.LaminaTopology.VertexMap[this.PolyEdge.EndVertex]; } }
		internal IwVector3d StartPoint { get { return this.PolyEdge.StartPoint; } }
		internal IwVector3d EndPoint { get { return this.PolyEdge.EndPoint; } }

		/*******************************************************************************************
		* CONSTRUCTORS
		*******************************************************************************************/
		internal LTEdge(IwPolyEdge edge)
		{
			// Each new edge takes the next value of the shared static counter, so IDs follow
			// creation order.
			this.ID = LTEdge.IDCounter++;
			this.PolyEdge = edge;
		}

		/*******************************************************************************************
		* METHODS
		*******************************************************************************************/
		internal void Remove()
		{
			// Only takes the edge out of the curve's list; unlike RemoveFromCurve, an emptied
			// curve stays in its loop and is not disposed.
			if (this.Curve != null)
			{
				Curve.EdgeList.RemoveElement(this);
				Curve = null;
			}
		}

		public void Draw()
		{
			Gfx.DrawPoint(this.StartPoint);
			Gfx.DrawLine(this.StartPoint, this.EndPoint);
		}

		internal LTEdge NextEdge
		{
			get
			{
				// Starts from the counterclockwise neighbour; while that edge is not lamina,
				// crosses to its radial and takes the radial's counterclockwise neighbour, moving
				// face by face until a lamina edge is reached.
				IwPolyEdge polyEdgeRadial = this.PolyEdge.CCWPolyEdge;
				while (true)
				{
					if (polyEdgeRadial.IsLamina())
					{
						// A lamina edge that has no LTEdge in the map gives null, as does a
						// missing or wire radial below.
						if (!LaminaTopology.EdgeMap.ContainsKey(polyEdgeRadial))
						{
							return null;
						}
						return LaminaTopology.EdgeMap[polyEdgeRadial];
					}
					IwPolyEdge radial = polyEdgeRadial.Radial;
					if (radial == null || radial.IsWire())
					{
						IwAssert.Fails();
						break;
					}
					polyEdgeRadial = radial.CCWPolyEdge;
				}
				return null;
			}
		}

		internal LTEdge PrevEdge
		{
			get
			{
				// Same walk as NextEdge, but through clockwise neighbours.
				IwPolyEdge polyEdgeRadial = this.PolyEdge.CWPolyEdge;
				while (true)
				{
					if (polyEdgeRadial.IsLamina())
					{
						if (!LaminaTopology.EdgeMap.ContainsKey(polyEdgeRadial))
						{
							return null;
						}
						return LaminaTopology.EdgeMap[polyEdgeRadial];
					}
					IwPolyEdge radial = polyEdgeRadial.Radial;
					if (radial == null || radial.IsWire())
					{
						IwAssert.Fails();
						break;
					}
					polyEdgeRadial = radial.CWPolyEdge;
				}
				return null;
			}
		}

		public override String ToString()
		{
			StringBuilder sb = new StringBuilder();
			LTClassification startClass = StartLTVertex.Classification;
			LTClassification endClass = EndLTVertex.Classification;
			IwBrepEntityType startType = IwBrepEntityType.None;
			IwBrepEntityType endType = IwBrepEntityType.None;
			// -1 marks an end whose classification is missing or whose entity does not expose a
			// UniqueId.
			Int32 startId = -1;
			Int32 endId = -1;
			if (startClass != null)
			{
				startType = startClass.EntityType;
				if (startClass.Entity as IIdentifiable != null)
				{
					startId = (startClass.Entity as IIdentifiable).UniqueId;
				}
			}
			if (endClass != null)
			{
				endType = endClass.EntityType;
				if (endClass.Entity as IIdentifiable != null)
				{
					endId = (endClass.Entity as IIdentifiable).UniqueId;
				}
			}
			sb.AppendFormat("LTEdge ID = {0},  {1}-{2}; {3}-{4}  {5} {6}", this.ID, startType, startId, endType, endId, StartPoint, EndPoint);
			return sb.ToString();
		}

		internal void RemoveFromCurve()
		{
			// Curve is left pointing at the old curve, which may now be disposed and out of its
			// loop if this was its last edge.
			Curve.RemoveEdgeAndDisposeIfNeeded(this);
		}
	}
}
