/*
 * Applies a change of the constraint Brep to a subdivision control mesh as an undoable command,
 * and reverts it. ExecuteInternal first reads each constrained vertex against the old Brep,
 * recording curve parameters and tangents. It also precomputes new positions for multi-surface or
 * offset-retaining vertices by pairing old face surfaces with the faces of NewConstraintBrep that
 * carry the same unique id. It then saves a serialized copy of the current Brep, passes the new
 * one to the UI callback, and strips attributes that no longer validate through the PMO objects.
 * Finally it snaps vertices onto their constraints, recording every move in VertexMoves.
 * UndoInternal reverses the PMOs, re-adds removed attributes, subtracts the recorded moves and
 * restores the saved Brep, leaving a Brep in NewConstraintBrep so a redo can run ExecuteInternal
 * again.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.IO;

namespace Teltazo.SubCommands
{
	[PersistedContract("psiw.subcommands.constraintbrepeditcmd", 1)]
	[Serializable]
	public class ConstraintBrepEditCmd : SubDCommand
	{
		/// <summary>
		/// When true, a vertex with no constraint attribute follows the face it lies nearest to,
		/// keeping its position relative to the old surface on the matching surface of the new
		/// Brep.
		/// </summary>
		[field: PersistedField(1)]
		public bool RetainOffset { get; set; }

		/// <summary>
		/// When true, those RetainOffset moves are scaled per vertex by one minus its distance to
		/// the Brep divided by the largest such distance, so the nearest vertices move fully and
		/// the farthest not at all.
		/// </summary>
		[field: PersistedField(2)]
		public bool FallOff { get; set; }

		/// <summary>
		/// Each removal PMO is created only when execute finds something to remove; UndoInternal
		/// undoes each non-null one against the control mesh, then disposes it and clears the
		/// field.
		/// </summary>
		[field: PersistedField(3)]
		private IwRemoveFacesAttributePMO RemoveFaceAttrubutePMO { get; set; }

		[field: PersistedField(4)]
		private IwRemoveEdgesAttributePMO RemoveEdgeAttributePMO { get; set; }

		[field: PersistedField(5)]
		private IwRemoveVerticesAttributePMO RemoveVertexAttributePMO { get; set; }

		[field: PersistedField(6)]
		private IwRemoveFacesAttributePMO RemoveFaceOverrideAttributePMO { get; set; }

		[field: PersistedField(7)]
		private IwRemoveEdgesAttributePMO RemoveEdgeOverrideAttributePMO { get; set; }

		[field: PersistedField(8)]
		private IwRemoveVerticesAttributePMO RemoveVertexOverrideAttributePMO { get; set; }

		/// <summary>
		/// Top-level Brep constraint attributes that failed validation after the Brep change and
		/// had a TagString; execute removes them from the mesh and undo adds them back.
		/// </summary>
		[field: PersistedField(9)]
		private IwTArray<BrepConstraintAttribute> RemovedTopLevelAttributes { get; set; }

		/// <summary>
		/// Filled by UndoInternal with attributes that are invalid against the restored Brep and
		/// whose only user is an IwPolyBrep; the next execute adds them back to the mesh before
		/// doing anything else.
		/// </summary>
		[field: PersistedField(10)]
		private IwTArray<BrepConstraintAttribute> TopLevelRemovedDuringExecute { get; set; }

		/// <summary>
		/// Displacement applied to each vertex, keyed by the vertex UniqueId; undo subtracts these,
		/// so each vertex may appear only once.
		/// </summary>
		[field: PersistedField(11)]
		private Dictionary<int, IwVector3d> VertexMoves { get; set; }

		/// <summary>
		/// The Brep that was current before execute, kept in serialized form so it persists with
		/// the command; only the SavedConstraintBrep setter writes it.
		/// </summary>
		[PersistedField(12)]
		private MemoryStream m_savedConstraintBrepStream;

		/// <summary>
		/// Not persisted: set before execute and cleared in ExecuteInternal's finally block, while
		/// UndoInternal sets it again for a redo.
		/// </summary>
		[NonSerialized]
		private IwBrep m_newConstraintBrep;

		public IwBrep NewConstraintBrep
		{
			get
			{
				return m_newConstraintBrep;
			}
			set
			{
				m_newConstraintBrep = value;
			}
		}

		/// <summary>
		/// Each read deserializes a new IwBrep from the start of the stream, so callers get a
		/// separate instance every time; null is returned when nothing is saved or the stream can
		/// no longer be read.
		/// </summary>
		public IwBrep SavedConstraintBrep
		{
			get
			{
				if (m_savedConstraintBrepStream == null)
				{
					return null;
				}
				if (m_savedConstraintBrepStream.CanRead)
				{
					m_savedConstraintBrepStream.Position = 0L;
					IwBrep.ReadFromMemoryStream(m_savedConstraintBrepStream, out IwBrep b);
					return b;
				}
				return null;
			}
			set
			{
				// Any earlier backup is released before a new one is written; assigning null just
				// clears the backup.
				if (m_savedConstraintBrepStream != null)
				{
					m_savedConstraintBrepStream.Dispose();
					m_savedConstraintBrepStream = null;
				}
				if (value == null)
				{
					return;
				}
				m_savedConstraintBrepStream = new MemoryStream();
				try
				{
					value.WriteToMemoryStream(out MemoryStream stream);
					m_savedConstraintBrepStream = stream;
					m_savedConstraintBrepStream.Flush();
					m_savedConstraintBrepStream.Position = 0L;
				}
				catch
				{
					// On a failed write the backup is dropped, so the getter returns null and undo
					// hands the UI a null Brep.
					IwAssert.Message("Unable to make undo backup for Brep");
					m_savedConstraintBrepStream.Dispose();
					m_savedConstraintBrepStream = null;
				}
			}
		}

		public ConstraintBrepEditCmd(SubDExecutive executive)
			: base(executive)
		{
		}

		/// <summary>
		/// Releases the serialized Brep only on explicit disposal; the IsDisposed check makes
		/// repeated calls do nothing more.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!base.IsDisposed)
			{
				if (disposing)
				{
					if (m_savedConstraintBrepStream != null)
					{
						m_savedConstraintBrepStream.Dispose();
					}
					m_savedConstraintBrepStream = null;
				}
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Points every Brep constraint attribute at the executive's current ConstraintBrep. When
		/// there is no Brep, it removes every such attribute from the mesh and disposes it.
		/// Multi-surface constraints are then prepared against that Brep. Execute calls this before
		/// and after the Brep swap, and undo calls it after restoring.
		/// </summary>
		protected void UpdateConstraintTargets()
		{
			IwTArray<BrepConstraintAttribute> allBrepConstraints = base.SubDExec.GetAllBrepConstraints();
			foreach (BrepConstraintAttribute item in allBrepConstraints)
			{
				item.ConstraintTarget = base.SubDExec.ConstraintBrep;
			}
			if (base.SubDExec.ConstraintBrep == null)
			{
				foreach (BrepConstraintAttribute item2 in allBrepConstraints)
				{
					base.SubDExec.ControlMesh.RemoveAttribute(item2);
					item2.Dispose();
				}
			}
			MultiSurfacesConstraintAttribute.PrepareBrepConstraints(base.SubDExec.ControlMesh, base.SubDExec.ConstraintBrep);
		}

		/// <summary>
		/// Finds the closest point of the brep to point and uses only the first solution. If that
		/// solution lies on a Brep vertex or edge, the first face reported around it is used.
		/// faceFound can still be null when that vertex or edge reports no face. On no solution it
		/// returns false with distance 0 and a null face.
		/// </summary>
		private bool CanDropPointToBrep(IwBrep brep, IwVector3d point, out double distance, out IwFace faceFound, IwSolutionArray solutions)
		{
			distance = 0.0;
			faceFound = null;
			IwTopologySolver.BrepPointSolve(brep, point, IwSolverOperationType.Minimize, IwSolutionRequestedType.All, brep.Tolerance, 1.7976931348623158E+307, null, solutions);
			if (solutions.Size == 0)
			{
				return false;
			}
			IwSolution iwSolution = solutions[0];
			IwVertex iwVertex = iwSolution.Objects[0] as IwVertex;
			IwEdge iwEdge = iwSolution.Objects[0] as IwEdge;
			IwFace iwFace = iwSolution.Objects[0] as IwFace;
			if (iwVertex != null)
			{
				IwTArray<IwFace> iwTArray = new IwTArray<IwFace>();
				iwVertex.GetFaces(iwTArray);
				if (iwTArray.Size > 0)
				{
					iwFace = iwTArray[0];
				}
			}
			if (iwEdge != null)
			{
				IwTArray<IwFace> iwTArray2 = new IwTArray<IwFace>();
				iwEdge.GetFaces(iwTArray2);
				if (iwTArray2.Size > 0)
				{
					iwFace = iwTArray2[0];
				}
			}
			faceFound = iwFace;
			// The distance is taken from the solution value of the first solution's start values.
			distance = iwSolution.StartValues.SolutionValue;
			return true;
		}

		/// <summary>
		/// Fills vertToNewPntMap with target positions for vertices that have no Brep constraint
		/// attribute. Such a vertex gets a position either by the RetainOffset relative move or
		/// from a placement updater. rbMultiSurfaceConstraint becomes true only when a relative
		/// move or an updater result is added; the unmoved entries added when no closest point is
		/// found do not set it. Always returns Success.
		/// </summary>
		private IwStatus GetUpdatePointsForMulitSurfaceConstraintVertices(IwTArray<IwPolyVertex> vertices, Dictionary<int, IwSurface> oldSurfaceIDToUpdateSurfaceMap, Dictionary<IwPolyVertex, IwVector3d> vertToNewPntMap, out bool rbMultiSurfaceConstraint)
		{
			rbMultiSurfaceConstraint = false;
			int size = vertices.Size;
			vertToNewPntMap.Clear();
			IwTArray<IwSurface> iwTArray = new IwTArray<IwSurface>();
			// Gathers the old Brep surface for each face id that has a counterpart in the new
			// Brep; an id absent from the current Brep only asserts and is skipped.
			foreach (KeyValuePair<int, IwSurface> item in oldSurfaceIDToUpdateSurfaceMap)
			{
				IwFace faceFromID = base.SubDExec.ConstraintBrep.GetFaceFromID(item.Key);
				if (faceFromID != null)
				{
					iwTArray.Add(faceFromID.Surface);
				}
				else
				{
					IwAssert.Fails();
				}
			}
			IwTArray<IwPolyVertex> iwTArray2 = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyVertex> iwTArray3 = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyVertex> iwTArray4 = new IwTArray<IwPolyVertex>();
			IwBrep iwBrep = null;
			IwBrep iwBrep2 = null;
			IwBrep iwBrep3 = null;
			IwSolutionArray iwSolutionArray = new IwSolutionArray(5);
			IwTArray<double> iwTArray5 = new IwTArray<double>();
			// FallOff weights: with distances 1, 3 and 4 the maximum is 4, giving weights 0.75,
			// 0.25 and 0. A vertex that cannot be dropped records 0 and so gets weight 1.
			if (FallOff)
			{
				double num = 0.0;
				for (int i = 0; i < size; i++)
				{
					IwPolyVertex iwPolyVertex = vertices[i];
					if (CanDropPointToBrep(base.SubDExec.ConstraintBrep, iwPolyVertex.Point, out double distance, out IwFace _, iwSolutionArray))
					{
						num = Math.Max(num, distance);
						iwTArray5.Add(distance);
					}
					else
					{
						iwTArray5.Add(0.0);
					}
				}
				for (int j = 0; j < iwTArray5.Size; j++)
				{
					iwTArray5[j] = 1.0 - iwTArray5[j] / num;
				}
			}
			for (int k = 0; k < size; k++)
			{
				IwPolyVertex iwPolyVertex2 = vertices[k];
				// Vertices carrying a Brep constraint attribute are left to ExecuteInternal's
				// snapping pass.
				if (iwPolyVertex2.FindAttribute(325) is BrepConstraintAttribute)
				{
					continue;
				}
				MultiSurfacesConstraintAttribute multiSurfacesConstraintAttribute = iwPolyVertex2.FindAttribute(328) as MultiSurfacesConstraintAttribute;
				// A vertex with no multi-surface attribute can only move through RetainOffset, and
				// only if its nearest face's id was paired with a new surface.
				if (multiSurfacesConstraintAttribute == null)
				{
					if (RetainOffset)
					{
						IwBrep constraintBrep = base.SubDExec.ConstraintBrep;
						if (constraintBrep != null)
						{
							if (CanDropPointToBrep(constraintBrep, iwPolyVertex2.Point, out double _, out IwFace faceFound, iwSolutionArray))
							{
								if (faceFound != null)
								{
									IwSurface surface = faceFound.Surface;
									if (oldSurfaceIDToUpdateSurfaceMap.ContainsKey(faceFound.UniqueId))
									{
										IwSurface surface2 = oldSurfaceIDToUpdateSurfaceMap[faceFound.UniqueId];
										IwVector3d pntNew = new IwVector3d();
										IwPlacementUpdater.GetRelativeDistancePointFromNewSurface(iwPolyVertex2.Point, surface, surface2, false, out pntNew);
										rbMultiSurfaceConstraint = true;
										// The move from the relative placement is scaled by this
										// vertex's FallOff weight, e.g. a 2-unit move with weight
										// 0.25 becomes 0.5 units.
										if (FallOff)
										{
											IwVector3d iwVector3d = pntNew - iwPolyVertex2.Point;
											iwVector3d *= iwTArray5[k];
											pntNew = iwPolyVertex2.Point + iwVector3d;
										}
										vertToNewPntMap.Add(iwPolyVertex2, pntNew);
									}
								}
							}
							else
							{
								// With no closest point the vertex maps to its own position, so
								// execute moves it by zero.
								vertToNewPntMap.Add(iwPolyVertex2, iwPolyVertex2.Point);
							}
						}
					}
					continue;
				}
				switch (multiSurfacesConstraintAttribute.MultiSrfConstraintType)
				{
				// Vertices are grouped by constraint kind; only the ConstraintTarget of the first
				// vertex seen in each group is passed to that group's updater factory.
				case MultiSurfacesConstraintType.OneSurfaceConstraint:
					iwTArray2.Add(iwPolyVertex2);
					if (iwBrep == null)
					{
						iwBrep = multiSurfacesConstraintAttribute.ConstraintTarget;
					}
					break;
				case MultiSurfacesConstraintType.TwoSurfacesConstraint:
					iwTArray3.Add(iwPolyVertex2);
					if (iwBrep2 == null)
					{
						iwBrep2 = multiSurfacesConstraintAttribute.ConstraintTarget;
					}
					break;
				case MultiSurfacesConstraintType.ParallelPlanesConstraint:
					iwTArray4.Add(iwPolyVertex2);
					if (iwBrep3 == null)
					{
						iwBrep3 = multiSurfacesConstraintAttribute.ConstraintTarget;
					}
					break;
				}
			}
			// Existing updaters are gathered first, then new ones are created per group against
			// the old surface list. Each vertex with a non-null updater then gets its new point
			// from the old-id-to-new-surface map.
			Dictionary<IwPolyVertex, IwPlacementUpdater> dictionary = new Dictionary<IwPolyVertex, IwPlacementUpdater>();
			IwTArray<IwPlacementUpdater> iwTArray6 = new IwTArray<IwPlacementUpdater>();
			IwPlacementUpdater.GetExistUpdatersFromVertexUpdaterMap(vertices, dictionary, iwTArray6);
			IwPlacementUpdater.CreateOneSurfaceUpdatersForVertices(iwTArray2, iwTArray, iwTArray6, iwBrep, dictionary);
			IwPlacementUpdater.CreateTwoSurfacesUpdatersForVertices(iwTArray3, iwTArray, iwTArray6, iwBrep2, dictionary);
			IwPlacementUpdater.CreateParallelPlanesUpdatersForVertices(iwTArray4, iwTArray, iwTArray6, iwBrep3, dictionary);
			for (int l = 0; l < size; l++)
			{
				IwPolyVertex iwPolyVertex3 = vertices[l];
				if (dictionary.ContainsKey(iwPolyVertex3) && dictionary[iwPolyVertex3] != null)
				{
					IwVector3d pntNew2 = new IwVector3d();
					dictionary[iwPolyVertex3].GetUpdatedPoint(oldSurfaceIDToUpdateSurfaceMap, iwPolyVertex3.Point, out pntNew2);
					vertToNewPntMap.Add(iwPolyVertex3, pntNew2);
					rbMultiSurfaceConstraint = true;
				}
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Runs the Brep change; the finally block clears NewConstraintBrep whether or not execute
		/// succeeds.
		/// </summary>
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			try
			{
				if (VertexMoves == null)
				{
					VertexMoves = new Dictionary<int, IwVector3d>();
				}
				IwTArray<IwPolyVertex> polyVertices = base.SubDExec.ControlMesh.GetPolyVertices();
				Dictionary<IwPolyVertex, IwVector2d> dictionary = new Dictionary<IwPolyVertex, IwVector2d>();
				Dictionary<IwPolyVertex, int> dictionary2 = new Dictionary<IwPolyVertex, int>();
				Dictionary<IwPolyVertex, double> dictionary3 = new Dictionary<IwPolyVertex, double>();
				Dictionary<IwPolyVertex, IwVector3d> dictionary4 = new Dictionary<IwPolyVertex, IwVector3d>();
				// Attributes that undo detached are re-attached so this run validates and, if
				// needed, removes them like any other.
				if (TopLevelRemovedDuringExecute != null)
				{
					foreach (BrepConstraintAttribute item in TopLevelRemovedDuringExecute)
					{
						base.SubDExec.ControlMesh.AddAttribute(item);
					}
					TopLevelRemovedDuringExecute.Dispose();
					TopLevelRemovedDuringExecute = null;
				}
				IwSolutionArray iwSolutions = new IwSolutionArray(5);
				UpdateConstraintTargets();
				Dictionary<IwPolyVertex, IwVector3d> dictionary5 = null;
				// Maps each old face id to the surface of the same-id face in NewConstraintBrep.
				// Faces that share a surface are visited once, so only the first such face's id is
				// paired.
				if (base.SubDExec.ConstraintBrep != null)
				{
					dictionary5 = new Dictionary<IwPolyVertex, IwVector3d>();
					Dictionary<int, IwSurface> dictionary6 = new Dictionary<int, IwSurface>();
					IwTArray<IwFace> iwTArray = new IwTArray<IwFace>();
					base.SubDExec.ConstraintBrep.GetFaces(iwTArray);
					HashSet<IwSurface> hashSet = new HashSet<IwSurface>();
					foreach (IwFace item2 in iwTArray)
					{
						IwSurface surface = item2.Surface;
						if (hashSet.Contains(surface))
						{
							continue;
						}
						hashSet.Add(surface);
						int uniqueId = item2.UniqueId;
						if (NewConstraintBrep != null)
						{
							IwFace faceFromID = NewConstraintBrep.GetFaceFromID(uniqueId);
							if (faceFromID != null)
							{
								dictionary6.Add(uniqueId, faceFromID.Surface);
							}
						}
					}
					GetUpdatePointsForMulitSurfaceConstraintVertices(polyVertices, dictionary6, dictionary5, out bool rbMultiSurfaceConstraint);
					// When nothing was moved by a relative placement or updater, the map is
					// dropped and the later application pass is skipped.
					if (!rbMultiSurfaceConstraint)
					{
						dictionary5 = null;
					}
				}
				// First pass, against the Brep still current: for each vertex with a valid
				// constraint not tied to a Brep vertex, record either the curve parameter and
				// tangent, or the face UV and id. The tangent is needed later to choose between
				// candidate points on the new curve.
				foreach (IwPolyVertex item3 in polyVertices)
				{
					BrepConstraintAttribute brepConstraintAttribute = item3.FindAttribute(325) as BrepConstraintAttribute;
					// The tolerance for the curve solve comes from NewConstraintBrep when one is
					// set, otherwise 1e-12.
					double tol = 1E-12;
					if (NewConstraintBrep != null)
					{
						tol = NewConstraintBrep.Tolerance;
					}
					if (brepConstraintAttribute != null)
					{
						brepConstraintAttribute.ConstraintTarget = base.SubDExec.ConstraintBrep;
					}
					if (brepConstraintAttribute == null || !brepConstraintAttribute.IsValid(true) || brepConstraintAttribute.PointVertexID != 0)
					{
						continue;
					}
					if (brepConstraintAttribute.CurveEdgeID != 0)
					{
						IwCurve curveConstraint = brepConstraintAttribute.CurveConstraint;
						if (curveConstraint != null)
						{
							IwExtent1d curveInterval = brepConstraintAttribute.CurveInterval;
							curveConstraint.GlobalPointSolve(curveInterval, IwSolverOperationType.Minimize, item3.Point, tol, null, new IwVector3d(0.0, 0.0, 0.0), IwSolutionRequestedType.All, iwSolutions);
							if (iwSolutions.Size <= 0)
							{
								continue;
							}
							double item = iwSolutions[0].StartValues[0];
							dictionary3.Add(item3, item);
							IwVector3d point = default;
							IwVector3d derivative = default;
							curveConstraint.Evaluate1st(item, true, out point, out derivative);
							dictionary4.Add(item3, derivative);
						}
					}
					else if (brepConstraintAttribute.SurfaceFaceID != 0)
					{
						IwVector3d projectedPoint = default;
						IwSurface surface2 = null;
						IwVector2d uvOut = default;
						// Besides recording the UV, this rewrites SurfaceFaceID to the id of the
						// face the point projected onto; an id below 1 asserts and resets the id
						// to 0.
						if (brepConstraintAttribute.CanProjectPointToGetUV(item3.Point, null, out projectedPoint, out surface2, out uvOut))
						{
							dictionary.Add(item3, uvOut);
							IwFace iwFace = surface2.SurfaceOwner as IwFace;
							if (iwFace.UniqueId < 1)
							{
								IwAssert.Fails();
								brepConstraintAttribute.SurfaceFaceID = 0;
							}
							else
							{
								brepConstraintAttribute.SurfaceFaceID = iwFace.UniqueId;
							}
							dictionary2.Add(item3, iwFace.UniqueId);
						}
						else
						{
							IwAssert.Fails();
						}
					}
				}
				// The Brep current before the change is saved for undo; null is saved when there
				// was none.
				SavedConstraintBrep = null;
				if (base.SubDExec.ConstraintBrep != null)
				{
					SavedConstraintBrep = new IwBrep(base.SubDExec.ConstraintBrep);
				}
				// The UI callback receives a newly constructed IwBrep built from
				// NewConstraintBrep, or null to remove the constraint Brep.
				if (NewConstraintBrep == null)
				{
					GlobalCore.UICallback.SetConstraintBrepCB(null);
				}
				else
				{
					GlobalCore.UICallback.SetConstraintBrepCB(new IwBrep(NewConstraintBrep));
				}
				// Retargets again after the callback so attributes and multi-surface constraints
				// refer to whatever Brep the executive now holds.
				UpdateConstraintTargets();
				IwTArray<BrepConstraintAttribute> allBrepConstraints = base.SubDExec.GetAllBrepConstraints();
				foreach (BrepConstraintAttribute item4 in allBrepConstraints)
				{
					// Invalid attributes with a TagString are removed here and kept for undo;
					// invalid ones without a TagString are handled by the face, edge and vertex
					// passes below.
					if (item4.IsValid(true) || item4.TagString == null)
					{
						continue;
					}
					if (RemovedTopLevelAttributes == null)
					{
						RemovedTopLevelAttributes = new IwTArray<BrepConstraintAttribute>();
					}
					RemovedTopLevelAttributes.Add(item4);
					base.SubDExec.ControlMesh.RemoveAttribute(item4);
				}
				IwTArray<IwPolyFace> polyFaces = base.SubDExec.ControlMesh.GetPolyFaces();
				IwTArray<IwPolyFace> iwTArray2 = new IwTArray<IwPolyFace>();
				IwTArray<IwPolyFace> source = new IwTArray<IwPolyFace>();
				// Faces with an invalid constraint are queued for removal. Faces with no
				// constraint but a tangency override are queued for override removal unless one of
				// their edges still has a valid constraint.
				foreach (IwPolyFace item5 in polyFaces)
				{
					BrepConstraintAttribute brepConstraintAttribute2 = item5.FindAttribute(325) as BrepConstraintAttribute;
					BrepTangencyOverrideAttribute brepTangencyOverrideAttribute = item5.FindAttribute(329) as BrepTangencyOverrideAttribute;
					if (brepConstraintAttribute2 != null && !brepConstraintAttribute2.IsValid(true))
					{
						iwTArray2.Add(item5);
					}
					else
					{
						if (brepConstraintAttribute2 != null || brepTangencyOverrideAttribute == null)
						{
							continue;
						}
						bool flag = false;
						foreach (IwPolyEdge polyEdge in item5.GetPolyEdges())
						{
							BrepConstraintAttribute brepConstraintAttribute3 = polyEdge.FindAttribute(325) as BrepConstraintAttribute;
							if (brepConstraintAttribute3 != null && brepConstraintAttribute3.IsValid(true))
							{
								flag = true;
							}
						}
						if (!flag)
						{
							source.Add(item5);
						}
					}
				}
				// Override removal runs only when at least one face had an invalid constraint, and
				// then covers both the override-only faces and the invalid ones.
				if (iwTArray2.Size > 0)
				{
					RemoveFaceAttrubutePMO = new IwRemoveFacesAttributePMO(iwTArray2, 325);
					RemoveFaceAttrubutePMO.ExecuteCommand(base.SubDExec.ControlMesh);
					source.Append(iwTArray2);
					RemoveFaceOverrideAttributePMO = new IwRemoveFacesAttributePMO(source, 329);
					RemoveFaceOverrideAttributePMO.ExecuteCommand(base.SubDExec.ControlMesh);
				}
				IwTArray<IwPolyEdge> polyEdges = base.SubDExec.ControlMesh.GetPolyEdges();
				IwTArray<IwPolyEdge> iwTArray3 = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> source2 = new IwTArray<IwPolyEdge>();
				// Edges follow the face rule, without the neighbouring-edge check, and edge
				// override removal likewise runs only when some edge constraint is invalid.
				foreach (IwPolyEdge item6 in polyEdges)
				{
					BrepConstraintAttribute brepConstraintAttribute4 = item6.FindAttribute(325) as BrepConstraintAttribute;
					BrepTangencyOverrideAttribute brepTangencyOverrideAttribute2 = item6.FindAttribute(329) as BrepTangencyOverrideAttribute;
					if (brepConstraintAttribute4 != null && !brepConstraintAttribute4.IsValid(true))
					{
						iwTArray3.Add(item6);
					}
					else if (brepConstraintAttribute4 == null && brepTangencyOverrideAttribute2 != null)
					{
						source2.Add(item6);
					}
				}
				if (iwTArray3.Size > 0)
				{
					RemoveEdgeAttributePMO = new IwRemoveEdgesAttributePMO(iwTArray3, 325);
					RemoveEdgeAttributePMO.ExecuteCommand(base.SubDExec.ControlMesh);
					source2.Append(iwTArray3);
					RemoveEdgeOverrideAttributePMO = new IwRemoveEdgesAttributePMO(source2, 329);
					RemoveEdgeOverrideAttributePMO.ExecuteCommand(base.SubDExec.ControlMesh);
				}
				// Second pass snaps each vertex with a valid constraint onto the new Brep, in
				// order: a Brep vertex, then a curve, then a face.
				IwTArray<IwPolyVertex> polyVertices2 = base.SubDExec.ControlMesh.GetPolyVertices();
				IwTArray<IwPolyVertex> iwTArray4 = new IwTArray<IwPolyVertex>();
				foreach (IwPolyVertex item7 in polyVertices2)
				{
					BrepConstraintAttribute brepConstraintAttribute5 = item7.FindAttribute(325) as BrepConstraintAttribute;
					if (brepConstraintAttribute5 == null)
					{
						continue;
					}
					if (!brepConstraintAttribute5.IsValid(true))
					{
						iwTArray4.Add(item7);
						continue;
					}
					IwVector3d iwVector3d = item7.Point;
					if (brepConstraintAttribute5.PointVertexID != 0)
					{
						iwVector3d = brepConstraintAttribute5.GetPointConstraint(iwVector3d);
					}
					else if (brepConstraintAttribute5.CurveEdgeID != 0)
					{
						IwCurve curveConstraint2 = brepConstraintAttribute5.CurveConstraint;
						// With a recorded parameter there are two candidates: the point at the old
						// parameter and the closest point. The one whose tangent is closer in
						// angle to the old tangent wins, e.g. 30° versus 10° picks the closest
						// point, and a tie keeps the parameter point.
						if (dictionary3.ContainsKey(item7))
						{
							double param = dictionary3[item7];
							IwVector3d derivative2 = default;
							curveConstraint2.Evaluate1st(param, true, out iwVector3d, out derivative2);
							double t = curveConstraint2.ClosestPoint(item7.Point);
							IwVector3d point2 = default;
							IwVector3d derivative3 = default;
							curveConstraint2.Evaluate1st(t, true, out point2, out derivative3);
							IwVector3d iwVector3d2 = dictionary4[item7];
							double num = iwVector3d2.AngleBetweenInDegrees(derivative2);
							if (iwVector3d2.AngleBetweenInDegrees(derivative3) < num)
							{
								iwVector3d = point2;
							}
						}
						else
						{
							// Without a recorded parameter the vertex goes to the closest point on
							// the curve.
							double t2 = curveConstraint2.ClosestPoint(item7.Point);
							IwVector3d point3 = default;
							IwVector3d derivative4 = default;
							curveConstraint2.Evaluate1st(t2, true, out point3, out derivative4);
							iwVector3d = point3;
						}
					}
					else if (brepConstraintAttribute5.SurfaceFaceID != 0)
					{
						IwVector3d pntSrf = default;
						IwSurface projectedSurface = null;
						IwVector2d projectedUV = default;
						// If projection onto the face fails the vertex keeps its current position.
						if (brepConstraintAttribute5.CanProjectPointToGetUV(iwVector3d, null, out pntSrf, out projectedSurface, out projectedUV))
						{
							iwVector3d = pntSrf;
						}
					}
					else
					{
						IwAssert.Fails();
					}
					// Moves of length 1e-12 or less are neither applied nor recorded, so undo has
					// nothing to reverse for them.
					IwVector3d iwVector3d3 = iwVector3d - item7.Point;
					if (iwVector3d3.Length() > 1E-12)
					{
						VertexMoves.Add(item7.UniqueId, iwVector3d3);
						item7.Point = iwVector3d;
					}
				}
				// Positions from the multi-surface and offset pass apply after snapping; a vertex
				// already moved by snapping only asserts and keeps its snapped position.
				if (dictionary5 != null)
				{
					for (int i = 0; i < polyVertices2.Size; i++)
					{
						IwPolyVertex iwPolyVertex = polyVertices2[i];
						if (dictionary5.ContainsKey(iwPolyVertex))
						{
							IwVector3d iwVector3d4 = dictionary5[iwPolyVertex];
							IwVector3d iwVector3d5 = iwVector3d4 - iwPolyVertex.Point;
							if (VertexMoves.ContainsKey(iwPolyVertex.UniqueId))
							{
								IwAssert.Fails();
							}
							else if (iwVector3d5.Length() > 1E-12)
							{
								VertexMoves.Add(iwPolyVertex.UniqueId, iwVector3d5);
								iwPolyVertex.Point = iwVector3d4;
							}
						}
					}
				}
				// Vertices whose constraint no longer validates lose both the constraint attribute
				// and the override attribute.
				if (iwTArray4.Size > 0)
				{
					RemoveVertexAttributePMO = new IwRemoveVerticesAttributePMO(iwTArray4, 325);
					RemoveVertexAttributePMO.ExecuteCommand(base.SubDExec.ControlMesh);
					RemoveVertexOverrideAttributePMO = new IwRemoveVerticesAttributePMO(iwTArray4, 329);
					RemoveVertexOverrideAttributePMO.ExecuteCommand(base.SubDExec.ControlMesh);
				}
				// With no Brep, UpdateConstraintTargets should already have removed every
				// constraint attribute, so any left only asserts.
				if (base.SubDExec.ConstraintBrep == null)
				{
					foreach (IwPolyVertex item8 in polyVertices2)
					{
						if (item8.FindAttribute(325) is BrepConstraintAttribute)
						{
							IwAssert.Fails();
						}
					}
				}
				// Resets the tweaker and invalidates geometry so data derived from the old
				// positions is rebuilt.
				base.SubDExec.BrepConstraintTweakerReset();
				base.SubDExec.Invalidate(ValidationTypes.Geometry);
				base.SubDExec.Invalidate(ValidationTypes.None);
				return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD | GeomOperationTypes.ControlAndSubD | GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Topology | GeomOperationTypes.Geometry);
			}
			finally
			{
				// The new Brep is single-use. Once it is cleared, a redo depends on undo setting
				// it again from the current constraint Brep.
				m_newConstraintBrep = null;
			}
		}

		/// <summary>
		/// Stores a Brep built from the current one as NewConstraintBrep so a redo can execute
		/// again, then restores the saved Brep through the UI callback. The constraint removals are
		/// undone before the override removals, vertices first in each group. Top-level attributes
		/// follow, then the recorded vertex moves.
		/// </summary>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			m_newConstraintBrep = base.SubDExec.ConstraintBrep == null ? null : new IwBrep(base.SubDExec.ConstraintBrep);
			if (SavedConstraintBrep == null)
			{
				GlobalCore.UICallback.SetConstraintBrepCB(null);
			}
			else
			{
				GlobalCore.UICallback.SetConstraintBrepCB(new IwBrep(SavedConstraintBrep));
			}
			if (RemoveVertexAttributePMO != null)
			{
				RemoveVertexAttributePMO.Undo(base.SubDExec.ControlMesh);
				RemoveVertexAttributePMO.Dispose();
				RemoveVertexAttributePMO = null;
			}
			if (RemoveEdgeAttributePMO != null)
			{
				RemoveEdgeAttributePMO.Undo(base.SubDExec.ControlMesh);
				RemoveEdgeAttributePMO.Dispose();
				RemoveEdgeAttributePMO = null;
			}
			if (RemoveFaceAttrubutePMO != null)
			{
				RemoveFaceAttrubutePMO.Undo(base.SubDExec.ControlMesh);
				RemoveFaceAttrubutePMO.Dispose();
				RemoveFaceAttrubutePMO = null;
			}
			if (RemoveVertexOverrideAttributePMO != null)
			{
				RemoveVertexOverrideAttributePMO.Undo(base.SubDExec.ControlMesh);
				RemoveVertexOverrideAttributePMO.Dispose();
				RemoveVertexOverrideAttributePMO = null;
			}
			if (RemoveEdgeOverrideAttributePMO != null)
			{
				RemoveEdgeOverrideAttributePMO.Undo(base.SubDExec.ControlMesh);
				RemoveEdgeOverrideAttributePMO.Dispose();
				RemoveEdgeOverrideAttributePMO = null;
			}
			if (RemoveFaceOverrideAttributePMO != null)
			{
				RemoveFaceOverrideAttributePMO.Undo(base.SubDExec.ControlMesh);
				RemoveFaceOverrideAttributePMO.Dispose();
				RemoveFaceOverrideAttributePMO = null;
			}
			if (RemovedTopLevelAttributes != null)
			{
				foreach (BrepConstraintAttribute item in RemovedTopLevelAttributes)
				{
					base.SubDExec.ControlMesh.AddAttribute(item);
				}
				RemovedTopLevelAttributes.Dispose();
				RemovedTopLevelAttributes = null;
			}
			if (VertexMoves != null)
			{
				// Subtracting each recorded displacement returns the vertex to its position before
				// execute: moved from (1,1,1) by (0,0,2) to (1,1,3), it goes back to (1,1,1). An
				// id no longer found in the mesh is skipped.
				foreach (KeyValuePair<int, IwVector3d> vertexMove in VertexMoves)
				{
					IwPolyVertex iwPolyVertex = base.SubDExec.ControlMesh.IDMappersGetPolyVertex(vertexMove.Key);
					if (iwPolyVertex != null)
					{
						iwPolyVertex.Point -= vertexMove.Value;
					}
				}
				VertexMoves = null;
			}
			// Once the old Brep is back, attributes that fail validation and whose only user is an
			// IwPolyBrep are detached and kept for the next execute; other invalid ones only
			// assert.
			UpdateConstraintTargets();
			IwTArray<BrepConstraintAttribute> allBrepConstraints = base.SubDExec.GetAllBrepConstraints();
			foreach (BrepConstraintAttribute item2 in allBrepConstraints)
			{
				if (!item2.IsValid(true))
				{
					IwTArray<IwAObject> iwTArray = new IwTArray<IwAObject>();
					item2.GetUsers(iwTArray);
					if (iwTArray.Size == 1 && iwTArray[0] is IwPolyBrep)
					{
						if (TopLevelRemovedDuringExecute == null)
						{
							TopLevelRemovedDuringExecute = new IwTArray<BrepConstraintAttribute>();
						}
						TopLevelRemovedDuringExecute.Add(item2);
						iwTArray[0].RemoveAttribute(item2);
					}
					else
					{
						IwAssert.Fails();
					}
				}
			}
			// Same reset and invalidation as execute, so derived data follows the restored
			// positions.
			base.SubDExec.BrepConstraintTweakerReset();
			base.SubDExec.Invalidate(ValidationTypes.Geometry);
			base.SubDExec.Invalidate(ValidationTypes.None);
			return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.ControlAndSubD | GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
		}

		public override string GetName()
		{
			return "Constraint Brep Edit";
		}
	}
}
