/*
 * Scores polygon mesh edges and keeps them ordered by weight, lowest first. IwTriangleEdgeToRemove
 * computes one edge's weight from the angle between its two face normals and from its corner
 * angles on both sides, with a sentinel weight of 1.7976931348623158e+307 for rejected edges.
 * IwTriangleEdgesToRemoveSorter holds these entries in a TreeBag ordered by CompareTo, and maps
 * each edge to its entry so that it can be rescored or dropped later.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Node;
using Teltazo.SolidsSharp.Solid;
using Teltazo.SolidsSharp.BRep;
using Teltazo.SolidsSharp.Measure;
using Teltazo.AdvancedSorting;

namespace Teltazo.SolidsApplications
{
	internal class IwTriangleEdgesToRemoveSorter : IwAObject
	{
		internal double MaxEdgeAngle { get; set; } = 60;
		internal double MinCornerAngle { get; set; } = 45;
		/// <summary>
		/// Lets a rescore find and remove the edge's old entry, which would otherwise stay in the
		/// tree under its old weight.
		/// </summary>
		internal Dictionary<IwPolyEdge, IwTriangleEdgeToRemove> edgeToRemoveMap = new Dictionary<IwPolyEdge, IwTriangleEdgeToRemove>();

		internal TreeBag<IwTriangleEdgeToRemove> m_treeSort = new TreeBag<IwTriangleEdgeToRemove>();

		internal IwTriangleEdgesToRemoveSorter(double maxEdgeAngle, double minCornerAngle)
		{
			MaxEdgeAngle = maxEdgeAngle;
			MinCornerAngle = minCornerAngle;
		}

		internal void AddEdge(IwPolyEdge edge)
		{
			if (edgeToRemoveMap.ContainsKey(edge)) {
				Remove(edgeToRemoveMap[edge]);
				edgeToRemoveMap.Remove(edge);
			}

			var edgeExpand = new IwTriangleEdgeToRemove(edge, MaxEdgeAngle, MinCornerAngle);
			// A rejected edge is not queued, and any old entry is already gone, so re-adding an
			// edge that no longer qualifies drops it.
			if (edgeExpand.EdgeWeight == 1.7976931348623158e+307) return;

			// avoid dupes
			while (m_treeSort.Contains(edgeExpand)) {
				// Nudges the weight by a relative step until the key is unique. A weight of 25
				// becomes 25 + 25e-12, while a weight below 1 steps by 1e-12.
				edgeExpand.EdgeWeight += System.Math.Max(1, edgeExpand.EdgeWeight) * 1e-12;
			}
			m_treeSort.Add(edgeExpand);
			edgeToRemoveMap[edge] = edgeExpand;
		}

		internal void RemoveEdge(IwPolyEdge edge)
		{
			if (edgeToRemoveMap.ContainsKey(edge)) {
				Remove(edgeToRemoveMap[edge]);
				edgeToRemoveMap.Remove(edge);
			}
		}

		internal void Remove(IwTriangleEdgeToRemove edgeExpand)
		{
			m_treeSort.Remove(edgeExpand);
		}

		internal int Count => m_treeSort.Count;

		/// <summary>
		/// Returns the lowest-weight entry, with weight ties ordered by NodeNumber.
		/// </summary>
		internal IwTriangleEdgeToRemove First()
		{
			return m_treeSort.First();
		}

		internal bool Contains(IwTriangleEdgeToRemove edgeExpand)
		{
			return m_treeSort.Contains(edgeExpand);
		}
	}

	internal class IwTriangleEdgeToRemove : IComparable<IwTriangleEdgeToRemove>
	{
		internal double EdgeWeight { get; set; }
		internal Teltazo.SolidsSharp.Polygon.IwPolyEdge Edge { get; set; }

		internal IwTriangleEdgeToRemove(IwPolyEdge edge, double maxEdgeAngle, double minCornerAngle)
		{
			Edge = edge;
			EdgeWeight = 1.7976931348623158e+307;

			// An edge with only one face has no radial edge, so it keeps the sentinel weight.
			if (edge.IsLamina()) return;

			var radial = edge.Radial;
			var edgeAngle = edge.PolyFace.GetNormal().AngleBetweenInDegrees(radial.PolyFace.GetNormal());
			var cornerAngle0 = edge.CWPolyEdge.CalculatePositiveCCWAngleDeg();
			var cornerAngle1 = radial.CWPolyEdge.CalculatePositiveCCWAngleDeg();

			if (cornerAngle0 < minCornerAngle || cornerAngle1 < minCornerAngle) {
				EdgeWeight = 1.7976931348623158e+307;
				return;
			}

			if (cornerAngle0 > 140 || cornerAngle1 > 140) {
				EdgeWeight = 1.7976931348623158e+307;
				return;
			}

			var bigLength = edge.Length();
			var smallEdgeLength = System.Math.Min(edge.CCWPolyEdge.Length(), edge.CWPolyEdge.Length());
			var smallNeigbourLength = System.Math.Min(radial.CCWPolyEdge.Length(), radial.CWPolyEdge.Length());

			// Rejects an edge shorter than half the shorter of its CCW and CW neighbours on either
			// face.
			if (bigLength < smallEdgeLength / 2 || bigLength < smallNeigbourLength / 2) {
				EdgeWeight = 1.7976931348623158e+307;
				return;
			}

			// Lower weights mean flatter joins with corners nearer 90 degrees. For example, a
			// normal angle of 10 with corners of 80 and 95 gives 10 + 10 + 5 = 25.
			var weight = edgeAngle + System.Math.Abs(cornerAngle0 - 90) + System.Math.Abs(cornerAngle1 - 90);

			if (edgeAngle > maxEdgeAngle) {
				EdgeWeight = 1.7976931348623158e+307;
				return;
			}
			EdgeWeight = weight;
		}

		public int CompareTo(IwTriangleEdgeToRemove that)
		{
			// Equal weights fall back to NodeNumber, so the tree has a total order.
			var result = EdgeWeight.CompareTo(that.EdgeWeight);
			if (result == 0) {
				result = Edge.NodeNumber.CompareTo(that.Edge.NodeNumber);
			}

			return result;
		}

		public void d()
		{
			Gfx.Cyan();
			Draw();
			Gfx.Show(false);
		}

		public void Draw()
		{
			Edge.Draw();
		}
	}
}
