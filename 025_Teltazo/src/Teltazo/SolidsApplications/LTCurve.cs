using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Point;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Linq;
using System.Text;

namespace Teltazo.SolidsApplications
{
	/// <summary>
	/// A run of consecutive boundary edges in CCW order, together with any fitted 3D curve or
	/// on-face curve that this object owns and disposes.
	/// </summary>
	internal class LTCurve : IwAObject
	{
		/*******************************************************************************************
		* PROPERTIES
		*******************************************************************************************/
		internal static Int32 IDCounter;
		internal Int32 ID { get; set; }
		internal IwLaminaTopologyOnPolyBrep LaminaTopology { get { return Loop.LaminaTopology; } }
		internal LTLoop Loop { get; set; }
		internal IwCurve CurveIn3D { get; set; }
		internal IwCurve CurveOnFace { get; set; }
		internal Boolean IsClosed { get; set; }			// only closed if the first LTEdge.StartLtVertex == the last LTEdge.EndLTVertex. 
		internal IwTArray<LTEdge> EdgeList { get; set; }

		/*******************************************************************************************
		* CONSTRUCTORS
		*******************************************************************************************/
		internal LTCurve(LTLoop loop)
		{
			this.ID = LTCurve.IDCounter++;
			this.Loop = loop;
			this.EdgeList = new IwTArray<LTEdge>();
		}

