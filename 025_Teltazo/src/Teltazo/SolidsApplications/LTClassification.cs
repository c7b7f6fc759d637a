using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System.Linq;

namespace Teltazo.SolidsApplications
{
	/// <summary>
	/// Records where a mesh point lies on the solid: on a face (Parameters holds u,v), on an edge
	/// (only Parameters.x is used) or on a vertex, plus its distance from that entity.
	/// </summary>
	class LTClassification
	{
		/*******************************************************************************************
		* PROPERTIES
		*******************************************************************************************/
		internal IwBrepEntityType EntityType { get; set; }
		internal IwTopology Entity { get; set; }
		internal IwVector2d Parameters { get; set; }
		internal double Distance { get; set; }
		internal IwContinuityType EdgeCrossingContinuity { get; set; }
		internal LTClassification NearThisEdge { get; set; }		// if the vertex is near an edge on a way that makes it "ungeneratable" then we indicate the edge

		/*******************************************************************************************
		* CONSTRUCTORS
		*******************************************************************************************/
		internal LTClassification()
		{
			this.Entity = null;
			this.EntityType = IwBrepEntityType.None;
			this.Parameters = new IwVector2d(0.0, 0.0);
			this.Distance = 0.0;
			this.EdgeCrossingContinuity = IwContinuityType.C0;
			this.NearThisEdge = null;
		}

		/*******************************************************************************************
		* METHODS
		*******************************************************************************************/
		internal void ComputeEdgeCrossingContinuity()
		{
			// C1 is the default, and it is raised to G1 only when the edge passes the G1 check
			// with the tolerances 0.01 and 20.
			this.EdgeCrossingContinuity = IwContinuityType.C1;
			IwEdge iwEdge = Entity as IwEdge;
			if (iwEdge == null)
			{
				IwAssert.Fails("ComputeEdgeCrossingContinuity");
			}
			// Entity must be an edge here; the assert does not stop execution, so a null edge
			// would throw on this call.
			if (iwEdge.IsG1ContinuityEdge(0.01, 20))
			{
				this.EdgeCrossingContinuity = IwContinuityType.G1;
			}
		}

		/// <summary>
		/// The result depends on EntityType rather than on the runtime type of Entity, so the two
		/// must agree or the cast yields null.
		/// </summary>
		internal IwVector3d EvaluatePoint()
		{
			if (this.EntityType == IwBrepEntityType.Vertex)
			{
				IwVertex iwVertex = Entity as IwVertex;
				return iwVertex.Point;
			}

			IwVector3d pnt;
			if (this.EntityType == IwBrepEntityType.Edge)
			{
				IwEdge iwEdge = Entity as IwEdge;
				iwEdge.Curve.EvaluatePoint(Parameters.x, out pnt);
				return pnt;
			}

			IwVector3d pnt2;
			if (this.EntityType == IwBrepEntityType.Face)
			{
				IwFace iwFace = Entity as IwFace;
				iwFace.Surface.EvaluatePoint(Parameters, out pnt2);
				return pnt2;
			}
			// This is reached only for None or any other type that is not vertex, edge or face.
			IwAssert.Fails();
			return IwVector3d.Zero;
		}

		/*******************************************************************************************
		* METHODS
		*******************************************************************************************/
		internal IwVector3d EvaluateOutwardFaceNormal(out bool onCreasedEdge)
		{
			onCreasedEdge = false;
			// if the this EntityType == face then find the normal of the face
			IwVector3d du, vOut;
			if (this.EntityType == IwBrepEntityType.Face)
			{
				IwFace iwFace = Entity as IwFace;
				iwFace.Surface.EvaluateNormal(Parameters, true, true, out du, out vOut);
				// Normals from solid regions are flipped so that the result points away from the
				// material, matching the void-only rule in ComputeEdgeNormalAtParameter.
				if (!iwFace.UpwardFaceuse.Shell.Region.IsVoidRegion)
				{
					vOut = -vOut;
				}
				return vOut;
			}

			// if the this EntityType == edge then find the normal of the sheets
			if (this.EntityType == IwBrepEntityType.Edge)
			{
				// find the normal by averaging the normals from both trim curves
				double parameter = this.Parameters.x;
				IwEdge iwEdge = Entity as IwEdge;
				return ComputeEdgeNormalAtParameter(iwEdge, parameter);
			}

			// if the this EntityType == vertex then find the normal by averaging the normals of the sheets of its edges
			if (this.EntityType == IwBrepEntityType.Vertex)
			{
				// Sums the edge normals at this vertex and unitizes the sum. If no edge finds a
				// closest point, the zero vector is unitized.
				IwVertex iwVertex = Entity as IwVertex;
				IwTArray<IwEdge> edges = iwVertex.GetEdges();
				IwVector3d point = iwVertex.Point;
				IwVector3d vector = IwVector3d.Zero;
				foreach (IwEdge item in edges)
				{
					item.ClosestPoint(point, out var found, out var tOnEdge, out var _);
					if (found)
					{
						vector += this.ComputeEdgeNormalAtParameter(item, tOnEdge);
					}
				}
				vector.Unitize();
				return vector;
			}
			return IwVector3d.Zero;
		}

		/// <summary>
		/// Only edgeuses whose faceuse lies in a void region count. With one such normal it is
		/// returned as is, with two their unit bisector is returned, and zero or three or more give
		/// the zero vector.
		/// </summary>
		internal IwVector3d ComputeEdgeNormalAtParameter(IwEdge edge, double parameter)
		{
			IwTArray<IwEdgeuse> edgeUses = new IwTArray<IwEdgeuse>();
			edge.GetEdgeuses(edgeUses);

			IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();

			IwVector2d uv;
			IwVector3d du, vOut;
			foreach (IwEdgeuse edgeUse in edgeUses)
			{
				// only include void sheets
				if (!edgeUse.Faceuse.Shell.Region.IsVoidRegion)
				{
					continue;
				}

				// This assumes the trim curve shares the edge curve's parameter range, since the
				// edge parameter is used directly on the UV curve.
				edgeUse.UVTrimCurve.EvaluatePoint2d(parameter, out uv);
				// the normal should point away from the active sheet	
				edgeUse.Faceuse.Face.Surface.EvaluateNormal(uv, true, true, out du, out vOut);
				normals.Add(vOut);
			}
			if (normals.Size == 1)
			{
				return normals[0];
			}

			// The angle computed on the next line is discarded; if the two normals are opposite,
			// their sum is near zero.
			if (normals.Size == 2)
			{
				_ = normals[0].AngleBetweenInDegrees(normals[1]);
				IwVector3d iwVector3d = normals[0] + normals[1];
				iwVector3d.Unitize();
				return iwVector3d;
			}

			return IwVector3d.Zero;
		}

		/// <summary>
		/// Only edge classifications yield a tangent; vertex and face classifications return false
		/// with zero outputs.
		/// </summary>
		internal bool CanEvaluate1st(out IwVector3d pnt, out IwVector3d tan)
		{
			// can only evaluate bounded curves and then it fails if it is a point
			if (this.EntityType == IwBrepEntityType.Edge)
			{
				IwEdge iwEdge = Entity as IwEdge;
				iwEdge.Curve.Evaluate1st(Parameters.x, true, out pnt, out tan);
				return true;
			}

			pnt = IwVector3d.Zero;
			tan = IwVector3d.Zero;
			return false;
		}
	}
}
