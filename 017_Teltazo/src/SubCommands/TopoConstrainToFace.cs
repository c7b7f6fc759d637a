/*
 * Binds the selected faces, edges or vertices of the control mesh to faces of the executive's
 * constraint brep, then unconstrains and snaps the selected vertices. ExecuteInternal reads the
 * selection through GetFaceedgesVerticesFromCurrentSelection. It finds the nearest brep face for
 * each element with GetClosestSurfaceBrepConstraint and groups elements under one
 * BrepConstraintAttribute per brep face. Each group is applied by attribute-setting operations
 * that run at once and are kept in the three persisted arrays, next to the unconstrain and move
 * operations. UndoInternal reverses these stored operations and Dispose releases them, so both
 * rely on the fields ExecuteInternal filled.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SubCommands
{
	[PersistedContract("psiw.subcommands.topoconstraintoface", 1)]
	[Serializable]
	public class TopoConstrainToFace : SubDCommand
	{
		/// <summary>
		/// Move operation created by SnapVerticesToReference at the end of ExecuteInternal;
		/// UndoInternal reverts it first.
		/// </summary>
		[PersistedField(1)]
		protected IwMoveVerticesPMO m_moveVertsPMO;
		/// <summary>
		/// Unconstrain operation run over the selected vertices just before the snap; UndoInternal
		/// reverts it second.
		/// </summary>
		[PersistedField(2)]
		protected IwUnConstrainFromReferenceMeshPMO m_removeReferenceConstraintCMD;
		/// <summary>
		/// Attribute-setting operations, one per constraint group (one per vertex in the vertex
		/// branch). The three arrays stay null until the matching property below first creates
		/// them.
		/// </summary>
		[PersistedField(3)]
		private IwTArray<IwUndoableOperation> m_setFacesAttributesPMO;
		[PersistedField(4)]
		private IwTArray<IwUndoableOperation> m_setEdgesAttributesPMO;
		[PersistedField(5)]
		private IwTArray<IwUndoableOperation> m_setVerticesAttributesPMO;

		/// <summary>
		/// Creates the array on first read, so ExecuteInternal can add to it without a null check.
		/// Dispose and UndoInternal read the fields directly and skip arrays that were never
		/// created.
		/// </summary>
		protected IwTArray<IwUndoableOperation> SetFacesAttributesPMO
		{
			get
			{
				if (m_setFacesAttributesPMO == null)
				{
					m_setFacesAttributesPMO = new IwTArray<IwUndoableOperation>();
				}
				return m_setFacesAttributesPMO;
			}
		}

		protected IwTArray<IwUndoableOperation> SetEdgesAttributesPMO
		{
			get
			{
				if (m_setEdgesAttributesPMO == null)
				{
					m_setEdgesAttributesPMO = new IwTArray<IwUndoableOperation>();
				}
				return m_setEdgesAttributesPMO;
			}
		}

		protected IwTArray<IwUndoableOperation> SetVerticesAttributesPMO
		{
			get
			{
				if (m_setVerticesAttributesPMO == null)
				{
					m_setVerticesAttributesPMO = new IwTArray<IwUndoableOperation>();
				}
				return m_setVerticesAttributesPMO;
			}
		}

		public TopoConstrainToFace(SubDExecutive executive) : base(executive)
		{
		}

		/// <summary>
		/// Disposes every stored operation, including the elements held in each array, before
		/// handing over to the base class, and only while the base does not report itself disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!base.IsDisposed)
			{
				if (disposing)
				{
					if (m_moveVertsPMO != null) { m_moveVertsPMO.Dispose(); }
					if (m_setFacesAttributesPMO != null)
					{
						m_setFacesAttributesPMO.DisposeContents();
						m_setFacesAttributesPMO.Dispose();
					}
					if (m_setEdgesAttributesPMO != null)
					{
						m_setEdgesAttributesPMO.DisposeContents();
						m_setEdgesAttributesPMO.Dispose();
					}
					if (m_setVerticesAttributesPMO != null)
					{
						m_setVerticesAttributesPMO.DisposeContents();
						m_setVerticesAttributesPMO.Dispose();
					}
					if (m_removeReferenceConstraintCMD != null) { m_removeReferenceConstraintCMD.Dispose(); }
				}
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Appends to the same array the radial partner of each edge that was in it on entry,
		/// skipping null partners and ones already present. The loop bound is the entry size, so
		/// appended partners are not themselves expanded. Example: [a, b] with a.Radial = c and
		/// b.Radial = a becomes [a, b, c].
		/// </summary>
		private static void CollectRadialEdges(IwTArray<IwPolyEdge> edges)
		{
			HashSet<IwPolyEdge> edgeSet = new();
			int storedEs = edges.Size;
			for (int i = 0; i < storedEs; ++i)
			{
				IwPolyEdge e = edges[i];
				if (!edgeSet.Contains(e))
				{
					edgeSet.Add(e);
				}
			}
			for (int i = 0; i < storedEs; ++i)
			{
				IwPolyEdge re = edges[i].Radial;
				if (re != null && !edgeSet.Contains(re))
				{
					edgeSet.Add(re);
					edges.Add(re);
				}
			}
		}

		/// <summary>
		/// Gets the vertices, edges and faces in the currentSelection.
		/// The faces, edges and vertices will be reset before returning the values.
		/// The edges and vertices belong to the faces if any.
		/// </summary>
		/// <param name="currentSelection">The current selction.</param>
		/// <param name="selFaces">The array of faces that filled.</param>
		/// <param name="selEdges">The array of edges that filled.</param>
		/// <param name="selVerts">The array of vertices that filled.</param>
		/// <returns>The true if the currentSelection have a vertex,edge or a face selected, will return false if no geometry is selected.</returns>
		public static bool GetFaceedgesVerticesFromCurrentSelection(AbstractPolySelection currentSelection, IwTArray<IwPolyFace> selFaces, IwTArray<IwPolyEdge> selEdges, IwTArray<IwPolyVertex> selVerts)
		{
			bool hadGeometrySelected = false;
			// Clears the caller's arrays so results from an earlier call never mix in.
			selFaces.ReSet();
			selEdges.ReSet();
			selVerts.ReSet();
			if (currentSelection is PolyFaceSelection)
			{
				PolyFaceSelection fSel = currentSelection as PolyFaceSelection;
				selFaces.Append(fSel.GetSelectedFaces());
				selEdges.Append(fSel.GetPolyEdges());
				TopoConstrainToFace.CollectRadialEdges(selEdges);
				selVerts.Append(fSel.GetPolyVertices());
			}
			else if (currentSelection is PolyEdgeSelection)
			{
				PolyEdgeSelection eSel = currentSelection as PolyEdgeSelection;
				selEdges.Append(eSel.GetSelectedEdges(false));
				// Radial partners join the edge list, so in ExecuteInternal each one is placed in
				// a group by its own evaluated point.
				TopoConstrainToFace.CollectRadialEdges(selEdges);
				selVerts.Append(eSel.GetPolyVertices());
			}
			else if (currentSelection is PolyVertexSelection)
			{
				PolyVertexSelection vSel = currentSelection as PolyVertexSelection;
				selVerts.Append(vSel.GetSelectedVertices());
			}
			// Any other selection type leaves all three arrays empty, and the method returns
			// false.
			if (selFaces.Size > 0 || selEdges.Size > 0 || selVerts.Size > 0)
			{
				hadGeometrySelected = true;
			}
			return hadGeometrySelected;
		}

		/// <summary>
		/// Keys each vertex by its EdgeList with a zero offset, runs the move operation on the
		/// control mesh, and then lets the executive snap the same vertices. The operation is
		/// handed back so the caller can undo it. Dictionary.Add throws if two vertices give the
		/// same EdgeList or if an EdgeList is null.
		/// </summary>
		public static void SnapVerticesToReference(IwTArray<IwPolyVertex> vertices, SubDExecutive inputSubDExec, out IwMoveVerticesPMO newMoveVertPMO)
		{
			Dictionary<IwPolyEdge, IwVector3d> vSelect = new();
			for (int i = 0; i < vertices.Size; ++i)
			{
				IwPolyVertex v = vertices[i];
				vSelect.Add(v.EdgeList, new IwVector3d(0, 0, 0));
			}
			newMoveVertPMO = new IwMoveVerticesPMO(vSelect, false);
			newMoveVertPMO.ExecuteCommand(inputSubDExec.ControlMesh);
			inputSubDExec.SnapVerticesToReferenceOrSymmetryPlane(vSelect);
		}

		/// <summary>
		/// Returns the already created constraint whose SurfaceFaceID matches the brep face chosen
		/// for pnt, or null when none exists yet. closestFaceID receives that face's UniqueId so
		/// the caller can create the missing constraint. The chosen surface is the one with the
		/// smallest value ClosestPoint writes to param_u.
		/// </summary>
		private BrepConstraintAttribute GetClosestSurfaceBrepConstraint(IwVector3d pnt, IwBrep constraintBrep, IwTArray<BrepConstraintAttribute> constraints, out int closestFaceID)
		{
			closestFaceID = 0;
			IwVector3d pnt3D = pnt;
			IwTArray<IwSurface> closestSurfaces = new();
			constraintBrep.GetSurfaces(closestSurfaces);
			//find surface from surfaces list
			IwSurface srf = null;
			double minDist = double.MaxValue;
			foreach (IwSurface s in closestSurfaces)
			{
				double param_u;
				bool rev_v;
				IwVector2d testUV;
				s.ClosestPoint(pnt3D, out rev_v, out param_u, out testUV);

				if (param_u < minDist)
				{
					minDist = param_u;
					srf = s;
				}
			}

			// A brep with no surfaces leaves srf null and closestFaceID at 0, which the caller
			// treats as no face to bind to.
			if (srf == null)
			{
				IwAssert.Fails();
				return null;
			}
			IwFace face = srf.SurfaceOwner as IwFace;
			closestFaceID = face.UniqueId;

			for (int i = 0, storedBCs = constraints.Size; i < storedBCs; ++i)
			{
				BrepConstraintAttribute bc = constraints[i];

				// Only face-level constraints match: those with neither a vertex id nor an edge id
				// set.
				if (bc.PointVertexID == 0 && bc.CurveEdgeID == 0 && bc.SurfaceFaceID == closestFaceID)
				{
					return bc;
				}
			}
			return null;
		}

		/// <summary>
		/// Find all the unique vertices from the edges
		/// </summary>
		/// <param name="edges"></param>
		/// <param name="uniqueVerts"></param>
		private void GetUniqueVerticesFromEdgeGroup(IwTArray<IwPolyEdge> edges, IwTArray<IwPolyVertex> uniqueVerts)
		{
			// Collects the start and end vertices of each edge in first-seen order. The set drops
			// duplicates, and vertices carrying attribute 325 are left out.
			uniqueVerts.ReSet();

			IwTArray<IwPolyVertex> vtemp = new();
			HashSet<IwPolyVertex> vset = new HashSet<IwPolyVertex>();
			int edges_num = edges.Size;
			for (int i = 0; i < edges_num; ++i)
			{
				IwPolyEdge e = edges[i];
				vtemp.ReSet();
				vtemp.Add(e.StartVertex);
				vtemp.Add(e.EndVertex);

				int storedVs = vtemp.Size;
				for (int j = 0; j < storedVs; ++j)
				{
					IwPolyVertex v = vtemp[j];

					if (!vset.Contains(v))
					{
						if (v.FindAttribute(325) == null)
						{
							vset.Add(v);
							uniqueVerts.Add(v);
						}
					}
				}
			}
		}

		/// <summary>
		/// Get all the unique edges and vertices from the faces
		/// </summary>
		/// <param name="faces"></param>
		/// <param name="uniqueEs"></param>
		/// <param name="uniqueVerts"></param>
		private void GetUniqueEdgesVerticesFromFaceGroup(IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> uniqueEs, IwTArray<IwPolyVertex> uniqueVerts)
		{
			// Gathers edges and vertices in first-seen order across all faces, skipping elements
			// with attribute 325. Each accepted edge brings its radial partner along. Example: two
			// faces sharing edge e whose radial is r yield e and r once each.
			uniqueEs.ReSet();
			uniqueVerts.ReSet();

			IwTArray<IwPolyEdge> etemp = new();
			IwTArray<IwPolyVertex> vtemp = new();

			HashSet<IwPolyEdge> eset = new HashSet<IwPolyEdge>();
			HashSet<IwPolyVertex> vset = new HashSet<IwPolyVertex>();
			int face_num = faces.Size;
			for (int i = 0; i < face_num; ++i)
			{
				IwPolyFace f = faces[i];

				f.GetPolyEdges(etemp);
				int storedEs = etemp.Size;
				for (int j = 0; j < storedEs; ++j)
				{
					IwPolyEdge e = etemp[j];

					if (!eset.Contains(e))
					{
						if (e.FindAttribute(325) == null)
						{
							eset.Add(e);
							uniqueEs.Add(e);
							// The radial partner is added without its own attribute 325 check.
							IwPolyEdge re = e.Radial;
							if (re != null)
							{
								if (!eset.Contains(re))
								{
									eset.Add(re);
									uniqueEs.Add(re);
								}
							}
						}
					}
				}

				f.GetPolyVertices(vtemp);
				int storedVs = vtemp.Size;
				for (int j = 0; j < storedVs; ++j)
				{
					IwPolyVertex v = vtemp[j];

					if (!vset.Contains(v))
					{
						if (v.FindAttribute(325) == null)
						{
							vset.Add(v);
							uniqueVerts.Add(v);
						}
					}
				}
			}
		}

		/// <summary>
		/// Execute Constrain to Face
		/// </summary>
		/// <returns></returns>
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Resets the brep constraint tweaker and invalidates cached state before any
			// constraint is added.
			SubDExec.BrepConstraintTweakerReset();
			SubDExec.Invalidate(ValidationTypes.None);
			SubDExec.Invalidate(ValidationTypes.Geometry);
			// Vertex list taken from the raw selection. It is used at the end for unconstraining
			// and snapping, apart from the grouping below.
			IwTArray<IwPolyVertex> vgrps = SubDExec.CurrentSelection.GetPolyVertices();

			// Without a constraint brep there are no faces to bind to, so the command stops here.
			if (SubDExec.ConstraintBrep == null)
			{
				IwAssert.Fails();
				return new GeomCommandExecutionResult(GeomOperationTypes.Error);
			}
			IwTArray<IwPolyFace> fgrps = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyEdge> egrps = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyVertex> vgrps2 = new IwTArray<IwPolyVertex>();
			bool hadGeometrySelected = GetFaceedgesVerticesFromCurrentSelection(SubDExec.CurrentSelection, fgrps, egrps, vgrps2);
			BrepConstraintAttribute constraint_attrib = null;
			if (hadGeometrySelected == true)
			{
				// Each selected element binds to the reference face closest to it, and elements
				// sharing a face group under one constraint attribute.
				int surface_face_id = 1;
				// Shared by each element's lookup, so elements closest to the same brep face reuse
				// one attribute. Example: three faces nearest brep face 7 create an attribute with
				// SurfaceFaceID 7 on the first face and find it for the other two, giving one
				// group.
				IwTArray<BrepConstraintAttribute> createdConstraints = new();
				// Only one branch runs: a face selection is handled as faces, even though its
				// edges and vertices were also collected.
				if (fgrps.Size > 0)
				{
					var groupedfaces = new Dictionary<BrepConstraintAttribute, IwTArray<IwPolyFace>>();
					int storedFs = fgrps.Size;
					for (int i = 0; i < storedFs; ++i)
					{
						IwPolyFace f = fgrps[i];
						// The point picks the closest reference face for this element.
						IwVector3d pnt = f.GetPoint(true);
						constraint_attrib = GetClosestSurfaceBrepConstraint(pnt, SubDExec.ConstraintBrep, createdConstraints, out surface_face_id);
						if (constraint_attrib == null && surface_face_id != 0)
						{
							constraint_attrib = new BrepConstraintAttribute(ConstraintType.ReferenceConstraintTo, OneOffConstraintType.None);
							constraint_attrib.SurfaceFaceID = surface_face_id;
							SubDExec.AddConstraint(constraint_attrib);
							createdConstraints.Add(constraint_attrib);
						}
						if (constraint_attrib == null) { IwAssert.Fails(); }
						if (constraint_attrib != null)
						{
							if (!groupedfaces.ContainsKey(constraint_attrib))
							{
								groupedfaces.Add(constraint_attrib, new IwTArray<IwPolyFace>());
							}
							groupedfaces[constraint_attrib].Add(f);
						}
					}
					// For each group, sets the attribute on its faces, on their edges with radial
					// partners, and on their vertices. Each operation runs immediately and is
					// stored for undo.
					foreach (BrepConstraintAttribute groupAttrib in groupedfaces.Keys)
					{
						constraint_attrib = groupAttrib;
						IwTArray<IwPolyEdge> uniqueEs = new();
						IwTArray<IwPolyVertex> uniqueVerts = new();

						IwTArray<IwPolyFace> faces = groupedfaces[constraint_attrib];
						GetUniqueEdgesVerticesFromFaceGroup(faces, uniqueEs, uniqueVerts);

						if (faces.Size > 0)
						{
							IwSetFacesAttributePMO setFaceAttr = new IwSetFacesAttributePMO(faces, constraint_attrib);
							setFaceAttr.ExecuteCommand(SubDExec.ControlMesh);
							SetFacesAttributesPMO.Add(setFaceAttr);
						}
						if (uniqueEs.Size > 0)
						{
							IwSetEdgesAttributePMO setEdgeAttr = new IwSetEdgesAttributePMO(uniqueEs, constraint_attrib, false);
							setEdgeAttr.ExecuteCommand(SubDExec.ControlMesh);
							SetEdgesAttributesPMO.Add(setEdgeAttr);
						}
						if (uniqueVerts.Size > 0)
						{
							IwSetVerticesAttributePMO setVertAttr = new IwSetVerticesAttributePMO(uniqueVerts, constraint_attrib, false);
							setVertAttr.ExecuteCommand(SubDExec.ControlMesh);
							SetVerticesAttributesPMO.Add(setVertAttr);
						}
					}
				}
				else if (egrps.Size > 0)
				{
					// Groups the selected edges, including radial partners added by
					// CollectRadialEdges, by the brep face nearest the point each edge's Evaluate
					// returns at 0.5.
					var groupededges = new Dictionary<BrepConstraintAttribute, IwTArray<IwPolyEdge>>();
					int storedEs = egrps.Size;
					for (int i = 0; i < storedEs; ++i)
					{
						IwPolyEdge e = egrps[i];
						// The point picks the closest reference face for this element.
						IwVector3d pnt = e.Evaluate(0.5);
						constraint_attrib = GetClosestSurfaceBrepConstraint(pnt, SubDExec.ConstraintBrep, createdConstraints, out surface_face_id);
						if (constraint_attrib == null && surface_face_id != 0)
						{

							constraint_attrib = new BrepConstraintAttribute(ConstraintType.ReferenceConstraintTo, OneOffConstraintType.None);
							constraint_attrib.SurfaceFaceID = surface_face_id;
							SubDExec.AddConstraint(constraint_attrib);
							createdConstraints.Add(constraint_attrib);
						}
						if (constraint_attrib != null)
						{
							if (!groupededges.ContainsKey(constraint_attrib))
							{
								groupededges.Add(constraint_attrib, new IwTArray<IwPolyEdge>());
							}
							groupededges[constraint_attrib].Add(e);
						}
					}
					foreach (BrepConstraintAttribute groupAttrib in groupededges.Keys)
					{
						constraint_attrib = groupAttrib;
						IwTArray<IwPolyVertex> uniqueVerts = new();

						IwTArray<IwPolyEdge> edges = groupededges[constraint_attrib];
						// The vertices come from the grouped edges themselves, again skipping
						// attribute 325.
						GetUniqueVerticesFromEdgeGroup(edges, uniqueVerts);

						if (edges.Size > 0)
						{
							IwSetEdgesAttributePMO setEdgeAttr = new IwSetEdgesAttributePMO(edges, constraint_attrib, true);
							setEdgeAttr.ExecuteCommand(SubDExec.ControlMesh);
							SetEdgesAttributesPMO.Add(setEdgeAttr);
						}
						if (uniqueVerts.Size > 0)
						{
							IwSetVerticesAttributePMO setVertAttr = new IwSetVerticesAttributePMO(uniqueVerts, constraint_attrib, false);
							setVertAttr.ExecuteCommand(SubDExec.ControlMesh);
							SetVerticesAttributesPMO.Add(setVertAttr);
						}
					}
				}
				else if (vgrps2.Size > 0)
				{
					// Vertices are not grouped: each gets its own attribute-setting operation over
					// a single-element array.
					for (int i = 0; i < vgrps2.Size; i++)
					{
						constraint_attrib = GetClosestSurfaceBrepConstraint(vgrps2[i].Point, SubDExec.ConstraintBrep, createdConstraints, out surface_face_id);
						if (constraint_attrib == null && surface_face_id != 0)
						{
							constraint_attrib = new BrepConstraintAttribute(ConstraintType.ReferenceConstraintTo, OneOffConstraintType.None);
							constraint_attrib.SurfaceFaceID = surface_face_id;
							SubDExec.AddConstraint(constraint_attrib);
							createdConstraints.Add(constraint_attrib);
						}

						IwTArray<IwPolyVertex> vertex = new IwTArray<IwPolyVertex>();
						vertex.Add(vgrps2[i]);
						IwSetVerticesAttributePMO setVertAttr = new IwSetVerticesAttributePMO(vertex, constraint_attrib, true);
						setVertAttr.ExecuteCommand(SubDExec.ControlMesh);
						SetVerticesAttributesPMO.Add(setVertAttr);
					}
				}
				// Runs after all attributes are set, over the raw selection vertices captured
				// earlier, and then snaps those vertices. Both operations are kept for
				// UndoInternal.
				m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(vgrps);
				m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);
				IwMoveVerticesPMO newMoveVertPMO;
				SnapVerticesToReference(vgrps, SubDExec, out newMoveVertPMO);
				m_moveVertsPMO = newMoveVertPMO;
			}
			return new GeomCommandExecutionResult(GeomOperationTypes.Error);
		}

		/// <summary>
		/// Undo any executed operations
		/// </summary>
		/// <param name="change"></param>
		/// <returns>Operation types that have executed</returns>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// Reverts in the opposite order to ExecuteInternal: the snap first, then the
			// unconstrain, then the attribute operations.
			if (m_moveVertsPMO != null) { m_moveVertsPMO.Undo(SubDExec.ControlMesh); }
			if (m_removeReferenceConstraintCMD != null) { m_removeReferenceConstraintCMD.Undo(SubDExec.ControlMesh); }
			// Each array holds only the operation type its name gives, which the casts below rely
			// on.
			if (m_setFacesAttributesPMO != null)
			{
				foreach (IwUndoableOperation setAttr in m_setFacesAttributesPMO)
				{
					((IwSetFacesAttributePMO)setAttr).Undo(SubDExec.ControlMesh);
				}
			}
			if (m_setEdgesAttributesPMO != null)
			{
				foreach (IwUndoableOperation setAttr in m_setEdgesAttributesPMO)
				{
					((IwSetEdgesAttributePMO)setAttr).Undo(SubDExec.ControlMesh);
				}
			}
			if (m_setVerticesAttributesPMO != null)
			{
				foreach (IwUndoableOperation setAttr in m_setVerticesAttributesPMO)
				{
					((IwSetVerticesAttributePMO)setAttr).Undo(SubDExec.ControlMesh);
				}
			}
			// Resets the tweaker again once the mesh is restored, as ExecuteInternal did before
			// changing it.
			SubDExec.BrepConstraintTweakerReset();
			return GeomOperationTypes.Topology | GeomOperationTypes.Geometry;
		}

		public override string GetName()
		{
			return "To Faces";
		}
	}
}
