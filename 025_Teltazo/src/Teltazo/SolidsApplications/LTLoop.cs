/*
 * Groups a loop's LTEdges into an ordered list of LTCurves. Edges are appended to the last curve
 * or prepended to the first. StartNewCurveOnEnd or StartNewCurveOnStart opens a fresh curve, so
 * later additions on that side go into it. Each loop registers itself with its owning lamina
 * topology when it is built.
 */
using Teltazo.SolidsSharp.Arc;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Circle;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Plane;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Tolerance;
using System;
using System.Diagnostics.Contracts;
using System.Text;

namespace Teltazo.SolidsApplications
{
	internal class LTLoop
	{
		/*******************************************************************************************
		* PROPERTIES
		*******************************************************************************************/
		internal static Int32 IDCounter;
		internal Int32 ID { get; set; }
		internal IwLaminaTopologyOnPolyBrep LaminaTopology { get; set; }
		internal Boolean IsClosed { get; set; }
		internal IwTArray<LTCurve> Curves { get; set; }

		/*******************************************************************************************
		* CONSTRUCTORS
		*******************************************************************************************/
		internal LTLoop(IwLaminaTopologyOnPolyBrep owner)
		{
			this.ID = LTLoop.IDCounter++;
			this.LaminaTopology = owner;
			this.LaminaTopology.Loops.Add(this);
			// The loop starts with one empty curve, so AddEdgeToEnd and AddEdgeToStart have a
			// target before any new curve is started.
			this.Curves = new IwTArray<LTCurve>();
			LTCurve curve = new LTCurve(this);
			this.Curves.Add(curve);
		}

		/*******************************************************************************************
		* METHODS
		*******************************************************************************************/
		internal LTCurve GetCurve(Int32 index)
		{
			return Curves[index];
		}

		public void d()
		{
			this.Draw();
			Gfx.Show();
		}

		public void Draw()
		{
			foreach (LTCurve curve in Curves)
			{
				// Changing the colour for each curve makes the breaks between curves visible in
				// the drawing.
				Gfx.ChangeCurrentColor();
				curve.Draw();
			}
		}

		internal LTEdge GetLastEdge()
		{
			// Expects the last curve to hold at least one edge; right after StartNewCurveOnEnd
			// that curve is still empty.
			return Curves.LastElement.EdgeList.LastElement;
		}

		internal LTEdge GetFirstEdge()
		{
			return Curves.FirstElement.EdgeList.FirstElement;
		}


		internal void AddEdgeToEnd(LTEdge edge)
		{
			LTCurve lastCurve = Curves.LastElement;
			// The back-reference is set along with the append, because LTEdge reaches the lamina
			// topology only through its Curve.
			edge.Curve = lastCurve;
			lastCurve.EdgeList.Add(edge);
		}

		internal void AddEdgeToStart(LTEdge edge)
		{
			LTCurve curve = Curves.FirstElement;
			edge.Curve = curve;
			curve.EdgeList.InsertAt(0, edge);//this can cause a problem if the first LTCurve is deleted 
		}

		internal void StartNewCurveOnEnd()
		{
			LTCurve lastCurve = new LTCurve(this);
			Curves.Add(lastCurve);
		}

		internal void StartNewCurveOnStart()
		{
			LTCurve firstCurve = new LTCurve(this);
			Curves.InsertAt(0, firstCurve);
		}

		public override String ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("LTLoop ID = {0}, Closed= {1}  NumCurves= {2}", ID, IsClosed, Curves.Size);
			return sb.ToString();
		}
	}
}