		/*******************************************************************************************
		* METHODS
		*******************************************************************************************/
		protected override void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				if (CurveIn3D != null)
				{
					CurveIn3D.Dispose();
					CurveIn3D = null;
				}
				if (CurveOnFace != null)
				{
					CurveOnFace.Dispose();
					CurveOnFace = null;
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// When the last edge is removed, the curve is taken out of its loop and disposed, so
		/// callers must not use it afterwards.
		/// </summary>
		internal void RemoveEdgeAndDisposeIfNeeded(LTEdge edgeToRemove)
		{
			// remove the edge from this curve. Delete the curve if it is empty.
			if (!EdgeList.DoesContainElement(edgeToRemove))
			{
				IwAssert.Fails();
				return;
			}
			EdgeList.RemoveElement(edgeToRemove);
			if (EdgeList.Size == 0)
			{
				LTLoop currentLoop = this.Loop;
				if (!currentLoop.Curves.DoesContainElement(this))
				{
					IwAssert.Fails();
					return;
				}
				currentLoop.Curves.RemoveElement(this);
				Dispose();
			}
		}

		/// <summary>
		/// length of the LTCurve 
		/// </summary>
		internal Double Length()
		{
			// Sums the chord lengths between successive mesh vertices; this needs at least one
			// edge.
			IwTArray<LTVertex> ltVertices = GetLTVertices();
			Double sum = 0.0;
			for (Int32 i = 1; i < ltVertices.Size; i++)
			{
				sum += ltVertices[i - 1].PolyVertex.Point.DistanceBetween(ltVertices[i].PolyVertex.Point);
			}
			return sum;
		}

		/// <summary>
		/// Returns false if any vertex is unclassified or lies on a face. Otherwise edge is the
		/// last edge seen, and it stays null if every vertex is on a brep vertex.
		/// </summary>
		internal Boolean IsOnBrepEdge(out IwEdge edge)
		{
			edge = null;
			foreach (LTVertex ltVertex in GetLTVertices())
			{
				if (!LaminaTopology.Owner.PointClassificationsOnPoly.ContainsKey(ltVertex.PolyVertex))
				{
					edge = null; return false;
				}
				LTClassification vertexClassification = LaminaTopology.Owner.PointClassificationsOnPoly[ltVertex.PolyVertex];
				if (vertexClassification.EntityType == IwBrepEntityType.Face)
				{
					edge = null; return false;
				}
				if (vertexClassification.EntityType == IwBrepEntityType.Edge)
				{
					IwEdge iwEdge = vertexClassification.Entity as IwEdge;
					edge = iwEdge;
				}
			}
			return true;
		}

		internal void CombineAndAddToBeginningOfCurve(LTCurve prevCurve)
		{
			// this curve goes after prevCurve in a CCW context
			// if the first point of this curve comes right after last point of prev curve... do nothing
			if (EdgeList.FirstElement.PolyEdge.StartVertex != prevCurve.EdgeList.LastElement.PolyEdge.EndVertex)
			{
				IwAssert.Fails();
			}
			// first add the edges of prevCurve together inside of this.EdgeList
			IwTArray<LTEdge> tempArray = this.EdgeList;
			// prevCurve's edges come first, so the joined order stays CCW.
			this.EdgeList = new IwTArray<LTEdge>(prevCurve.EdgeList);
			this.EdgeList.Append(tempArray);
			tempArray.Dispose();
			// second, remove the edges from prevCurve.
			prevCurve.EdgeList.ReSet();
			// third, set the edges edge curves
			foreach (LTEdge edge in this.EdgeList)
			{
				edge.Curve = this;
			}
			// fourth, delete the prevCurve from its loop
			prevCurve.Loop.Curves.RemoveElement(prevCurve);
		}

		internal void CombineAndAddToEndingOfCurve(LTCurve nextCurve)
		{
			// this curve goes before nextCurve in a CCW context
			// if the last point of this curve comes right before firstPointOfOtherCurve
			if (EdgeList.LastElement.PolyEdge.EndVertex != nextCurve.EdgeList.FirstElement.PolyEdge.StartVertex)
			{
				IwAssert.Fails();
			}
			// first add the edges of nextCurve to end of this.EdgeList
			this.EdgeList.Append(nextCurve.EdgeList);
			// second, remove the edges from nextCurve.
			nextCurve.EdgeList.ReSet();
			// third, set the edges edge curves
			foreach (LTEdge edge in this.EdgeList)
			{
				edge.Curve = this;
			}
			// fourth, delete the nextCurve from its loop
			nextCurve.Loop.Curves.RemoveElement(nextCurve);
		}

		/// <summary>
		/// Each index starts a new curve, so the indices must be ascending and within
		/// 1..EdgeList.Size-1. For example, with 10 edges and indices {3,7}, this curve keeps edges
		/// 0-2 and new curves get 3-6 and 7-9.
		/// </summary>
		internal void SplitCurveManyTimes(IwTArray<Int32> splitPointIndices)
		{
			if (splitPointIndices.Size == 0)
			{
				return;
			}
			// The sentinel index marks the end of the last bucket; the caller's array is modified.
			splitPointIndices.Add(this.EdgeList.Size);
			for (Int32 iBucket = 1; iBucket < splitPointIndices.Size; iBucket++)
			{
				LTCurve newCurve = new LTCurve(this.Loop);
				this.Loop.Curves.FindElement(this, out Int32 thisCurveIndex);
				// if not adding to end, add after current curve.
				if (thisCurveIndex + iBucket < this.Loop.Curves.Size)
				{
					// Each new curve is inserted after the ones already created from earlier
					// buckets, so the new curves keep the order of the buckets.
					this.Loop.Curves.InsertAt(thisCurveIndex + iBucket, newCurve);
				}
				else
				{
					this.Loop.Curves.Add(newCurve);
				}
				for (Int32 iEdge = splitPointIndices[iBucket - 1]; iEdge < splitPointIndices[iBucket]; iEdge++)
				{
					LTEdge edge = this.EdgeList[iEdge];
					newCurve.AddToEnd(edge);
				}
			}
			// Truncation is done last because the bucket loops read this.EdgeList by index.
			this.EdgeList.SetSize(splitPointIndices[0]);
		}


		internal void SplitCurve(Int32 index)
		{
			if (index < 1 || index >= this.EdgeList.Size) { IwAssert.Fails(); }

			IwTArray<Int32> splitPointIndices = new IwTArray<Int32>();
			splitPointIndices.Add(index);
			this.SplitCurveManyTimes(splitPointIndices);
		}

		/// <summary>
		/// Fits a degree-3 B-spline through the vertex points. Points closer than accuracy/20 to
		/// the previous kept point are skipped, so with accuracy 0.1 the limit is 0.005. The
		/// original last point is always kept as the end.
		/// </summary>
		internal IwCurve CreateApproximatingCurve(Double accuracy, IwCurveParameterizationType parameterizationType)
		{
			Boolean isClosed = this.IsClosed;
			IwTArray<LTVertex> ltVertices = GetLTVertices();
			if (isClosed)
			{
				// For a closed curve the repeated start vertex is dropped before fitting with
				// isClosed set.
				ltVertices.RemoveLast();
			}
			Double minThreeSpaceLength = accuracy / 20.0;

			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
			foreach (LTVertex ltVertex in ltVertices)
			{
				if (ltVertex.PolyVertex.IsDisposed) continue;
				IwVector3d newPoint = ltVertex.PolyVertex.Point;
				if (points.Size > 0)
				{
					if (points.LastElement.DistanceBetween(newPoint) < minThreeSpaceLength)
					{
						continue;
					}
				}
				points.Add(newPoint);
			}

			// the approximating curve must begin and end on the same two vertices as the initial LT Curve
			if (points.Size < 2)
			{
				//open: it doesn't work
				//closed: Teltazo.SolidsSharp.Extensible.IwException: IwProgramError, Head==Tail (end of list) && the pointer is anchored in the list (no longer dangling).; IwNurbsCurve.ReSet:
				return null;
			}
			IwVector3d lastPoint = ltVertices.LastElement.PolyVertex.Point;
			points.Add(lastPoint);

			// Points too close to the forced end point are removed, while keeping at least three
			// points.
			while (points.Size > 3)
			{
				IwVector3d point = points.NextToLastElement;
				if (lastPoint.DistanceBetween(point) < minThreeSpaceLength)
				{
					points.RemoveAt(points.Size - 2, 1);
					continue;
				}
				break;
			}

			// the first step was to remove points on the 3 boundaries on 2 faeces. Next delete vertices on a single face 
			Int32 pointRemovalCount = 0;
			// At most a third of the points may be removed; with 12 points that is 4.
			Int32 maxRemovals = points.Size / 3;
			Teltazo.SolidsSharp.Curve.IwBSplineCurve tempBSplineCurve = null;
			while (true)
			{
				IwBSplineCurve.ApproximatePoints(points, parameterizationType, 3, null, null, isClosed, accuracy, out tempBSplineCurve);
				IwExtent1d interval = tempBSplineCurve.NaturalInterval;
				tempBSplineCurve.Evaluate1st(interval.Evaluate(0.0), evalTranslation: true, out var _, out var deriv0);
				tempBSplineCurve.Evaluate1st(interval.Evaluate(1.0), evalTranslation: true, out var _, out var deriv1);
				Boolean foundChange = false;
				LTVertex start = ltVertices[0];
				// the first test. Look at first point in ltVertices and then remove the points[1] if the tangents are nearly parallel
				if (start.Classification == null)
				{
					IwAssert.Fails();
				}
				//the cast is always true but it returns false if oit fails. There are no points anywhere that return false
				if (start.Classification != null && start.Classification.EntityType == IwBrepEntityType.Edge && start.Classification.CanEvaluate1st(out var _, out var tan))
				{
					// reverse tan if it goes in the wrong direction
					if (tan.Dot(deriv0) < 0.0)
					{
						tan = IwVector3d.Negate(tan);
					}
					// An interior point next to an end is dropped when the fitted end derivative
					// lies within 5 degrees of the brep edge tangent at that end, and the curve is
					// then refit.
					if (deriv0.AngleBetweenInDegrees(tan) < 5.0 && points.Size > 3)
					{
						points.RemoveAt(1);
						foundChange = true;
						pointRemovalCount++;
					}
				}

				// the second test. Look at last point in ltVertices and then remove the next to last point if the tangents are nearly parallel
				LTVertex end = ltVertices.LastElement;
				if (end.Classification == null)
				{
					IwAssert.Fails();
				}
				if (end.Classification != null && end.Classification.EntityType == IwBrepEntityType.Edge && end.Classification.CanEvaluate1st(out var _, out var tan2))
				{
					// reverse tan if it goes in the wrong direction
					if (tan2.Dot(deriv1) < 0.0)
					{
						tan2 = IwVector3d.Negate(tan2);
					}
					if (deriv1.AngleBetweenInDegrees(tan2) < 5.0 && points.Size > 3)
					{
						points.RemoveAt(points.Size - 2);
						foundChange = true;
						pointRemovalCount++;
					}
				}
				if (pointRemovalCount < maxRemovals && foundChange)
				{
					tempBSplineCurve.Dispose();
					tempBSplineCurve = null;
					continue;
				}
				break;
			}
			return tempBSplineCurve;
		}


		/// <summary>
		/// Returns one vertex more than the number of edges. EdgeList must not be empty, otherwise
		/// LastElement fails.
		/// </summary>
		internal IwTArray<LTVertex> GetLTVertices()
		{
			IwTArray<LTVertex> ltVertices = new IwTArray<LTVertex>();
			foreach (LTEdge edge in EdgeList)
			{
				ltVertices.Add(edge.StartLTVertex);
			}
			ltVertices.Add(EdgeList.LastElement.EndLTVertex);
			return ltVertices;
		}

		internal void AddToEnd(LTEdge edge)
		{
			this.EdgeList.Add(edge);
			edge.Curve = this;
		}

		internal void AddToStart(LTEdge edge)
		{
			this.EdgeList.InsertAt(0, edge);
			edge.Curve = this;
		}

		public void d()
		{
			Gfx.Cyan();
			Draw();
			Gfx.Show();
		}

		public void Draw()
		{
			foreach (LTEdge edge in this.EdgeList)
			{
				edge.Draw();
			}
		}

		public override String ToString()
		{
			StringBuilder sb = new StringBuilder();
			if (IsDisposed)
			{
				sb.AppendFormat("LTCurve ID = {0}, IsDisposed", this.ID);
			}
			else
			{
				sb.AppendFormat("LTCurve ID = {0}, Closed= {1}  NumVerts= {2}", this.ID, this.IsClosed, GetLTVertices().Size);
			}
			return sb.ToString();
		}

		internal IwVector3d EndTangent()
		{
			return EdgeList.LastElement.PolyEdge.CCWVector;
		}

		internal IwVector3d StartTangent()
		{
			return EdgeList.FirstElement.PolyEdge.CCWVector;
		}

		/// <summary>
		/// Follows the mesh boundary past the last edge, so the result may lie in another loop or
		/// be null.
		/// </summary>
		internal LTCurve NextCurveInLoop()
		{
			LTEdge next = EdgeList.LastElement;
			if (next.NextEdge == null)
			{
				IwAssert.Fails("NextCurveInLoop");
				return null;
			}
			return next.NextEdge.Curve;
		}

		internal LTCurve PreviousCurveInLoop()
		{
			LTEdge prev = EdgeList.FirstElement;
			if (prev.PrevEdge == null)
			{
				IwAssert.Fails("NextCurveInLoop");
				return null;
			}
			return prev.PrevEdge.Curve;
		}

		/// <summary>
		/// Returns the classification at the end of the middle edge; the start classification is
		/// read but not used.
		/// </summary>
		internal LTClassification InteriorClassification()
		{
			LTEdge edge = this.EdgeList[this.EdgeList.Size / 2];
			LTClassification c0 = edge.EndLTVertex.Classification;
			LTClassification c1 = edge.StartLTVertex.Classification;
			IwBrepEntityType entityType = c0.EntityType;
			IwTopology entity = c0.Entity;
			IwBrepEntityType entityType2 = c1.EntityType;
			IwTopology entity2 = c1.Entity;
			return c0;
		}
	}
}
