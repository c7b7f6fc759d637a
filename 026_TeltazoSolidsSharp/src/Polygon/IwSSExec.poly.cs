using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Polygon
{
	// The bodies of the parallel passes run through the state objects of IwSSExec.
	public partial class IwSSExec
	{
		private sealed partial class VertexDropContext
		{
			/// <summary>
			/// The limit-surface point of each vertex in the range, into LimitPoints.
			/// </summary>
			public void EvaluateLimitPoints(Tuple<int, int> range)
			{
				for (int i = range.Item1; i < range.Item2; i++)
				{
					LimitPoints[i] = Exec.Evaluator.EvaluatePointOnLimit(VertexArray[i]);
				}
			}
		}

		private sealed partial class VertexSolveContext
		{
			/// <summary>
			/// Moves vertex i by the gap between its target and its current result point.
			/// </summary>
			public void SolveVertex(int i)
			{
				Vertices[i].Point = Vertices[i].Point + (TargetPoints[i] - ResultPoints[i]);
			}
		}

		// Signed distance of a point from the tessellated original: negative inside a closed
		// shell. False when no closest point is found.
		private static bool SignedOffsetDistance(TweakInput input, IwVector3d point, out double rdSigned)
		{
			rdSigned = 0.0;
			if (!CanGetDistanceToTessellatedMesh(input.TessellatedMesh, point, out double distance, out IwVector3d _, out bool inside))
			{
				return false;
			}
			rdSigned = inside && !input.OpenShell ? -distance : distance;
			return true;
		}

		private sealed partial class ConvergenceState
		{
			/// <summary>
			/// Adds to each vertex's tweak the gap between the wanted offset (offset distance plus
			/// clearance) and the vertex's signed distance from the original, along the vertex
			/// normal of the untweaked subdivision, then puts the vertex at its rest point plus
			/// the tweak for the next limit drop.
			/// </summary>
			public void ComputeOffsets(Tuple<int, int> range)
			{
				TweakInput input = Outer.LevelContext.LevelState.Context;
				IwTArray<IwVector3d> normals = Outer.SubdividedBrep.m_sVertexNormals;
				double target = input.OffsetDistance + input.ClearancePush;
				for (int k = range.Item1; k < range.Item2; k++)
				{
					IwSSVertex vertex = SSVertices[k];
					if (k < normals.Size && SignedOffsetDistance(input, vertex.m_point, out double signed))
					{
						Tweaks[k] = Tweaks[k] + normals[k] * (target - signed);
					}
					vertex.m_point = RestPoints[k] + Tweaks[k];
				}
			}
		}

		private sealed partial class IterationState
		{
			/// <summary>
			/// Measures how far each vertex's signed distance is from the wanted offset and adds
			/// it to the pass totals.
			/// </summary>
			public void MeasureDistances(Tuple<int, int> range)
			{
				TweakInput input = Parent.Outer.LevelContext.LevelState.Context;
				double target = input.OffsetDistance + input.ClearancePush;
				for (int k = range.Item1; k < range.Item2; k++)
				{
					if (!SignedOffsetDistance(input, Parent.SSVertices[k].m_point, out double signed))
					{
						continue;
					}
					double error = Math.Abs(target - signed);
					lock (this)
					{
						MaxDistance = Math.Max(MaxDistance, error);
						DistanceSum += error;
						Count++;
					}
				}
			}
		}

		private sealed partial class NormalsState
		{
			/// <summary>
			/// Adds to the tweak of each vertex whose control vertex has a precise target the gap
			/// between that target and the vertex, then puts the vertex at its rest point plus the
			/// tweak for the next limit drop.
			/// </summary>
			public void ComputeTweaks(Tuple<int, int> range)
			{
				Dictionary<IwPolyVertex, IwVector3d> targets = Outer.LevelState.Context.PreciseConvergePoints;
				for (int k = range.Item1; k < range.Item2; k++)
				{
					IwSSVertex vertex = SSVertices[k];
					if (targets != null && vertex.ControlMeshParent is IwPolyVertex parent && targets.TryGetValue(parent, out IwVector3d target))
					{
						Tweaks[k] = Tweaks[k] + (target - vertex.m_point);
					}
					vertex.m_point = RestPoints[k] + Tweaks[k];
				}
			}
		}

		private sealed partial class ConvergenceMetrics
		{
			/// <summary>
			/// Measures the distance of each targeted vertex from its precise target and adds it to
			/// the pass totals.
			/// </summary>
			public void MeasureDistances(Tuple<int, int> range)
			{
				Dictionary<IwPolyVertex, IwVector3d> targets = Parent.Outer.LevelState.Context.PreciseConvergePoints;
				if (targets == null)
				{
					return;
				}
				for (int k = range.Item1; k < range.Item2; k++)
				{
					IwSSVertex vertex = Parent.SSVertices[k];
					if (!(vertex.ControlMeshParent is IwPolyVertex parent) || !targets.TryGetValue(parent, out IwVector3d target))
					{
						continue;
					}
					double error = vertex.m_point.DistanceBetween(target);
					lock (this)
					{
						MaxDistance = Math.Max(MaxDistance, error);
						DistanceSum += error;
						Count++;
					}
				}
			}
		}

		private sealed partial class MaterialAssignState
		{
			/// <summary>
			/// Material index of vertex r from the largest angle between its normal and its
			/// neighbours' normals, in the bands that DetermineSubdivisionLevelByEdgeAngles uses:
			/// above 45 degrees 3, above 22.5 2, above 11.25 1, else 0. Without curvature grouping
			/// there is one curved group (1). Skipped vertices get 0. Weights[r] is the angle.
			/// </summary>
			public void ComputeMaterialIndex(int r)
			{
				IwSSVertex vertex = SSVertices[r];
				MaterialIndices[r] = 0;
				Weights[r] = 0.0;
				if (Context.SkipVerts.Contains(vertex))
				{
					return;
				}
				vertex.GetRadius(Context.Brep, CurvatureDisplayType.Minimum, out double _, out double maxAngle);
				Weights[r] = maxAngle;
				int index = maxAngle > 45.0 ? 3 : maxAngle > 22.5 ? 2 : maxAngle > 11.25 ? 1 : 0;
				MaterialIndices[r] = Context.CurvatureGrouping ? index : Math.Min(index, 1);
			}
		}

		private sealed partial class CurvatureBlendState
		{
			/// <summary>
			/// Fits a G2 curve to each chain (FitCurveToEdgeChain) and puts the inner vertices of
			/// the chain on it.
			/// </summary>
			public void BlendEdgeChains(Tuple<int, int> range)
			{
				for (int i = range.Item1; i < range.Item2; i++)
				{
					IwTArray<IwSSEdge> chain = EdgeChains[i];
					IwBSplineCurve curve = FitCurveToEdgeChain(IwMath.IW_RESABS, chain);
					if (curve == null)
					{
						continue;
					}
					for (int e = 0; e < chain.Size - 1; e++)
					{
						IwSSVertex vertex = chain[e].EndVertex;
						curve.DropPoint(vertex.m_point, 1.7976931348623158E+307, out bool found, out double parameter, out double _);
						if (found)
						{
							curve.EvaluatePoint(parameter, out vertex.m_point);
						}
					}
				}
			}
		}

		private sealed partial class SmoothingContext
		{
			/// <summary>
			/// Adds each vertex's tweak from the executive's tweak table to its point, as stored: the
			/// tweak tables the SS passes build (AddSSVertexTweaks) hold global vectors.
			/// </summary>
			public void ApplyTweaks(Tuple<int, int> range)
			{
				IwSubdivisionTweaker tweaker = Exec.m_tweakTableForSubdivision;
				for (int i = range.Item1; i < range.Item2; i++)
				{
					IwSSVertex vertex = SSVertices[i];
					if (vertex.ControlMeshParent != null && tweaker.HasTweak(vertex.ControlMeshParent.UniqueId, vertex.m_history, out IwVector3d tweak))
					{
						vertex.m_point = vertex.m_point + tweak;
					}
				}
			}
		}

		private sealed partial class SplitEdgeState
		{
			/// <summary>
			/// Recomputes the cached crease masks of the vertices of the split brep from the edges
			/// starting at each (the shared 64-edge buffer, or EdgeList for more edges).
			/// </summary>
			public void AdjustVertices(Tuple<int, int> range)
			{
				for (int i = range.Item1; i < range.Item2; i++)
				{
					IwSSVertex vertex = SSVertices[i];
					vertex.validmask = false;
					IwSSEdge[] edges = Edges;
					if (vertex.GetEdgesStartingHereFast(Edges.Length, Edges, out int count))
					{
						vertex.GetEdgesStartingHere(EdgeList);
						edges = EdgeList.DataArray;
						count = EdgeList.Size;
					}
					bool onSymmetry = vertex.m_pAttr != null && vertex.m_pAttr.IsOnAnySymmetryPlane();
					vertex.GetMask(false, edges, count, onSymmetry);
				}
			}
		}

		private sealed partial class SmoothingState
		{
			/// <summary>
			/// New position of each vertex from the evaluator's smoothing rule (skipped vertices
			/// keep theirs); constrained vertices are entered in Relation with their neighbours.
			/// </summary>
			public void ComputeNewPoints(Tuple<int, int> range)
			{
				for (int i = range.Item1; i < range.Item2; i++)
				{
					IwSSVertex vertex = SSVertices[i];
					if (SkipVerts != null && SkipVerts.Contains(vertex))
					{
						NewPoints[i] = vertex.m_point;
						continue;
					}
					NewPoints[i] = Exec.Evaluator.ApplyConstraints(vertex, Exec.Evaluator.ComputeUpdatedVertexPoint(vertex), Relation);
				}
			}

			/// <summary>
			/// Re-places each producer vertex of the range from the constrained vertices related to
			/// it, keeping its offset from them.
			/// </summary>
			public void SmoothRelatedVertices(Tuple<int, int> range, System.Threading.Tasks.ParallelLoopState loopState)
			{
				IwTArray<IwSSVertex> seconds = new IwTArray<IwSSVertex>();
				for (int i = range.Item1; i < range.Item2; i++)
				{
					IwSSVertex first = FirstVertices[i];
					lock (Relation)
					{
						Relation.GetSeconds(first, seconds);
					}
					IwSSEvaluator.ApplyOneOffConstraints(first, seconds, Offsets[first]);
				}
			}
		}
	}
}
