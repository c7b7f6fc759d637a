using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Tessellation;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Base class for operations that edit the vertices of an image plane brep.
	/// </summary>
	[Serializable]
	public abstract class IwImagePlaneOperation : IDisposable
	{
	    protected IwImagePlaneOperation()
	    {
	        // Created here so MoveVertices can record entries without a null check.
	        this.MoveVerticesUndo = new IwTArray<KeyValuePair<Int32, IwVector3d>>();
	    }

		/// <summary>
		/// Abstract Object execution of Image Plane
		/// </summary>
		/// <param name="brep"> brep- </param>
		/// <returns>The error code.</returns>
		protected abstract IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep);

		/// <summary>
		/// Updates the image plane operation on the brep.
		/// </summary>
		/// <param name="brep"> brep- </param>
		/// <returns>The error code.</returns>
		public abstract IwModelerErrorCodes Update(IwBrep brep);

		/// <summary>
		/// Undo Enabled info
		/// </summary>
		public Boolean UndoDisabled { get; set; }

		/// <summary>
		/// Undo based on vertex
		/// </summary>
		protected internal IwTArray<KeyValuePair<Int32, IwVector3d>> MoveVerticesUndo { get; private set; }

		#region Dispose

		/// <summary>
		/// Dispose Object
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Dispose(true) already released the undo list, so finalization is suppressed.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Protected dispose method to do the dirty work.
		/// </summary>
		protected void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				// Only the undo list is released. The breps passed to the other methods are not
				// owned or disposed here.
				this.MoveVerticesUndo.Dispose();
			}
		}
		#endregion

		#region Command Support

		/// <summary>
		/// This method executes a new or newly edited command to produce a new result.
		/// </summary>
		/// <param name="brep">The brep to execute the command on.</param>
		/// <returns>The success of the execution.</returns>
		public IwModelerErrorCodes ExecuteCommand(IwBrep brep)
		{
			try
			{
				// Only IwException is caught; other exceptions propagate without any rollback.
				return this.ExecuteCommandInternal(brep);
			}
			catch (IwException)
			{
				// Moves recorded before the failure are rolled back and the plane is rebuilt
				// before UnknownError is returned.
				this.Undo(brep);
				return IwModelerErrorCodes.UnknownError;
			}
		}

		#endregion

		#region undo

		/// <summary>
		/// Undo vertex movement
		/// </summary>
		/// <param name="brep"> brep –</param>
		/// <returns>The error code.</returns>
		public virtual IwModelerErrorCodes UndoVertexMovement(IwBrep brep)
		{
			if (this.MoveVerticesUndo != null)
			{
				// Walks newest first, so a vertex moved twice ends at its oldest recorded point.
				// For example, moves A to B then B to C record A and B; restoring B and then A
				// leaves A.
				for (Int32 i = this.MoveVerticesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<Int32, IwVector3d> info = this.MoveVerticesUndo[i];
					IwVertex vertexToDelete = brep.GetVertexFromID(info.Key);
					// Recorded IDs that no longer resolve to a vertex in the brep are skipped.
					if (vertexToDelete != null)
						vertexToDelete.Point = info.Value;
				}

				// Cleared so a second undo does not restore the same positions again.
				this.MoveVerticesUndo.ReSet();
			}

			// Always returns Success. It does not rebuild the plane surface, edges or trims;
			// Update calls UpdateImagePlane afterwards.
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// virtual undo method
		/// </summary>
		/// <param name="brep"> brep-</param>
		/// <returns>The error code.</returns>
		public virtual IwModelerErrorCodes Undo(IwBrep brep)
		{
			if (this.MoveVerticesUndo != null)
			{
				for (Int32 i = this.MoveVerticesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<Int32, IwVector3d> info = this.MoveVerticesUndo[i];
					IwVertex vertexToDelete = brep.GetVertexFromID(info.Key);
					// Every recorded ID must still resolve to a vertex in the brep.
					vertexToDelete.Point = info.Value;
				}

				this.MoveVerticesUndo.ReSet();
			}

			// Unlike UndoVertexMovement, this also rebuilds the plane surface, edges and trim
			// curves.
			this.UpdateImagePlane(brep);

			return IwModelerErrorCodes.Success;
		}
		#endregion

		/// <summary>
		/// Move vertex based on dictionary based method
		/// </summary>
		/// <param name="vertexMovements"> Its a dictionary </param>
		/// <returns>The error code.</returns>
		public IwModelerErrorCodes MoveVertices(Dictionary<IwVertex, IwVector3d> vertexMovements)
		{
			// vertexMovements must not be null, since foreach over null throws.
			foreach (KeyValuePair<IwVertex, IwVector3d> pair in vertexMovements)
			{
				IwVertex vertex = pair.Key;

				// With UndoDisabled no positions are recorded, so Undo and Update cannot revert
				// these moves.
				if (!this.UndoDisabled)
				{
					// Records the position before the move, keyed by UniqueId, so undo looks the
					// vertex up again in whatever brep it receives.
					this.MoveVerticesUndo.Add(new KeyValuePair<Int32, IwVector3d>(vertex.UniqueId, vertex.Point));
				}
				// Values are offsets added to the current point, not target positions. For
				// example, (1,2,0) plus (0,1,0) gives (1,3,0).
				vertex.Point = pair.Value + vertex.Point;
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Compute vertex movement from here
		/// </summary>
		/// <param name="vertices"> It holds the vertices- one by one</param>
		/// <param name="transform">It sets axes points and converts points to meaning ful values</param>
		/// <returns>return dictionary</returns>
		public static Dictionary<IwVertex, IwVector3d> ComputeVertexMovementsFromTransform(IwTArray<IwVertex> vertices, IwAxis2Placement transform)
		{
			// Dictionary.Add throws if the same vertex appears twice in vertices.
			Dictionary<IwVertex, IwVector3d> vertexMovements = new Dictionary<IwVertex, IwVector3d>(vertices.Size);
			foreach (IwVertex v in vertices)
			{
				IwVector3d originalPoint = v.Point;
				// Stores the displacement (transformed minus original), which is the offset form
				// MoveVertices expects.
				IwVector3d transformedPoint = transform.TransformPoint(originalPoint) - originalPoint;
				vertexMovements.Add(v, transformedPoint);
			}

			return vertexMovements;
		}

		/// <summary>
		/// Image plane update method
		/// </summary>
		/// <param name="brep"> brep holds the information about bodies</param>
		protected void UpdateImagePlane(IwBrep brep)
		{
			// Requires the face with ID 1 to be the image plane face and its surface to be an
			// IwBSPlane.
			IwFace face = brep.GetFaceFromID(1);

			IwBSPlane oldBSplane = (face.Surface) as IwBSPlane;
			oldBSplane.SetFromNurbs(null);

			IwTArray<IwVertex> vertices = face.GetVertices();

			// The old parameter-space curves no longer match once the UV domain changes; new trim
			// curves are created at the end.
			face.RemoveParameterSpaceCurves();

			//Calculate new UVDomain based on new vertex positions
			IwExtent2d uvDomain = oldBSplane.NaturalUVDomain;
			IwVector2d uvPoint = new IwVector2d();
			foreach (IwVertex vertex in vertices)
			{
				//Find equivalent parametric locations for vertices on update plane
				oldBSplane.ProjectPointToUVDomain(vertex.Point, ref uvPoint);
				uvDomain.AddPoint2d(uvPoint);
			}

			// The domain is adjusted before MakeNurb rebuilds the surface, and the face receives
			// the same domain afterwards.
			oldBSplane.AdjustSTEPUVDomain(uvDomain);

			//Set update plane from conversion
			oldBSplane.MakeNurb();
			face.UVDomain = uvDomain;

			IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
			face.GetEdges(edges);
			foreach (IwEdge edge in edges)
			{
				IwEdgeuse edgeUse = edge.PrimaryEdgeuse;
				// The new segment runs from the primary edgeuse's vertex to its mate's vertex for
				// same sense, and the other way otherwise, so the curve keeps the edge's own
				// direction.
				if (edgeUse.Orientation == IwOrientationType.kIwSameSense)
				{
					IwBSplineCurve newCurve = null;
					// Each edge becomes a straight degree-3 segment between its current end
					// vertices.
					IwBSplineCurve.CreateLineSegment(3, edgeUse.Vertexuse.Vertex.Point, edgeUse.Mate.Vertexuse.Vertex.Point, ref newCurve);
				    edge.Replace3DCurve(newCurve);
				}
				else
				{
					IwBSplineCurve newCurve = null;
					IwBSplineCurve.CreateLineSegment(3, edgeUse.Mate.Vertexuse.Vertex.Point, edgeUse.Vertexuse.Vertex.Point, ref newCurve);
				    edge.Replace3DCurve(newCurve);
				}
			}

			//Update uv trim curves
			IwTrimmingTools.CreateUVTrimCurves(brep);
		}
	}

	[Serializable]
	public class IwMoveVerticesIPO : IwImagePlaneOperation
	{
		/// <summary>
		/// Not serialized, so a deserialized instance has a null dictionary.
		/// </summary>
		[NonSerialized]
		public Dictionary<IwVertex, IwVector3d> m_vertexMovements;

		/// <summary>
		/// Dictionary based execution
		/// </summary>
		/// <param name="vertexMovements">It is a dictionary</param>
		public IwMoveVerticesIPO(Dictionary<IwVertex, IwVector3d> vertexMovements)
		{
			// A null argument leaves m_vertexMovements null, which MoveVertices cannot iterate.
			if (vertexMovements != null)
			{
				// A copy, so later changes to the caller's dictionary do not affect this
				// operation. The vertex keys are still the same objects.
				this.m_vertexMovements = new Dictionary<IwVertex, IwVector3d>(vertexMovements);
			}
			else
				this.m_vertexMovements = null;
		}

		/// <summary>
		/// Image plane execution
		/// </summary>
		/// <param name="brep"> its holds the bodies information</param>
		/// <returns>it returns the model and its error where information of executed model</returns>
		protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
		{
			// Vertices are moved first, then the plane, edges and trims are rebuilt from their new
			// positions.
			this.MoveVertices(this.m_vertexMovements);
			this.UpdateImagePlane(brep);

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Reapplies the vertex movements and updates the image plane.
		/// </summary>
		/// <param name="brep"> brep-</param>
		/// <returns>The error code.</returns>
		public override IwModelerErrorCodes Update(IwBrep brep)
		{
			// Reverts the previous move first, so the offsets apply once from the original points
			// rather than stacking. For example, (1,2,0) with offset (0,1,0) stays at (1,3,0)
			// after Update instead of reaching (1,4,0). With UndoDisabled nothing is reverted and
			// each Update adds the offsets again.
			this.UndoVertexMovement(brep);
			this.MoveVertices(m_vertexMovements);
			this.UpdateImagePlane(brep);
			return IwModelerErrorCodes.Success;
		}
	}
}
