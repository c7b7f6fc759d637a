/*
 * Drag callbacks that turn gizmo motion into the edge extrude command's height distance and width
 * percentage, plus a helper that averages vertex push directions for an edge. Each callback uses
 * its first call in a drag only as setup, storing the gizmo placement and setting MouseButtonHeld.
 * Later calls update the command, invalidate the geometry and recompute it. The height callback
 * measures movement step by step against the previous placement. The width callback scales the
 * radius change by the average edge length and clamps the result to 5–95 percent.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;

namespace Teltazo.CommandModes
{
	public partial class SubDCommandModes
	{
		public partial class VPGAEdgeExtrudeCmdMode
			: VPGAEditableSubDCommandCmdMode<EdgeExtrudeCmd>
		{
			public double UpdateExtrudeGizmo(object node, ExtrudeGizmo gizmo)
			{
				if (SubDExec.CurrentSelection == null)
				{
					// With no selection this returns Double.MaxValue instead of a height.
					return Double.MaxValue;
				}

				if (!MouseButtonHeld)
				{
					LastTransform = gizmo.LocalPlacement;
					MouseButtonHeld = true;
				}
				else
				{
					IwVector3d lStart = LastTransform.Origin;
					IwVector3d lVec = LastTransform.ZAxis;
					IwVector3d pt = gizmo.LocalPlacement.Origin;
					double lineDistFromGizmo = 0;
					// The out value comes from the line through the previous origin along its Z
					// axis and the new gizmo origin, and is used as the height increment.
					IwGeometryUtilities.LineClosestPoint(lStart, lVec, pt, out lineDistFromGizmo);
					// Replacing the stored placement on every call makes each call add only the
					// movement since the previous call, not since the drag began.
					LastTransform = gizmo.LocalPlacement;

					WorkingCommand.ExtrudeHeightDistance = new Distance(WorkingCommand.ExtrudeHeightDistance, lineDistFromGizmo);

					GeomObject.Invalidate(ValidationTypes.All);
					GeomObject.Invalidate(ValidationTypes.AllGraphics);
					UpdateCommandIfInvalid();
				}
				return WorkingCommand.ExtrudeHeightDistance.InUniversal();

			}
			/// <summary>
			/// Same conversion as the chamfer width drag: width 20 and AverageEdgeLength 2 give
			/// unitHeading 0.1, so a RadiusDiff of -0.05 adds 0.5 percent, clamped to 5–95.
			/// </summary>
			public double UpdateExtrudeWidthGizmo(object node, ScaleGizmo gizmo)
			{
				try
				{
					TurnOffGizmoSnapInPropChange = true;

					if (SubDExec.CurrentSelection == null)
					{
						return 0;
					}

					if (!MouseButtonHeld)
					{
						LastTransform = gizmo.LocalPlacement;
						MouseButtonHeld = true;
					}
					else
					{
						double val = -(gizmo.RadiusDiff);
						double unitHeading = AverageEdgeLength / 1.0;
						unitHeading /= WorkingCommand.ExtrudeWidthParameter.PercentValue;
						val /= unitHeading;
						double percent = (double)WorkingCommand.ExtrudeWidthParameter.PercentValue + val;
						if (percent < 95.0 && percent >= 5)
						{
							WorkingCommand.ExtrudeWidthParameter = new Percent(WorkingCommand.ExtrudeWidthParameter.PercentValue + val);
						}
						else if (percent < 5)
						{
							WorkingCommand.ExtrudeWidthParameter = new Percent(5.0);
						}
						else if (percent > 95.0)
						{
							WorkingCommand.ExtrudeWidthParameter = new Percent(95.0);
						}
						GeomObject.Invalidate(ValidationTypes.All);
						GeomObject.Invalidate(ValidationTypes.AllGraphics);
						UpdateCommandIfInvalid();
					}
					return WorkingCommand.ExtrudeWidthParameter.PercentValue;
				}
				finally
				{
					TurnOffGizmoSnapInPropChange = false;
				}
			}
			/// <summary>
			/// Runs the NormalPush vertex-move computation with distance 1 over the faces on both
			/// sides of the edge, then sums, for each end vertex, the vector of the first moved
			/// edge that starts there, and returns the unit result.
			/// </summary>
			public IwVector3d ComputeAvgMovementNormalOfEdgeVerts(IwPolyEdge edge)
			{
				IwTGroups<IwPolyFace> fGroup = new IwTGroups<IwPolyFace>();
				fGroup.NewGroup(); //1 group only for now
				fGroup.AddObjectToCurrentGroup(edge.PolyFace);
				// A boundary edge without a radial adds only its own face.
				if (edge.Radial != null) { fGroup.AddObjectToCurrentGroup(edge.Radial.PolyFace); }

				IwVertexMovementDescription vMove = new IwVertexMovementDescription(IwMovementType.NormalPush);
				vMove.FirstMovementDistance = 1.0;
				vMove.MagnitudeType = WorkingCommand.ExtrudeEdgeType;
				Dictionary<IwPolyEdge, IwVector3d> vecs1 = new Dictionary<IwPolyEdge, IwVector3d>();
				SubCommands.IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(fGroup, vMove, vecs1,null);

				IwTArray <IwPolyVertex> verts = new IwTArray<IwPolyVertex>(); ;
				verts.Add(edge.StartVertex); verts.Add(edge.EndVertex);
				IwVector3d avgAvgNorm = new IwVector3d();
				Dictionary<IwPolyEdge, IwVector3d> edgeVertexVecs = new Dictionary<IwPolyEdge, IwVector3d>();
				for (int j = 0; j < verts.Size; ++j)
				{
					IwPolyVertex tV = verts[j];
					// The break keeps only the first matching edge per vertex, so at most two
					// vectors are summed.
					foreach (IwPolyEdge thisEdge in vecs1.Keys)
					{
						if (thisEdge.StartVertex == tV)
						{
							edgeVertexVecs.Add(thisEdge, vecs1[thisEdge]);
							avgAvgNorm += edgeVertexVecs[thisEdge];
							break;
						}
					}
				}
				// A near-zero sum triggers the assertion before Unitize is attempted.
				if (avgAvgNorm.LengthSquared() < IwMath.ZeroTolerance)
				{
					IwAssert.Fails();
				}
				avgAvgNorm.Unitize();
				return avgAvgNorm;
			}
		}
	}
}
