/*
 * Models one sketch vertex whose position, type, corner settings and flags live in the base
 * class's indexed data arrays; its edges, constraints and dimensions come from the base relations.
 * Moving the point through the Point setter first carries Bezier sibling vertices or derivative
 * handles on point edges along, then stores the new position. The query methods walk Edges to find
 * neighbours, visible or non-construction edges, Bezier handle vertices and the curve a derived
 * vertex lies on. They record the vertex's place in each edge as an index, or -1 for the last
 * slot. UpdatePoint builds a corner curve (arc, line or blend) between two standard curves that
 * meet here, trims both, and hangs the result on a fillet edge. The vertex's own Curve is not
 * serialized with the object; WriteToDB and ReadFromDB write and read it explicitly, in the same
 * order.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
	/***************************************************************/

	[PersistedCustomData(1)] [PersistedContract("psiw.solidsharp.sketch.iwsketchvertex", 1)]
	public class IwSketchVertex : IwSketchSubObject
	{
		/// <summary>
		/// Backing field for Curve. It is excluded from serialization and is instead written and
		/// read by WriteToDB and ReadFromDB after the base data, as a flag followed by the curve.
		/// </summary>
		[NonSerialized] 
		private IwCurve m_curve;

		/// <summary>
		/// Stored as an integer in Integers[1]. Several methods compare these values by range
		/// (below FirstDeriv, or FirstDeriv through AccelDerivIn), so the numeric order of
		/// IwSketchVertexType matters.
		/// </summary>
		public IwSketchVertexType VertexType
        {
			get{ return (IwSketchVertexType)Integers[1]; }
			set{ Integers[1] = (int)value;}
        }

		/// <summary>
		/// Derivative vectors are kept in Vectors from index 1 up, after the point in Vectors[0],
		/// and Integers[3] holds their count plus one. For example, setting two derivatives resizes
		/// Vectors to 3 and stores 3; the getter then copies Vectors[1] and Vectors[2].
		/// </summary>
		public IwTArray<IwVector3d> Derivatives
        {
			get{
				IwTArray<IwVector3d> returnArray = new IwTArray<IwVector3d>();
				int numberArrayVectors = Integers[3];
				for(int i = 1; i < numberArrayVectors; i++)
					returnArray.Add(Vectors[i]);
				return returnArray;
            }
			set
			{
				// Resizing to Size+1 keeps slot 0 for the point, which this setter never writes.
				Vectors.SetSize(value.Size+1);
				for(int i =1; i < value.Size+1; i++)
					Vectors[i] = value[i-1];
				Integers[3] = value.Size+1;
            }
        }

		public IwCurve Curve
        {
			get { return m_curve;}
			set { m_curve = value;}
        }

		/// <summary>
		/// Returns a single boundary holding only this vertex's point, so callers that expect
		/// boundary lists can treat a vertex like any other sub-object.
		/// </summary>
		public IwTArray<IwTArray<IwVector3d>> GetTessellatedBoundary()
		{
			IwTArray<IwTArray<IwVector3d>> boundaries = new IwTArray<IwTArray<IwVector3d>>();
			IwTArray<IwVector3d> boundary = new IwTArray<IwVector3d>();
			boundary.Add(Point);
			boundaries.Add(boundary);
			return boundaries;
		}

		/// <summary>
		/// Any FixPoint constraint keeps the vertex alive. Otherwise it disposes itself only when
		/// no edge of any kind refers to it.
		/// </summary>
		public void DeleteIfNoRelatedEdges()
        {
			foreach (IwSketchConstraint con in Constraints)
			{
				if (con.ConstraintType == (IwConstraintType.FixPoint))
					return;
			}

			IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
			GetEdges(edges,null);
			if (edges.Size == 0)
            {
				Dispose();
            }
		}

		/// <summary>
		/// A vertex counts as valid only while it has at least one related object. A vertex left
		/// with no relations reports false.
		/// </summary>
		public override bool IsValid()
		{
			if (RelatedObjects.Size == 0)
				return false;
			return true;
		}
		/// <summary>
		/// Stored in Doubles[0]. The setter returns early when the value is unchanged, so listeners
		/// are not told about assignments that change nothing.
		/// </summary>
		public double CornerRadius
        {
			get { return Doubles[0]; }
			set { 
				if (CornerRadius == value)
					return;
				Doubles[0] = value;
				if (Sketch.SketchNotify != null)
					Sketch.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, Sketch, this);
            }
        }

		public IwVector3d Point
        {
			get {return Vectors[0]; }
			// Writes are ignored while the vertex is frozen. Otherwise SetVertexPoint also moves
			// dependent Bezier or handle vertices before storing the point.
			set { if (!IsFrozen) SetVertexPoint(value);}
        }

		public IwVertexFilletType CornerType
        {
			get { return (IwVertexFilletType)Integers[2]; }
			set { Integers[2] = (int)value; }
        }

		public IwSketchTangentType TangentType
        {
			get { return (IwSketchTangentType)Integers[3]; }
			set { Integers[3] = (int)value; }
        }

		public bool IsFullyConstrained
        {
			get { return Booleans[0]; }
			set { Booleans[0] = value; }
        }

		public IwSketchVertex() : base()
        {
			// Sizes the base data arrays that back the properties, including Integers up to index
			// 3, Doubles[0], Booleans[0] and Vectors[0].
			AllocateDataArrays(4, 3, 1, 1, 0);
        }
		/// <summary>
		/// Registers the new vertex with the sketch, tells the notifier, and adds it to the GUID
		/// mapper when one exists. It starts as a Corner vertex with no fillet.
		/// </summary>
		public IwSketchVertex(IwSketch pExec): this()
		{
			VertexType = (IwSketchVertexType.Corner);
			Sketch = pExec;
			CornerRadius = (0.0);
			CornerType = (IwVertexFilletType.None);
			Sketch.InsertSketchVertex(this);
			if (Sketch.SketchNotify != null)
				Sketch.SketchNotify.NotifyMe(IwSketchNotifyMessage.AddSketchPoint, Sketch, this);
			if (Sketch.VertexGuidMapper != null)
				Sketch.VertexGuidMapper.AddObject(this);
			// Cleared last, so the setters run during construction do not leave a fresh vertex
			// marked as modified.
			IsModified = false;
		}

		public IwSketchVertex(IwSketch pExec, IwVector3d point) : this()
        {
			VertexType = (IwSketchVertexType.Corner);
			Sketch = pExec;
			CornerRadius = (0.0);
			CornerType = (IwVertexFilletType.None);
			Sketch.InsertSketchVertex(this);
			if (Sketch.SketchNotify != null)
				Sketch.SketchNotify.NotifyMe(IwSketchNotifyMessage.AddSketchPoint, Sketch, this);
			// Unlike the other constructor, this one skips GUID registration while the sketch is
			// importing geometry.
			if (!Sketch.ImportingGeometry && Sketch.VertexGuidMapper != null)
				Sketch.VertexGuidMapper.AddObject(this);

			// The point is assigned after the vertex is inserted and announced, and it goes
			// through the setter, so the frozen check and SetVertexPoint both apply.
			Point = point;
			IsModified = false;

		}

		/// <summary>
		/// On an explicit dispose, it tears down the owned dimensions and constraints, announces
		/// removal, leaves the GUID mapper and disposes the corner curve. base.Dispose runs even
		/// when this object is already disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
				if (disposing)
				{
					foreach (IwSketchDimension dim in Dimensions)
						dim.Dispose();
					foreach (IwSketchConstraint sketchCon in Constraints)
						sketchCon.Dispose();
					if (Sketch != null && Sketch.SketchNotify != null)
						Sketch.SketchNotify.NotifyMe(IwSketchNotifyMessage.RemoveSketchPoint, Sketch, this);
					if (Sketch != null && Sketch.VertexGuidMapper != null)
						Sketch.VertexGuidMapper.RemoveObject(this);
					if (Curve != null)
						Curve.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Counts only StandardCurve edges and skips point edges, so construction and referenced
		/// edges do not count as real connections.
		/// </summary>
		public int RealEdgeCount()
        {
			IwTArray<IwSketchEdge> edges = Edges;
			int realEdges = 0;
			foreach (IwSketchEdge edge in edges)
			{
				if (edge is IwSketchPointEdge)
					continue;
				if (edge.Classification == IwSketchEdgeClassification.StandardCurve)
					realEdges++;
			}
			return realEdges;
        }

		/// <summary>
		/// Applies a move. Dependent vertices are written through Vectors[0] directly rather than
		/// through Point, so they skip the frozen check and do not start their own propagation.
		/// </summary>
		private void SetVertexPoint(IwVector3d sNewPoint)
        {
			IwVector3d oldPoint = Point;
			// An exact component-wise match means no move, and the method then does nothing at
			// all, not even touching related handles.
			if (oldPoint.x == sNewPoint.x && oldPoint.y == sNewPoint.y && oldPoint.z == sNewPoint.z)
				return;

			// Only edges of type Point take part. Any other edge this vertex belongs to is left to
			// its own update.
			IwTArray<IwSketchEdge> edges = Edges;
			for (int i = 0; i < edges.Size; i++)
			{
				IwSketchPointEdge ptEdge = edges[i] as IwSketchPointEdge;
				if (ptEdge is not null)
				{
					if (ptEdge.EdgeType != IwSketchEdgeType.Point)
						continue;
					// Handle translation runs only for vertex types outside the
					// FirstDeriv..AccelDerivIn range, so a handle being dragged never pulls its
					// siblings along.
					if (VertexType < IwSketchVertexType.FirstDeriv || VertexType > IwSketchVertexType.AccelDerivIn)
					{
					IwTArray<IwSketchVertex> sketchPoints = ptEdge.Vertices;
					// Siblings are translated only when this vertex is the first one on the point
					// edge. Each keeps its offset: with an old point (0,0,0), a new point (1,0,0)
					// and a sibling at (2,3,0), the sibling moves to (3,3,0).
					if (this == sketchPoints[0])
					{
						//Bezier points move with the first Bezier point
						//  Its swings can be repositioned but then jump
						//  back as the curve is suppose to go through this point.
						for (int j = 1; j < sketchPoints.Size; j++)
						{
							IwSketchVertex bPt = sketchPoints[j];
							IwVector3d diff = bPt.Point - oldPoint;
							IwVector3d bpoint = sNewPoint + diff;
							bPt.Vectors[0] = bpoint;
						}
					}
					}
					// First-derivative handles, whether outgoing or incoming, ask the point edge
					// to rotate the related derivatives toward the new position before the point
					// itself is stored.
					if (VertexType.Equals(IwSketchVertexType.FirstDeriv))
					{
						ptEdge.RotateDerivatives(this, sNewPoint);
					}
					if (VertexType.Equals(IwSketchVertexType.FirstDerivIn))
					{
						ptEdge.RotateDerivatives(this, sNewPoint);
					}

				}
			}
			// The vertex's own point is stored last, because the sibling offsets above are
			// measured from the old point.
			Vectors[0] = sNewPoint;
		}

		/// <summary>
		/// Gives an empty array when there is no corner curve. Otherwise it returns one copy that
		/// the caller owns, leaving Curve itself untouched.
		/// </summary>
		public override IwTArray<IwCurve> GetCopiesOfCurves()
		{
			IwTArray<IwCurve> returnArray = new IwTArray<IwCurve>();
			if (Curve == null)
				return returnArray;
			
			Curve.Copy(out var curveCopy);
			returnArray.Add(curveCopy);
			return returnArray;
		}

		/// <summary>
		/// Collects the vertices next to this one on every edge, using GetEdges positions. A
		/// neighbour shared by two edges is added once per edge, and optSkipThisPoint and null
		/// vertices are left out.
		/// </summary>
		public void GetAdjacentSketchPoints(IwTArray<IwSketchVertex> rSketchPoints, IwSketchVertex optSkipThisPoint)
		{
			rSketchPoints.ReSet();
			IwTArray<IwSketchEdge> sketchCurves = new IwTArray<IwSketchEdge>(32);
			IwTArray<int> positionInCurves = new IwTArray<int>();
			GetEdges(sketchCurves, positionInCurves);
			for (int i = 0; i < sketchCurves.Size; i++)
			{
				IwSketchEdge aCurve = sketchCurves[i];
				int position = positionInCurves[i];
				IwSketchVertex pt;
				// -1 marks this vertex as the last one, so its only neighbour is the one before
				// it. On [A,B,C] with this = C, that is B at index 1. A single-vertex edge adds
				// nothing.
				if (position == -1)
                {
					if (aCurve.NumberVertices() > 1)
                    {
						pt = aCurve.GetVertex(aCurve.NumberVertices() - 2);
						if (pt != null && pt != optSkipThisPoint)
							rSketchPoints.Add(pt);
						continue;
                    }
                }
				else if (position == 0 && aCurve.NumberVertices() > 1)
                {
					// As the first vertex, the only neighbour is the second vertex.
					pt = aCurve.GetVertex(1);
					if (pt != null && pt != optSkipThisPoint)
						rSketchPoints.Add(pt);
					continue;
				}
				else
                {
					// As an interior vertex it has two neighbours. On [A,B,C] with this = B at
					// position 1, both A and C are added.
					pt = aCurve.GetVertex(position - 1);
					if (pt != null && pt != optSkipThisPoint)
						rSketchPoints.Add(pt);
					pt = aCurve.GetVertex(position + 1);
					if (pt != null && pt != optSkipThisPoint)
						rSketchPoints.Add(pt);
				}
			}
		}

		/// <summary>
		/// Returns the Sketch curves and the position in which this vertex is in that curve (aCurve -> GetVertex(position) == this).
		/// </summary>
		/// <param name="rSketchCurves"></param>
		/// <param name="optPositionInCurves"></param>
		public void GetNonConstructionSketchEdges(IwTArray<IwSketchEdge> rSketchCurves, IwTArray<int> optPositionInCurves = null)
		{
			rSketchCurves.ReSet();

			// Edges that are construction curves or Point edges are skipped. An edge is added to
			// rSketchCurves only when this vertex is found in it, so the two output arrays stay
			// parallel.
			if(optPositionInCurves != null)
            {
				optPositionInCurves.ReSet();
				IwTArray<IwSketchVertex> pVertices = null;

				for (int i = 0; i < Edges.Size; i++)
				{
					var pCurve = Edges[i];
					if(pCurve.Classification != IwSketchEdgeClassification.ConstructionCurve && pCurve.EdgeType != IwSketchEdgeType.Point)
                    {
						pVertices = pCurve.Vertices;
						if(pVertices.FindElement(this, out int positionOfVertex))
                        {
							rSketchCurves.Add(pCurve);
							// The last slot is reported as -1, not as its index, matching
							// GetEdges. Callers such as GetAdjacentSketchPoints rely on this.
							if (positionOfVertex == pVertices.Size - 1)
								optPositionInCurves.Add(-1);
							else
								optPositionInCurves.Add(positionOfVertex);
						}
                        else
                        {
							// Every edge in Edges is expected to list this vertex. If it does not,
							// an assertion fails and the edge is left out.
							IwAssert.Fails();
                        }
                    }
				}
			}
			else
			{
				for (int i = 0; i < Edges.Size; i++)
				{
					var pCurve = Edges[i];
					if (pCurve.Classification != IwSketchEdgeClassification.ConstructionCurve && pCurve.EdgeType != IwSketchEdgeType.Point)
						rSketchCurves.Add(pCurve);
				}
			}
		}

		/// <summary>
		/// Returns the Sketch curves and the position in which this vertex is in that curve (aCurve -> GetVertex(position) == this).
		/// </summary>
		/// <param name="rSketchCurves"></param>
		public void GetEdges(IwTArray<IwSketchEdge> rSketchCurves, IwTArray<int> optPositionInCurves = null)
        {
			// Copies every related edge, with no filtering by type or classification.
			rSketchCurves.ReSet();
			rSketchCurves.Append(Edges);

			if (optPositionInCurves != null)
			{
				optPositionInCurves.ReSet();
				IwTArray<IwSketchVertex> pVertices = null;

				for (int i = 0; i < rSketchCurves.Size; i++)
				{

					pVertices = rSketchCurves[i].Vertices;
					if (pVertices.FindElement(this, out int positionOfVertex))
					{

						// A vertex in the last slot gets -1. On a one-vertex edge, index 0 is also
						// the last slot, so it too gets -1 rather than 0.
						if (positionOfVertex == pVertices.Size - 1)
							optPositionInCurves.Add(-1);
						else
							optPositionInCurves.Add(positionOfVertex);
					}
					else
					{
						// An edge that does not contain this vertex breaks the relation invariant,
						// and an assertion fails.
						IwAssert.Fails();
					}
				}
			}
		}


		/// <summary>
		/// Returns the edges a user would see at this vertex, skipping InvisibleReferenced edges
		/// and Point edges. IntersectionPoint edges are held back and appended only when fewer than
		/// two other edges were found.
		/// </summary>
		public void GetVisibleSketchEdges(IwTArray<IwSketchEdge> rSketchCurves)
        {
			IwTArray<IwSketchEdge> tmp = new IwTArray<IwSketchEdge>(6);
			rSketchCurves.ReSet();
			bool foundIntersectingPoint = false;
			for (int i = 0; i < Edges.Size; i++)
			{
				var ed = Edges[i];
				if (ed.Classification == IwSketchEdgeClassification.InvisibleReferenced)
					continue;
				if (ed.EdgeType == IwSketchEdgeType.Point)
					continue;
				if (ed.EdgeType == IwSketchEdgeType.IntersectionPoint)
                {
					foundIntersectingPoint = true; //need to find real edges
					tmp.Add(ed);
					continue;
                }
				rSketchCurves.Add(ed);
			}
			//only include intersecting points if there are absolutely no other options
			if (rSketchCurves.Size < 2 && foundIntersectingPoint)
				rSketchCurves.Append(tmp);
		}

		/// <summary>
		/// Finds an edge this vertex depends on. Unless connectedAlso is set, only Derived vertices
		/// are considered. A single-point or subset edge with exactly one reference curve returns
		/// that curve first.
		/// </summary>
		public IwSketchEdge GetDependentCurve(IwSketchEdge pNotThisCurve, bool connectedAlso)
        {
			if(connectedAlso == false && VertexType != IwSketchVertexType.Derived)
            {
				return null;
            }

			IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>(32);
			// The sketch's full edge order is used to rank edges. With connectedAlso, an edge is
			// returned only if it sits before pNotThisCurve in that order; pNotThisCurve itself
			// never qualifies, because its position equals the threshold.
			Sketch.GetEdges(edges, false);

			int position = 99999999; //position in the edges list (try to find an edge applied after this curve.
			edges.FindElement(pNotThisCurve, out position);

			IwTArray<IwSketchEdge> rSketchCurves = new IwTArray<IwSketchEdge>(32);
			GetEdges(rSketchCurves);
			for (int i = 0; i < rSketchCurves.Size; i++)
			{
				IwSketchEdge edge = rSketchCurves[i];
				if(
					edge.IsSinglePointEdge ||
					edge.EdgeType == IwSketchEdgeType.SubsetCurve
				  )
				{

					if (edge.NumberReferenceCurves() == 1)
						return edge.GetReferenceCurve(0);
				}
				if (connectedAlso)
				{
					edges.FindElement(edge, out int position2);
					if (position2 < position)
						return edge;
				}
			}
			return null;
        }

		/// <summary>
		/// Reports true as soon as any edge here is a Bezier edge, taking the point type from the
		/// sketch. Otherwise reType stays Smooth and the result is false.
		/// </summary>
		public bool IsBezierPoint(out IwBezierPointType reType)
        {
			reType = IwBezierPointType.Smooth;
			IwTArray<IwSketchEdge> sketchCurves = new IwTArray<IwSketchEdge>(5);
			GetEdges(sketchCurves);
			for (int i = 0; i < sketchCurves.Size; i++)
			{
				if(sketchCurves[i].EdgeType == IwSketchEdgeType.Bezier)
                {
					reType = Sketch.GetBezierPointType(this);
					return true;
                }
			}
			return false;
        }

		/// <summary>
		/// Finds the invisible single-point edge that feeds pBezierCurve, meaning one whose output
		/// dependents include that curve. Returns null if there is none.
		/// </summary>
		public IwSketchEdge GetBezierPointCurve(IwSketchEdge pBezierCurve)
		{
			IwTArray<IwSketchEdge> sketchCurves = new IwTArray<IwSketchEdge>(32);
			GetEdges(sketchCurves);
			for (int i = 0; i < sketchCurves.Size; i++)
			{
				var ed = sketchCurves[i];
				if (
					ed.IsSinglePointEdge == true &&
					ed.Classification == IwSketchEdgeClassification.InvisibleReferenced &&
					ed.OutputDependentEdges.FindElement(pBezierCurve, out int position))
                {
					return ed;
                }
			}
			return null;
        }

		/// <summary>
		/// Looks up a vertex of type eType that belongs with this Bezier point. Edges are searched
		/// in GetEdges order and the first match wins.
		/// </summary>
		public IwSketchVertex GetAssocBezierPoint(IwSketchVertexType eType, IwSketchEdge pOnThisCurve)
		{
			IwTArray<IwSketchEdge> sketchCurves = new IwTArray<IwSketchEdge>(5);
			IwTArray<IwSketchVertex> sketchPoints = null;
			GetEdges(sketchCurves);
			for (int pointNum = 0; pointNum < sketchCurves.Size; pointNum++)
			{
				var sketchCurve = sketchCurves[pointNum];
				// When asked for the Smooth point while sitting on a Bezier edge, this vertex is
				// itself the answer.
				if(sketchCurve.EdgeType == IwSketchEdgeType.Bezier && eType == IwSketchVertexType.Smooth)
					return this;
				if(sketchCurve.IsSinglePointEdge == false)
                {
					if(sketchCurve.Classification == IwSketchEdgeClassification.InvisibleReferenced)
                    {
						// Only invisible referenced edges with more than one vertex hold handles.
						// When pOnThisCurve is given, the search is limited to edges it uses as
						// input references.
						if (pOnThisCurve == null || pOnThisCurve.InputReferenceEdges.FindElement(sketchCurve, out int position))
                        {
							sketchPoints = sketchCurve.Vertices;
							for (int i = 0; i < sketchPoints.Size; i++)
							{
								IwSketchVertex pt = sketchPoints[i];
								// Any type below FirstDeriv matches any non-handle vertex. Other types
								// need an exact match.
								if (eType < IwSketchVertexType.FirstDeriv && pt.VertexType < IwSketchVertexType.FirstDeriv)
									return pt;
								else if (eType == pt.VertexType)
									return pt;
							}
						}
					}
                }
			}
			return null;
		}

		/// <summary>
		/// Fills rBezierPoints with the Smooth point first, then every handle vertex (type
		/// FirstDeriv or higher) on the Smooth point's invisible referenced multi-vertex edges,
		/// optionally filtered by pOnThisCurve.
		/// </summary>
		public void GetAllAssocBezierPoints(IwTArray<IwSketchVertex> rBezierPoints, IwSketchEdge pOnThisCurve)
        {
			rBezierPoints.ReSet();
			IwSketchVertex SmoothPoint = GetAssocBezierPoint(IwSketchVertexType.Smooth, null);
			if (SmoothPoint == null)
				IwAssert.Fails();
			rBezierPoints.Add(SmoothPoint);
			IwTArray<IwSketchEdge> sketchCurves = new IwTArray<IwSketchEdge>(5);
			IwTArray<IwSketchVertex> sketchPoints = new IwTArray<IwSketchVertex>(10);
			SmoothPoint.GetEdges(sketchCurves);
			for (int pointNum = 0; pointNum < sketchCurves.Size; pointNum++)
			{
				var sketchCurve = sketchCurves[pointNum];
				if(sketchCurve.IsSinglePointEdge == false)
                {
					if(sketchCurve.Classification == IwSketchEdgeClassification.InvisibleReferenced)
                    {
						if(pOnThisCurve == null || pOnThisCurve.InputReferenceEdges.FindElement(sketchCurve, out int position))
                        {
							sketchPoints = sketchCurve.Vertices;
							for (int i = 0; i < sketchPoints.Size; i++)
							{
								IwSketchVertex pt = sketchPoints[i];
								if (pt.VertexType >= IwSketchVertexType.FirstDeriv)
									rBezierPoints.Add(pt);
							}
						}
					}
                }
			}

		}


		/// <summary>
		/// For acceleration handles only, it gives a guide line. The direction is half the vector
		/// from the Smooth point to the matching first-derivative handle, and the base point is
		/// their midpoint, shifted toward the Smooth point side when a second-derivative handle
		/// exists. Other types get zero vectors.
		/// </summary>
		public void GetAccelOffsetPointAndDeriv(out IwVector3d rLinePoint, out IwVector3d rLineVec, IwSketchEdge pOnThisCurve)
		{
			rLinePoint = rLineVec = new IwVector3d(0.0, 0.0, 0.0);
			IwSketchVertex bezPt = GetAssocBezierPoint(IwSketchVertexType.Smooth, pOnThisCurve);
			if(VertexType == IwSketchVertexType.AccelDerivIn)
            {
				var firstDerv = GetAssocBezierPoint(IwSketchVertexType.FirstDerivIn, pOnThisCurve);
				if (firstDerv == null)
					return;
				// Example: Smooth point (0,0,0), first handle (4,0,0), second handle (0,-2,0).
				// Then vec is (4,0,0), the direction is (2,0,0) and the midpoint is (2,0,0). vec2
				// is (0,2,0), unitized and scaled by 4/10, which gives a point of (2,0.4,0).
				IwVector3d vec = firstDerv.Point - bezPt.Point;
				rLineVec = vec / 2.0;
				rLinePoint = (firstDerv.Point + bezPt.Point) / 2.0;
				var secondDerv = GetAssocBezierPoint(IwSketchVertexType.SecondDerivIn, pOnThisCurve);
				if (secondDerv == null)
					return;
				IwVector3d vec2 = bezPt.Point - secondDerv.Point;
				// The offset is skipped when the Smooth point and the second handle coincide
				// within resolution, since unitizing a near-zero vector would be meaningless.
				if(vec2.LengthSquared() > IwRestrictions.SquareResolution)
                {
					vec2.Unitize();
					vec2 *= vec.Length() / 10.0;
					rLinePoint = rLinePoint + vec2;
				}
			}
			if (VertexType == IwSketchVertexType.AccelDeriv)
            {
				IwSketchVertex pt = GetAssocBezierPoint(IwSketchVertexType.FirstDeriv, pOnThisCurve);
				IwSketchVertex pt2 = GetAssocBezierPoint(IwSketchVertexType.SecondDeriv, pOnThisCurve);
				if (pt != null)
				{
					IwVector3d vec = pt.Point - bezPt.Point;
					rLineVec = vec / 2.0;
					rLinePoint = (pt.Point + bezPt.Point) / 2.0;
					if (pt2 != null)
					{
						IwVector3d vec2 = bezPt.Point - pt2.Point;
						if (vec2.LengthSquared() > IwRestrictions.SquareResolution)
						{
							vec2.Unitize();
							vec2 *= vec.Length() / 10.0;
							rLinePoint = rLinePoint + vec2;
						}
					}

				}
			}
		}

		public override string ToString()
		{
			StringBuilder returnString = new StringBuilder();
			returnString.AppendFormat("IwSketchVertex {0} NumRel-{6} ID - {1} - Type = {2}, Point = {3},{4},{5}",
			NodeNumber,UniqueId, VertexType, Point.x, Point.y, Point.z, RelatedObjects.Size);
			return returnString.ToString();
		}

		/// <summary>
		/// Attaches this vertex to the nearest sketch curve that does not already contain it. It
		/// becomes a Derived vertex on a new invisible point edge that references that curve and
		/// stores the curve parameter.
		/// </summary>
		public void OntoCurve()
        {
			IwTArray<IwSketchEdge> rSketchCurves = new IwTArray<IwSketchEdge>(32);
			Sketch.GetEdges(rSketchCurves, false);			
			IwSolutionArray sols = new IwSolutionArray(4);
			IwVector3d thisPoint = Point;
			// A near-maximum double acts as a "no candidate yet" marker. The final check against
			// it means nothing changes when no curve yields a single solution.
			double minDist = 1.7976931348623158e+307;
			double minSolutionParam = 0.0;
			int bestIndex = 0;
			for (int i = 0; i < rSketchCurves.Size; i++)
			{
				var ed = rSketchCurves[i];
				if (ed.Vertices.FindElement(this, out int pos) == false)
				{
					var curve = ed.Curve;
					if (curve != null)
					{
						// Asks for one minimizing solution against the curve's natural interval.
						// The solution value is what gets compared across curves.
						curve.GlobalPointSolve(curve.NaturalInterval, IwSolverOperationType.Minimize, thisPoint, 1.0e-6, null, null, IwSolutionRequestedType.Single, sols);
						if (sols.Size == 1)
						{
							IwSolution sol = sols[0];
							if (sol.StartValues.SolutionValue < minDist)
							{
								minDist = sol.StartValues.SolutionValue;
								// The winning parameter is mapped through
								// NaturalInterval.Inversion before being stored, and bestIndex
								// records which curve produced it.
								curve.NaturalInterval.Inversion(sol.StartValues[0], out minSolutionParam);
								bestIndex = i;
							}
						}
					}
				}
			}
			if (minDist < 1.7976931348623158e+307)
			{
				var pCurve = rSketchCurves[bestIndex];
				VertexType = IwSketchVertexType.Derived;
				IwSketchEdge pPtCurve = new IwSketchPointEdge(Sketch, IwSketchEdgeClassification.InvisibleReferenced);
				// The new edge is removed and then reinserted with the chosen curve as its anchor,
				// which places it relative to that curve in the sketch's edge order.
				Sketch.RemoveSketchEdge(pPtCurve);
				Sketch.InsertSketchEdge(pPtCurve, pCurve);
				pPtCurve.AddSketchVertex(this);
				pPtCurve.Classification = IwSketchEdgeClassification.InvisibleReferenced;
				pPtCurve.LinkInputReference(pCurve);
				// Doubles[0] of the point edge holds the parameter found above, locating the
				// vertex along the referenced curve.
				pPtCurve.Doubles[0] = minSolutionParam;
			}
		}

		public void RemoveEdge(IwSketchEdge sketchEdgeToRemove)
        {
			UnlinkObjects(sketchEdgeToRemove, IwObjectRelationType.Equal);
        }

		/// <summary>
		/// Maps the stored sketch-plane point into model space through the sketch plane's
		/// transform.
		/// </summary>
		public IwVector3d Get3DPoint()
        {
			return Sketch.SketchPlane.TransformPoint(Point);
        }

		/// <summary>
		/// Works only for Derived vertices. It finds a single-point or subset edge with one
		/// reference curve and drops the point onto that curve. On success it returns the curve and
		/// the parameter mapped through NaturalInterval.Inversion. sKPointCurve can be set even
		/// when the result is false.
		/// </summary>
		public bool IsConstrainedToCurve(out IwSketchEdge sKCurve, out IwSketchEdge sKPointCurve, out double rdNormalizedParameter)
        {
			sKCurve = null;
			sKPointCurve = null;
			rdNormalizedParameter = 0.0;
			if (VertexType == IwSketchVertexType.Derived)
            {
				IwTArray<IwSketchEdge> geometry = new IwTArray<IwSketchEdge>(32);
				GetEdges(geometry);
				for (int j = 0; j < geometry.Size; j++)
				{
					IwSketchEdge edge = geometry[j];
					// If several single-point edges exist, the last one in GetEdges order is the
					// one reported.
					if (edge.IsSinglePointEdge)
					{
						sKPointCurve = edge;
					}
				}
				for (int j = 0; j < geometry.Size; j++)
				{
					IwSketchEdge edge = geometry[j];
					if(edge.IsSinglePointEdge || edge.EdgeType == IwSketchEdgeType.SubsetCurve)
                    {

						if (edge.NumberReferenceCurves() == 1)
						{
							IwSketchEdge refCurve = edge.GetReferenceCurve(0);
							IwVector3d point = Point;
							IwCurve curve = refCurve.Curve;
							IwExtent1d aInterval = curve.NaturalInterval;
							bool foundInversion = false;
							double inversion = 0.0;
							// The drop tolerance scales with the curve: an approximate length of
							// 200 gives 9.999999999999999e-06 × 200, about 0.002.
							double dDistTol = 9.999999999999999e-06 * curve.ApproximateLength(aInterval, 5);
							curve.DropPoint(curve.NaturalInterval, point, null, dDistTol, null, out foundInversion, out inversion, out var distFromDrop);

							if (foundInversion)
							{
								aInterval.Inversion(inversion, out rdNormalizedParameter);
								sKCurve = refCurve;
								return true;
							}
						}
					}
				}
			}
			return false;
        }

		/// <summary>
		/// Applies a per-axis scale about place.Origin. A handle vertex keeps its anchor fixed and
		/// moves to the anchor plus the scaled offset. Any other vertex is scaled directly, through
		/// the sketch's derived-point edit when that applies. rbUpdated reports whether anything
		/// moved.
		/// </summary>
		public void ScaleDerivative(IwAxis2Placement place, IwVector3d scale, out bool rbUpdated)
        {
			rbUpdated = false;
			for (int iEd = 0; iEd < Edges.Size; iEd++)
			{
				IwSketchEdge pEd = Edges[iEd];
				if (pEd.IsSinglePointEdge)
				{
					if (VertexType == IwSketchVertexType.FirstDeriv ||
						VertexType == IwSketchVertexType.FirstDerivIn ||
						VertexType == IwSketchVertexType.SecondDeriv ||
						VertexType == IwSketchVertexType.SecondDerivIn ||
						VertexType == IwSketchVertexType.AccelDeriv ||
						VertexType == IwSketchVertexType.AccelDerivIn)
					{
						IwSketchVertex pPointOnCurve = pEd.Vertices[0];
						// An incoming first-derivative handle stays put while its outgoing partner
						// is selected, so the pair is not moved twice.
						if (VertexType == IwSketchVertexType.FirstDerivIn)
                        {
							IwSketchVertex firstDerv = GetAssocBezierPoint(IwSketchVertexType.FirstDeriv, null);
							if(firstDerv != null && firstDerv.TestFlag(ListNodeBitFlags.SelectionBitFlag))
                            {
								//don't move the first derivative point if its FirstDerv Partner is in manipulation. Allow it to move with the link line
								break;
                            }
                        }
						// Example: origin (0,0,0), scale (2,1,1), handle (3,1,0), anchor (1,1,0).
						// The scaled handle is (6,1,0) and the scaled anchor is (2,1,0), so diff
						// is (4,0,0) and the handle ends at (5,1,0).
						IwVector3d p1to0 = Point - place.Origin;
						IwVector3d p1to0World;
						p1to0World.x = p1to0.x * scale.x;
						p1to0World.y = p1to0.y * scale.y;
						p1to0World.z = p1to0.z * scale.z;
						IwVector3d p0WithScaling = place.Origin + p1to0World;

						IwVector3d p1to02 = pPointOnCurve.Point - place.Origin;
						IwVector3d p1to02World;
						p1to02World.x = p1to02.x * scale.x;
						p1to02World.y = p1to02.y * scale.y;
						p1to02World.z = p1to02.z * scale.z;
						IwVector3d p02WithScaling = place.Origin + p1to02World;
						IwVector3d diff = p0WithScaling - p02WithScaling;
						rbUpdated = true;
						IwVector3d point = pPointOnCurve.Point + diff;
						Point = point;
						// Only the first single-point edge is used; any further ones are ignored.
						break;
					}
				}
			}

			if (VertexType != IwSketchVertexType.FirstDeriv &&
                VertexType != IwSketchVertexType.FirstDerivIn &&
                VertexType != IwSketchVertexType.SecondDeriv &&
                VertexType != IwSketchVertexType.SecondDerivIn &&
                VertexType != IwSketchVertexType.AccelDeriv &&
                VertexType != IwSketchVertexType.AccelDerivIn)
            {
				IwVector3d p1to0 = Point - place.Origin;
				IwVector3d p1to0World;
				p1to0World.x = p1to0.x * scale.x;
				p1to0World.y = p1to0.y * scale.y;
				p1to0World.z = p1to0.z * scale.z;
				IwVector3d p0WithScaling = place.Origin + p1to0World;
				// Moves of resolution size or less are ignored, leaving rbUpdated false.
				if (p0WithScaling.DistanceBetween(Point) > IwRestrictions.Resolution)
				{
					rbUpdated = true;
					bool edited = false;
					// The sketch gets the first chance to move the point as a derived point. Only
					// when it reports no edit is the point set directly.
					Sketch.EditDerivedPoint(this, p0WithScaling, out edited);
					if (!edited)
						Point = p0WithScaling; //this isn't dependent so just move it
				}
			}
        }

		/// <summary>
		/// Asks every related edge except pSkipThisCurve to rebuild its curve, for example after
		/// this vertex moved.
		/// </summary>
		public void UpdateCurves(IwSketchEdge pSkipThisCurve)
        {
			for (int i = 0; i < Edges.Size; i++)
			{
				var ed = Edges[i];
				if (pSkipThisCurve == ed)
					continue;
				ed.UpdateCurve();
			}
		}


		/// <summary>
		/// Returns the first visible VertexFillet edge at this vertex, or null.
		/// </summary>
		public IwSketchEdge GetFilletEdge()
        {
			IwTArray<IwSketchEdge> rVisibleSketchCurves = new IwTArray<IwSketchEdge>(8);
			GetVisibleSketchEdges(rVisibleSketchCurves);
			for (int i = 0; i < rVisibleSketchCurves.Size; i++)
			{
				var pCurve = rVisibleSketchCurves[i];
				if (pCurve.EdgeType == IwSketchEdgeType.VertexFillet)
					return pCurve;
			}
			return null;
        }

		/// <summary>
		/// Rebuilds the corner geometry at this vertex from CornerRadius and CornerType. The
		/// vertex's own Curve is always discarded first. If no corner curve results, any existing
		/// fillet edge also loses its curve.
		/// </summary>
		public void UpdatePoint()
        {
			//updates the fillet curve
			if (Curve != null)
			{
				Curve.Dispose();
				Curve = null;
			}
			IwTArray<IwSketchEdge> rVisibleSketchCurves = new IwTArray<IwSketchEdge>(8);
			GetVisibleSketchEdges(rVisibleSketchCurves);
			// With no visible edges it returns early, so the fillet-edge cleanup at the end is
			// skipped too.
			if (rVisibleSketchCurves.Size == 0)
				return;
			// Despite its name, foundNonFC stays true only when every visible edge is fully
			// constrained. A rebuilt fillet edge is then marked fully constrained.
			bool foundNonFC = true;
			IwSketchEdge filletEdge = GetFilletEdge();
			for (int i = 0; i < rVisibleSketchCurves.Size; i++)
			{
				if (rVisibleSketchCurves[i].IsFullyConstrained == false)
					foundNonFC = false;
			}

			// foundAnyCorners stays true unless a corner curve is actually built. When it is still
			// true at the end, the old fillet curve is cleared.
			bool foundAnyCorners = true;
			// A corner is attempted only with a positive radius and only while the sketch does not
			// suppress fillets.
			if (CornerRadius > 0.0 && !Sketch.SuppressFillets)
			{
				IwSketchEdge pCurve = null;
				IwSketchEdge pCurve2 = null;
				IwExtent1d uIntv=new(), uIntv2 = new();
				double dNormalizedParameters = 0.0;
				double dNormalizedParameters2 = 0.0;
				IwSketchEdge filletCurve = null;
				for (int i = 0; i < rVisibleSketchCurves.Size; i++)
				{
					IwSketchEdge ed = rVisibleSketchCurves[i];
					if(ed.EdgeType == IwSketchEdgeType.VertexFillet)
                    {
						filletCurve = ed;
						continue;
                    }
					if (ed.Classification == IwSketchEdgeClassification.StandardCurve)
					{
						// The first two StandardCurve edges that start or end here become the
						// pair. The seed is 0.001 of the trim interval at a start and 0.999 at an
						// end, so the solver begins right next to the shared corner.
						if (ed.Vertices[0] == this)
						{
							if (pCurve == null)
							{
								pCurve = ed;
								uIntv = ed.TrimInterval;
								dNormalizedParameters = 0.001;
							}
							else if (pCurve2 == null)
							{
								pCurve2 = ed;
								uIntv2 = ed.TrimInterval;
								dNormalizedParameters2 =0.001;
							}
							else if (pCurve2 != null)
								break;
						}
						if (ed.Vertices.LastElement == this)
						{
							if (pCurve == null)
							{
								pCurve = ed;
								uIntv = ed.TrimInterval;
								dNormalizedParameters = 0.999;
							}
							else if (pCurve2 == null)
							{
								pCurve2 = ed;
								uIntv2 = ed.TrimInterval;
								dNormalizedParameters2 = 0.999;
							}
							else if(pCurve2 != null)
								break;
						}
					}
				}
				// Both curves must exist before solving. Otherwise the corner is left without a
				// curve.
				if (pCurve != null && pCurve2 != null && pCurve.Curve != null && pCurve2.Curve != null)
				{
					IwSolution sol = new IwSolution();

					double dApproxCrvLength = pCurve.Curve.ApproximateLength(pCurve.TrimInterval, 5);
					// The tolerance grows with the first curve's length: a length of 99 gives
					// 1.0e-6 × 100 = 1.0e-4.
					double dTolerance = (1.0e-6) * (1.0 + dApproxCrvLength);
					double dRadius = CornerRadius;
					pCurve.Curve.LocalCurveSolve(uIntv, pCurve2.Curve, uIntv2, IwSolverOperationType.FilletSolve,
						dTolerance, dRadius, null, uIntv.Evaluate(dNormalizedParameters), uIntv2.Evaluate(dNormalizedParameters2), out bool foundSol, ref sol);
					if (!foundSol)
					{
						// When the seeded local solve fails, all global fillet solutions are
						// tried. The one whose two contact points lie closest in total to this
						// vertex wins.
						IwSolutionArray solns = new IwSolutionArray(4);
						pCurve.Curve.GlobalCurveSolve(uIntv, pCurve2.Curve, uIntv2, IwSolverOperationType.FilletSolve,
							dTolerance, dRadius, null, IwSolutionRequestedType.All, solns);
						if (solns.Size > 0)
						{
							double dMinDist = 1.7976931348623158e+307;
							foreach (IwSolution acceptableSol in solns)
							{
								double dOne = acceptableSol.StartValues[0];
								double dTwo = acceptableSol.StartValues[1];
								pCurve.Curve.EvaluatePoint(dOne, out IwVector3d p1);
								pCurve2.Curve.EvaluatePoint(dTwo, out IwVector3d p2);
								//distance from fillet curve (this point, midpoint).
								//distance from fillet curve to vertex
								//shorter is better.
								double totalDist = p1.DistanceBetween(this.Point) + p2.DistanceBetween(this.Point);
								if (totalDist < dMinDist)
								{
									dMinDist = totalDist;
									sol = acceptableSol;
									foundSol = true;
								}
							}
						}
					}
					// As a last resort, and only when a corner type is set, it takes the first
					// curve's end point at the corner and looks for a point on each curve at
					// radius distance from it (the solver receives the radius squared).
					if (!foundSol && CornerType != IwVertexFilletType.None)
					{
						double crnrRadius = dRadius;
						IwVector3d pMidPoint;
						// uIntv.Evaluate(0.0) or Evaluate(1.0) picks the trim-interval end that
						// matches the seed side, so pMidPoint is the corner point on the first
						// curve.
						double curve1Param = uIntv.Evaluate(0.0);
						if (dNormalizedParameters > 0.5)
							curve1Param = uIntv.Evaluate(1.0);
						pCurve.Curve.EvaluatePoint(curve1Param, out pMidPoint);

						double tol = (1.0e-6) * (1.0 + crnrRadius);
						//find crve1 parameter from p1.
						pCurve.Curve.LocalPointSolve(pCurve.Curve.NaturalInterval, IwSolverOperationType.AtGivenDistance,
							pMidPoint, tol, crnrRadius * crnrRadius, null, uIntv.Evaluate(dNormalizedParameters), 
							out foundSol, ref sol);
						// The second search starts only after the first succeeds. Its result
						// overwrites sol, which is why the first parameter is saved beforehand.
						if (foundSol)
						{
							double pCurve1Param = sol.StartValues[0];
							//use curve 1 parameter as seed to find second point
							pCurve2.Curve.LocalPointSolve(pCurve2.Curve.NaturalInterval, IwSolverOperationType.AtGivenDistance,
								pMidPoint, tol, crnrRadius * crnrRadius, null, uIntv2.Evaluate(dNormalizedParameters2),
								out foundSol, ref sol);
							if (foundSol)
							{
								//copy value to expected location
								sol.StartValues[1] = sol.StartValues[0];
								// The slots are rearranged to the fillet-solution layout that is
								// read below: both curve parameters in 0 and 1, and the reference
								// point in 2 to 4.
								sol.StartValues[0] = pCurve1Param;
								sol.StartValues[2] = pMidPoint.x; //Save the mid point value as a potential solution.
								sol.StartValues[3] = pMidPoint.y;
								sol.StartValues[4] = pMidPoint.z;
							}
						}
					}
					if (foundSol)
					{
						// Slots 0 and 1 are the contact parameters on the two curves, and slots 2
						// to 4 give the point used as the arc centre.
						IwVector3d left = new IwVector3d(sol.StartValues[2], sol.StartValues[3], sol.StartValues[4]);
						IwVector3d xcurve01, xcurve02;
						pCurve.Curve.EvaluatePoint(sol.StartValues[0], out xcurve01);
						pCurve2.Curve.EvaluatePoint(sol.StartValues[1], out xcurve02);
						IwCurve arc = null;
						if (CornerType == IwVertexFilletType.CircularArc)
						{
							IwVector3d vec1To0 = xcurve01 - left;
							IwVector3d vec1To2 = xcurve02 - left;
							// The sweep angle is the angle between the centre-to-contact vectors.
							// If either vector built here is shorter than resolution, or the angle
							// is near 0 or 360 degrees, no arc is made.
							double dAngle = vec1To0.AngleBetweenInDegrees(vec1To2);
							if (vec1To0.LengthSquared() >= IwRestrictions.SquareResolution)
							{
								vec1To0.Unitize();
								IwVector3d left2 = vec1To0 * vec1To2 * vec1To0;
								if (left2.LengthSquared() >= IwRestrictions.SquareResolution)
								{
									left2.Unitize();
									IwAxis2Placement xAxis = new IwAxis2Placement();
									xAxis.SetCanonical(left, vec1To0, left2);
									if (Math.Abs(dAngle) < 1.0e-6 || Math.Abs(dAngle - 360.0) < 1.0e-6)
										arc = null;
									else
										arc = new IwBSCircle(xAxis.Origin, xAxis.XAxis, xAxis.YAxis, new IwExtent1d(0.0, dAngle), CornerRadius, 3);
								}
							}
						}
						if (CornerType == IwVertexFilletType.LineSegment)
						{
							// A line segment is made only when the two contact points are farther
							// apart than a tolerance scaled by the first point's largest
							// coordinate.
							double diffTolerance = (1.0e-6) * (1.0 + xcurve01.MaxDimension);
							if (xcurve01.DistanceBetween(xcurve02) > diffTolerance)
							{
								arc = new IwLine(3, xcurve01, xcurve02);
							}
						}
						// Blend types evaluate each curve up to the third derivative at its
						// contact point. The derivatives are negated on the side where the seed
						// sits at the curve's start (first curve) or end (second curve).
						if (CornerType >= IwVertexFilletType.G1BlendCurve)
						{
							IwVector3d[] evalDerivative = new IwVector3d[4];
							IwVector3d[] evalDerivative2 = new IwVector3d[4];
							pCurve.Curve.Evaluate(sol.StartValues[0], 3, true, evalDerivative);
							pCurve2.Curve.Evaluate(sol.StartValues[1], 3, true, evalDerivative2);

							IwTArray<IwVector3d> firstBlendVector = new IwTArray<IwVector3d>();
							IwTArray<IwVector3d> secondBlendVector = new IwTArray<IwVector3d>();
							double scale1 = 1.0;
							if (dNormalizedParameters < 0.5)
								scale1 = -1.0;
							firstBlendVector.Add(evalDerivative[1] * scale1);
							firstBlendVector.Add(evalDerivative[2] * scale1);
							firstBlendVector.Add(evalDerivative[3] * scale1);
							double scale2 = 1.0;
							if (dNormalizedParameters2 > 0.5)
								scale2 = -1.0;
							secondBlendVector.Add(evalDerivative2[1] * scale2);
							secondBlendVector.Add(evalDerivative2[2] * scale2);
							secondBlendVector.Add(evalDerivative2[3] * scale2);

							bool fairBlend = true;
							// The end constraint order and iteration count are one less than the
							// numeric corner type. Types from G1BlendCurve up therefore mean
							// higher continuity.
							int endConstraintOrder = (int)CornerType - 1;
							int endConstraintOrder2 = (int)CornerType - 1;
							IwBlendPoint firstBlend = new IwBlendPoint(evalDerivative[0], firstBlendVector, endConstraintOrder);
							IwBlendPoint secondBlend = new IwBlendPoint(evalDerivative2[0], secondBlendVector, endConstraintOrder2);
							IwTArray<IwBlendPoint> blendPoints = new IwTArray<IwBlendPoint>();
							blendPoints.Add(firstBlend);
							blendPoints.Add(secondBlend);
							int numberOfIterations = (int)CornerType - 1;
							IwBlendCurve blendCurve = new IwBlendCurve(IwBlendCurveType.InterpolatingBlend, blendPoints, numberOfIterations, 1.0, 3, 0.0, 0, false, false);
							double accuracy = (1.0e-6) * (1.0 + evalDerivative[0].MaxDimension);
							blendCurve.SetAccuracy(accuracy);
							blendCurve.SetFairBlend(fairBlend);
							// The desired blend tolerance is the gap between the two contact
							// points. A blend is created only when that gap exceeds the scaled
							// tolerance, because coincident points give nothing to bridge.
							double blendDesiredMaxTolerance = evalDerivative[0].DistanceBetween(evalDerivative2[0]);
							double diffBetwenBlendPoints = (1.0e-6) * (1.0 + evalDerivative[0].MaxDimension);
							if (evalDerivative[0].DistanceBetween(evalDerivative2[0]) > diffBetwenBlendPoints)
							{
								blendCurve.CreateBlendCurve(blendDesiredMaxTolerance, out IwBSplineCurve curve);
								arc = curve;
							}
						}
						// Any corner curve counts as success. It either becomes the curve of a new
						// fillet edge or replaces the existing fillet edge's curve, whose old
						// curve is disposed first.
						if (arc != null)
						{
							foundAnyCorners = false;
							if (filletCurve == null)
							{
								filletCurve = new IwSketchVertexFilletEdge(Sketch, IwSketchEdgeClassification.StandardCurve);
								filletCurve.AddSketchVertex(this);
								filletCurve.Curve = arc;
								filletCurve.TrimInterval = arc.NaturalInterval;
								if (foundNonFC)
									filletCurve.IsFullyConstrained = true;
							}
							else
							{
								var fc = filletCurve.Curve;
								if (fc != null)
									fc.Dispose();
								if (foundNonFC)
									filletCurve.IsFullyConstrained = true;
								filletCurve.Curve = arc;
								filletCurve.TrimInterval = arc.NaturalInterval;
							}
							// The corner curve is tagged with this vertex's GUID.
							IwGuidAttribute guidHead = new IwGuidAttribute(UniqueGUID);
							arc.AddAttributeErrorCheck(guidHead);
							//update trim intervals

							if (dNormalizedParameters < 0.5)
								pCurve.TrimInterval = new IwExtent1d(sol.StartValues[0], uIntv.Max);
							else
								pCurve.TrimInterval = new IwExtent1d(uIntv.Min, sol.StartValues[0]);
							if (dNormalizedParameters2 < 0.5)
								pCurve2.TrimInterval = new IwExtent1d(sol.StartValues[1], uIntv2.Max);
							else
								pCurve2.TrimInterval = new IwExtent1d(uIntv2.Min, sol.StartValues[1]);
							// Each curve keeps the part away from the corner. With a trim interval
							// of [0,10], the vertex at the curve's start and a contact parameter
							// of 1.5, the interval becomes [1.5,10]; at the end it would be
							// [0,1.5]. Those intervals are then applied to the curves themselves.
							IwExtent1d intv1 = pCurve.TrimInterval;
							IwExtent1d intv2 = pCurve2.TrimInterval;
							pCurve.Curve.Trim(ref intv1);
							pCurve2.Curve.Trim(ref intv2);
						}
					}
				}
			}
			// Reached when no corner curve was built, including when the radius is zero or fillets
			// are suppressed. The leftover fillet edge keeps existing but without a curve.
			if (filletEdge != null && foundAnyCorners)
			{
				if (filletEdge.Curve != null)
					filletEdge.Curve.Dispose();
				filletEdge.Curve = null;
			}
		}
		public override void WriteToDB(IwDatabaseIO dataBase)
		{
			base.WriteToDB(dataBase);
			bool hasMidCurve = Curve != null;
			// The presence flag comes before the curve, so ReadFromDB can tell whether a curve
			// follows. The order must stay in step with ReadFromDB.
			dataBase.WriteBoolean(hasMidCurve);
			if (hasMidCurve)
			{
				IwBrepData.WriteCurveToDB(Curve, IwBrepData.CurrentVersion, dataBase);
			}
		}

		public override void ReadFromDB(IwDatabaseIO db, object sketchObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
			base.ReadFromDB(db, sketchObj, relationIndicesDictionary, attributeIndexArray);
			(sketchObj as IwSketch).InsertSketchVertex(this);
			// Clears any existing curve before reading, so a stream whose flag is false leaves the
			// vertex with no corner curve.
			Curve = null;
			db.ReadBoolean(out var hasMIdCurve);
			if (hasMIdCurve)
            {
				IwBrepData.ReadCurveFromDB(3, IwBrepData.CurrentVersion, attributeIndexArray, out var curve, db);
				Curve = curve;
            }
        }
	}
}
