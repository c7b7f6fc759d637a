using System;
using System.Collections.Generic;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Solid = Teltazo.SolidsSharp.Brep;
using Surface = Teltazo.SolidsSharp.Surface;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swcommands;
using System.Text;

namespace SolidWorksImporter
{
	public static partial class SwUtilities
	{
		#region CONSTRAINTS

		private static void RemoveConstraintSurfaceUsingSWString(string persistentId)
		{
			VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;

			IwTArray<BrepConstraintAttribute> attribToDelete = new IwTArray<BrepConstraintAttribute>();

			if (subd != null)
			{
				IwTArray<BrepConstraintAttribute> bCAttrs = subd.SubDExec.GetAllBrepConstraints();
				var count = bCAttrs.Size;
				for (int i = 0; i < bCAttrs.Size; i++)
				{
					BrepConstraintAttribute bCAttr = bCAttrs[i];
					// Only an exact tag match is collected; matching attributes are disposed
					// afterwards so that bCAttrs is not changed during the scan.
					if (bCAttr.TagString == persistentId)
					{
						attribToDelete.Add(bCAttr);
					}
				}
				if (attribToDelete.Size > 0)
				{
					for (int i = 0; i < attribToDelete.Size; i++)
					{
						attribToDelete[i].Dispose();
					}
				}
				// Disposing can leave other constraints pointing at topology that is gone, so a
				// validation sweep follows.
				RemoveInvalidConstraints();
				// If constraint refers to a surface that no longer exists, delete constraint
			}
		}

		private static void RemoveInvalidConstraints()
		{
			VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
			bool pAttributeDeleted = false;

			// subd is not null-checked here; callers must have a SubD object under edit.
			foreach (BrepConstraintAttribute constraint in subd.SubDExec.GetAllBrepConstraints())
			{
				// Only constraints tied to an edge, vertex or face ID are checked; the others are
				// never removed here.
				if (constraint.CurveEdgeID > 0 || constraint.PointVertexID > 0 || constraint.SurfaceFaceID > 0)
				{
					if (!constraint.IsValid(false))
					{
						subd.SubDExec.ControlMesh.RemoveAttribute(constraint);
						pAttributeDeleted = true;
					}
				}
			}
			if (pAttributeDeleted)
			{
				// The subd is revalidated only when something was removed, which avoids a needless
				// recompute.
				subd.Invalidate(ValidationTypes.cValidate);
			}
		}

		public static void GetConstraintSurfacesFromSelectedSWEntities(IwBrep brep, out bool success, out IwTArray<object> surfacesOrWireBreps, out IwTArray<IwAxis2Placement> assemTransforms, out IwTArray<string> persistentIds)
		{
			surfacesOrWireBreps = new IwTArray<object>();
			persistentIds = new IwTArray<string>();
			assemTransforms = new IwTArray<IwAxis2Placement>();
			success = false;
		}

		// MUST HAVE subd edit
		// Adjust Surface Data to match transform
		public static void TransformSurfaceAndFaceData(VPGASubDObject subd, Surface.IwBSplineSurface bSplineSurf, IwAxis2Placement transform)
		{
			IwSurface surface = bSplineSurf;
			TransformSurfaceAndFaceData(subd, surface, transform);
		}

		// translate brep geometry by transform.
		public static void TransformSurfaceAndFaceData(VPGASubDObject subd, IwSurface surface, IwAxis2Placement transform)
		{
			IwBrep constraintBrep = subd.SubDExec.ConstraintBrep;
			IwExtent3d controlExtent = new IwExtent3d();
			constraintBrep.CalculateBoundingBox(ref controlExtent);
			var controlGeom = subd.ConstraintGeometry;
			if (controlGeom != null)
			{
				IwExtent3d controlGeomExtent = new IwExtent3d();
				controlGeom.Brep.CalculateBoundingBox(ref controlGeomExtent);
			}

			// The owning brep is notified before any vertex, edge or surface changes, so
			// dependents see the geometry as being modified.
			constraintBrep.Notify(IwNotifyOperation.eModifyingTopologyOrGeometry, null);
			// Adjust Surfaces
			IwFace face = surface.SurfaceOwner as IwFace;
			IwCFace cface = surface.SurfaceOwner as IwCFace;
			IwTArray<IwFace> facesToAdjust = new IwTArray<IwFace>();
			// A compound face transforms all of its member faces. A plain face is handled alone,
			// and any other owner leaves facesToAdjust empty.
			if (cface != null)
			{
				cface.GetFaces(facesToAdjust);
			}
			else
			{
				IwFace iface = surface.SurfaceOwner as IwFace;
				if (iface != null)
				{
					facesToAdjust.Add(iface);
				}
			}
			HashSet<IwVertex> visited = new HashSet<IwVertex>();
			HashSet<IwEdge> visitedEdges = new HashSet<IwEdge>();
			foreach (IwFace facef in facesToAdjust)
			{
				IwTArray<IwVertex> iFaceVertVerts = new IwTArray<IwVertex>();
				facef.GetVertices(iFaceVertVerts);
				for (int v = 0; v < iFaceVertVerts.Size; v++)
				{
					if (!visited.Contains(iFaceVertVerts[v]))
					{
						// Multiple vertices may be co-located, only transform point once to prevent geometric separation
						Teltazo.SolidsSharp.Core.IwVector3d newPoint = iFaceVertVerts[v].Point;
						iFaceVertVerts[v].Notify(IwNotifyOperation.eModifyingTopologyOrGeometry, null);
						transform.TransformPoint(newPoint, ref newPoint);
						iFaceVertVerts[v].Point = newPoint;
						visited.Add(iFaceVertVerts[v]);
					}
				}

				// Adjust Edges
				IwTArray<IwEdge> edges = facef.GetEdges();
				for (int e = 0; e < edges.Size; e++)
				{
					IwEdge edge = edges[e];
					if (edge != null && visitedEdges.Add(edge))
					{
						IwCurve curve = edge.Curve;
						if (curve != null)
						{
							curve.Transform(transform);
						}
					}
				}
			}
			// The underlying surface is transformed only when its owner is a plain IwFace;
			// compound-face surfaces keep their geometry and have only their vertices and edges
			// moved.
			if (face != null)
			{
				face.Notify(IwNotifyOperation.eModifyingTopologyOrGeometry);
				surface.Transform(transform);
			}
		}

		// Given a part document, find out if it's in assembly, if so, return component
		public static Component2 GetComponentFromPartDoc(PartDoc part, AssemblyDoc assem)
		{
			// this component can be the assem component or a sibling subassembly component
			Component2 tempcomp = assem.GetEditTargetComponent();
			Component2 comp = null;
			if (tempcomp != null)
			{
				// get the modeldoc that contains the component
				ModelDoc2 comp_md = (tempcomp.GetModelDoc2() as ModelDoc2);
				if (comp_md != null)
				{
					// Only a part-document edit target that is the given part is returned; any
					// other case yields null.
					if (comp_md.GetType() ==
						(int)swDocumentTypes_e.swDocPART)
					{
						if (part.Equals(comp_md as PartDoc))
						{
							// It's selected in the configuration editing subassembly, that's
							//   where we want it imported.
							comp = tempcomp;
						}
					}
				}
			}
			return comp;
		}

		/// <summary>
		/// Gets the transform from assem to this, must be configuration specific. Only works if SWPARTDOC/Face is picked and a subassembly is being edited.
		/// </summary>
		/// <param name="comp">Component that is being edited, "This".</param>
		public static IwAxis2Placement GetTransformFromTargetToComponent(Component2 comp, out bool success)
		{
			success = false;
			// Initialize to identity.
			IwAxis2Placement itrans = IwAxis2Placement.Identity;

			if (comp == null)
			{
				return itrans;
			}

			AssemblyDoc assem = GetActiveAssembly();
			if (assem == null)
			{
				return itrans;
			}

			ModelDoc2 compModelDoc = comp.GetModelDoc2() as ModelDoc2;
			Component2 editComp = assem.GetEditTargetComponent() as Component2;
			// editComp may be null here; editCompModelDoc is then null as well.
			ModelDoc2 editCompModelDoc = editComp?.GetModelDoc2() as ModelDoc2;
			// The selected part is the one being edited, no need to transform.
			if (editCompModelDoc != null && compModelDoc != null && compModelDoc.GetType() == (int)swDocumentTypes_e.swDocPART && editCompModelDoc.Equals(compModelDoc))
			{
				success = true;
				return itrans;
			}
			// Without a model document there is no geometry to place, so identity is returned as a
			// success rather than as a failure.
			if (compModelDoc == null)
			{
				success = true;
				return itrans;
			}
			// Validate that the editing component isn't the same as the selected component
			if (editComp != null)
			{
				if (editComp.Equals(comp))
				{
					success = true;
					return IwAxis2Placement.Identity;
				}
			}
			IwComponent pSelected = new IwComponent(null, editComp);
			IwComponent pSelf = new IwComponent(null, comp);

			// Get transform from target to assembly.. do NOT invert selected comp relative to assembly
			itrans = itrans.TransformAxis2Placement(pSelf.NodePlacement);
			// Get transform from target back to component.. invert component coord sys
			itrans = itrans.TransformAxis2Placement(pSelected.NodePlacement.Invert());

			success = true;
			return itrans;
		}

		//! Must have Part Document and Assembly Document Open for this method to work.

		//! Get transform, in assembly space, of the component that points to the Part Document.
		public static IwAxis2Placement GetTransformFromAssemblyComponent(Component2 comp, out bool isSuccess)
		{
			// Initialize to identity.
			IwAxis2Placement itrans = IwAxis2Placement.Identity;

			// returns either Part document or AssemblyDoc = this.  If it is partdoc, likely was imported from .eprt, otherwise it is AssemblyDoc.
			AssemblyDoc assem = GetActiveAssembly();
			PartDoc part = SubdivisionEditor.Addin.ActiveModDoc as PartDoc;
			PartDoc compAsPart = comp.GetModelDoc2() as PartDoc;
			// If the component refers to the active part itself, identity is returned with
			// isSuccess false, so callers can tell "no transform needed" from a computed one.
			if (part.Equals(compAsPart))
			{
				isSuccess = false;
				return IwAxis2Placement.Identity;
			}
			// this component can be the assem component or a sibling subassembly component
			Component2 comp2 = GetComponentFromPartDoc(part, assem);
			if (comp2 == null)
			{
				isSuccess = false;
				return IwAxis2Placement.Identity;
			}

			Component2 tempcomp = comp2;

			// Get transform from assembly down to component
			while (true)
			{
				// get the transform from tempcomp to the parent component
				IwAxis2Placement tcplace = GetPlacementFromTransform(tempcomp.Transform2);
				// The first placement seeds itrans directly; later ones are composed onto it. If a
				// composed value equals identity, the next step reseeds instead of composing.
				if (itrans.Equals(IwAxis2Placement.Identity))
				{
					itrans = tcplace.Invert();
				}
				else
				{
					itrans = itrans.TransformAxis2Placement(tcplace.Invert());
				}

				// is the parent null or the root?
				Component2 parentComp = tempcomp.GetParent();
				if (parentComp == null || parentComp.IsRoot())
					// parent == null means this has no parents (most likely unassembled part).  If the parent is .IsRoot, then this is the topmost assembly
				{
					break;
				}
				tempcomp = parentComp;
			}

			// Collect the component placements up to the active assembly
			Stack<IwAxis2Placement> placements = new Stack<IwAxis2Placement>();
			while (true)
			{
				// Each pass pushes the placement of comp and then moves comp up to its parent; the
				// loop ends when comp's parent is null or is the active assembly.
				placements.Push(GetPlacementFromTransform(comp.Transform2));
				Component2 parentComp = comp.GetParent();
				if (parentComp == null)
				{
					break;
				}
				AssemblyDoc parentAssemblyDoc = parentComp.GetModelDoc2() as AssemblyDoc;
				if (parentAssemblyDoc != null && parentAssemblyDoc.Equals(assem))
					// if the parent AssemblyDoc matches the AssemblyDoc of the active part document, exit, we've hit the sweet spot.  
				{
					break;
				}
				comp = parentComp;
			}
			// Stack order applies the placements from the active assembly downward, the reverse of
			// the order they were collected in.
			while (placements.Count > 0)
			{
				itrans = itrans.TransformAxis2Placement(placements.Pop());
			}

			isSuccess = true;
			return itrans;
		}

		public static IntPtr GetHandleForSWWindow()
		{
			if (SubdivisionEditor.Addin != null)
			{
				ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
				if (modDoc != null)
				{
					ModelView mv = modDoc.GetFirstModelView() as ModelView;
					if (mv != null)
					{
						// The 64-bit view handle is wrapped; IntPtr.Zero means no add-in, document
						// or view.
						return new IntPtr(mv.GetViewHWndx64());
					}
				}
			}
			return IntPtr.Zero;
		}

		public static void GetSWWindowCenter(out int horiz, out int vert)
		{
			int iLeft = SubdivisionEditor.Addin.SwApp.FrameLeft;
			// Integer halving, e.g. left 100 and width 801 give a horizontal center of 500.
			horiz = iLeft + (SubdivisionEditor.Addin.SwApp.FrameWidth / 2);
			int iTop = SubdivisionEditor.Addin.SwApp.FrameTop;
			vert = iTop + (SubdivisionEditor.Addin.SwApp.FrameHeight / 2);
		}

		public static Teltazo.SolidsSharp.Core.IwStatus GetPartFaces(VPGASubDObject subd, IwBrep brep, IwTArray<IwFace> faces)
		{
			ModelDoc2 swDoc = SubdivisionEditor.Addin.ActiveModDoc;
			IwTArray<BrepConstraintAttribute> bCAttrs = subd.SubDExec.GetAllBrepConstraints();
			HashSet<string> attributes = new HashSet<string>();
			for (int i = 0; i < bCAttrs.Size; i++)
			{
				BrepConstraintAttribute bCAttr = bCAttrs[i];
				if (bCAttr.TagString != null && bCAttr.TagString.Length > 0)
				{
					string stringid = bCAttr.TagString;
					if (!attributes.Contains(stringid))
					{
						attributes.Add(stringid);
						char[] splitter = { ';' };
						// Tags are ';'-separated; a tag without a ';' makes splitArray[1] throw.
						string[] splitArray = stringid.Split(splitter);
						// Only part-surface tags are mapped to faces of brep; AddUnique keeps a
						// face from being listed twice.
						if (splitArray[0] == "Surface" && splitArray[1] == "Part")
						{
							IwFace newFace = FindBrepFaceMatchingTagString(brep, stringid);
							if (newFace != null)
							{
								faces.AddUnique(newFace);
							}
						}
					}
				}
			}
			// Always returns a zero status; faces the lookup cannot find are simply left out.
			return 0;
		}

		private static bool _suppressUpdateMessage;
		public static bool SuppressUpdateMessage
		{
			get => _suppressUpdateMessage;
			set => _suppressUpdateMessage = value;
		}

		public static void GetUpdatedConstraintSurfacesUsingSWString(VPGASubDObject subd, IwBrep brep, out bool success, out IwTArray<object> surfacesOrWireBreps, out IwTArray<string> persistentIds)
		{
			ModelDoc2 swDoc = SubdivisionEditor.Addin.ActiveModDoc;
			surfacesOrWireBreps = new IwTArray<object>();
			persistentIds = new IwTArray<string>();
			success = false;
			IwTArray<BrepConstraintAttribute> bCAttrs = subd.SubDExec.GetAllBrepConstraints();
			bool pErrorShown = false;
			HashSet<string> attributes = new HashSet<string>();
			for (int i = 0; i < bCAttrs.Size; i++)
			{
				BrepConstraintAttribute bCAttr = bCAttrs[i];
				if (bCAttr.TagString != null && bCAttr.TagString.Length > 0)
				{
					string stringid = bCAttr.TagString;
					// Several constraints can share one tag; each distinct tag is resolved and
					// added to the outputs once.
					if (!attributes.Contains(stringid))
					{
						attributes.Add(stringid);
						bool pInActiveDoc = false;
						// Tags without "Assembly" refer to the part document, so they are resolved
						// there and get no component placement.
						if (!stringid.Contains("Assembly"))
						{
							swDoc = GetPartModDoc();
							pInActiveDoc = true;
						}
						else
						{
							swDoc = SubdivisionEditor.Addin.ActiveModDoc;
						}
						object obj = GetObjectFromString(stringid);
						if (obj != null)
						{
							Entity swEnt = obj as Entity;
							IwAxis2Placement swSelectedWorld = IwAxis2Placement.Identity;
							if (swEnt != null && !pInActiveDoc)
							{
								Component2 swComp = swEnt.GetComponent() as Component2;
								if (swComp != null)
								{
									IwComponent swCompData = new IwComponent(null, swComp);
									IwAxis2Placement compPosition = swCompData.NodePlacement;
									AssemblyDoc swAssem = GetActiveAssembly();
									if (swAssem != null)
									{
										Component2 active = swAssem.GetEditTargetComponent();
										// When the entity's component is the edit target,
										// swSelectedWorld stays identity; otherwise it maps from
										// the component into the edit target's frame.
										if (!swComp.Equals(active))
										{
											IwComponent activeData = new IwComponent(null, active);
											IwAxis2Placement activePosition = activeData.NodePlacement;
											swSelectedWorld = swSelectedWorld.TransformAxis2Placement(compPosition);
											swSelectedWorld = swSelectedWorld.TransformAxis2Placement(activePosition.Invert());
										}
									}
								}
							}
							Feature swFeature = obj as Feature;
							IFace2 swFace = obj as IFace2;
							if (swFace != null)
							{
								bool pCantUpdate = false;
								SurfaceData sd = GetSurfaceDataFromFace(swDoc, swFace, swFace.GetFaceId(), stringid, true, out pCantUpdate);
								// A face whose surface could not be fitted has no surface data and is skipped.
								if (sd == null)
									continue;
								// The persistent id is added even when the surface cannot be
								// updated, so persistentIds can hold more entries than
								// surfacesOrWireBreps.
								persistentIds.Add(sd.m_persistentReference);
								if (!pCantUpdate)
								{
									sd.CreateSurfaceFromData(false);
									// Trim surface that face belongs to and smooth edge
									TrimSurfaceDataUsingFace((IFace2)swFace, sd, brep);
									// Transform surface and face to orientation if in configuration of assembly and part selected
									TransformSurfaceAndFaceData(subd, sd.m_baseSurface, swSelectedWorld);
									success = true;
									surfacesOrWireBreps.Add(sd.m_baseSurface);
								}
							}
							else if (swFeature != null && swFeature.GetTypeName2() == "RefPlane")
							{
								IwGenericAttribute refSurf = new IwGenericAttribute(340);
								refSurf.SetString(stringid);
								IRefPlane ret = null;
								if (swFeature != null)
								{
									ret = swFeature.GetSpecificFeature2() as IRefPlane;
								}
								else
								{
									ret = obj as IRefPlane;
								}
								if (ret != null)
								{
									success = true;
									string persistId = "";
									IwSurface surf = CreateSurfaceFromSolidWorksPlane(subd, swDoc, brep, ret, stringid, out persistId, true);
									// The plane is transformed with unit scale, and the original
									// scale is passed separately.
									IwVector3d prevscale = swSelectedWorld.Scale;
									swSelectedWorld.Scale = new IwVector3d(1.0, 1.0, 1.0);
									surf.Transform(swSelectedWorld, prevscale);

									surfacesOrWireBreps.Add(surf);
									persistentIds.Add(persistId);
								}
							}
							else if (swFeature != null && (swFeature.GetTypeName2() == "ProfileFeature" || swFeature.GetTypeName2() == "3DProfileFeature"))
							{
								if (swFeature.GetSpecificFeature2() as Sketch != null)
								{
									IwVector3d normal;
									IwBrep sketchBrep = CreateIwBrepFromSketch(obj, false, out normal);
									sketchBrep.Transform(swSelectedWorld);
									byte[] id = swDoc.Extension.GetPersistReference3(obj) as byte[];
									string stringid2 = "Sketch" + ";" +
										   GetStringFromID(id);
									object obj2 = GetObjectFromString(stringid2);
									IwGenericAttribute refSurf = new IwGenericAttribute(340);
									refSurf.SetString(stringid);
									sketchBrep.AddAttribute(refSurf);

									// Each sketch curve gets a copy of the tag attribute plus its
									// edge index, so a constraint can name an individual curve.
									IwTArray<IwEdge> edges = sketchBrep.GetEdges();
									for (int i2 = 0; i2 < edges.Size; i2++)
									{
										IwCurve curve = edges[i2].Curve;
										IwGenericAttribute refCurve = new IwGenericAttribute(refSurf);
										refCurve.AddInteger(i2);
										curve.AddAttribute(refCurve);
									}

									surfacesOrWireBreps.Add(sketchBrep);
									persistentIds.Add(stringid2);
								}
							}
							else
							{
								IwAssert.Fails("UNKNOWN TYPE");
							}
						}
						else
						{
							// When an entity can no longer be resolved, the message appears at
							// most once per call, and never again once the user answers Yes. A
							// null placeholder is added and the method returns at once with
							// success false, so any later tags are skipped.
							if (pErrorShown == false && _suppressUpdateMessage == false)
							{
								System.Text.StringBuilder builder = new System.Text.StringBuilder();
								builder.AppendFormat("Error in PwrFeature: ({0}) ", subd.Name);
								if (ShowQuestionMessage(builder.ToString() + "Unable to update reference object.  Possible topology change where a surface no longer exists.  Please Clear All References and Import Reference to update the reference geometry.  Disable display of this message in future?", true) == (int)swMessageBoxResult_e.swMbHitYes)
								{
									_suppressUpdateMessage = true;
								}
								pErrorShown = true;
							}
							surfacesOrWireBreps.Add(null);
							persistentIds.Add(null);
							success = false;
							return;
						}
					}
				}
			}
			// Reaching here reports success even when no tag yielded any geometry.
			success = true;
			return;
		}

		public static int GetSubDIdFromEditObjectMesh()
		{
			VPGAMeshObject meshEditObject = Global.OpenContext.GraphicObjContainer.EditObject as VPGAMeshObject;
			int iSubdId = -1;
			if (meshEditObject != null)
			{
				// Only the first SubD whose reference geometry is the mesh under edit counts; -1
				// means none.
				foreach (VPGASubDObject subd in Global.OpenContext.GraphicObjContainer.Children)
				{
					if (subd.ReferenceGeometry == meshEditObject)
					{
						iSubdId = subd.UniqueId;
						break;
					}
				}
			}
			return iSubdId;
		}

		public static int ShowErrorMessage(string errorMessage, bool showYesAndNo = false)
		{
			int answer11 = (int)swMessageBoxBtn_e.swMbOk;
			if (showYesAndNo)
			{
				answer11 = (int)swMessageBoxBtn_e.swMbYesNo;
			}
			return SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(errorMessage, (int)swMessageBoxIcon_e.swMbWarning, answer11);
		}
		public static int ShowInfoMessage(string errorMessage, bool showYesAndNo = false)
		{
			int answer11 = (int)swMessageBoxBtn_e.swMbOk;
			if (showYesAndNo)
			{
				answer11 = (int)swMessageBoxBtn_e.swMbYesNo;
			}
			return SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(errorMessage, (int)swMessageBoxIcon_e.swMbInformation, answer11);
		}
		public static int ShowWarningMessage(string errorMessage, bool showYesAndNo = false)
		{
			int answer11 = (int)swMessageBoxBtn_e.swMbOk;
			if (showYesAndNo)
			{
				answer11 = (int)swMessageBoxBtn_e.swMbYesNo;
			}
			// This uses the information icon, the same as ShowInfoMessage.
			return SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(errorMessage, (int)swMessageBoxIcon_e.swMbInformation, answer11);
		}
		public static int ShowQuestionMessage(string errorMessage, bool showYesAndNo = false)
		{
			int answer11 = (int)swMessageBoxBtn_e.swMbOk;
			if (showYesAndNo)
			{
				answer11 = (int)swMessageBoxBtn_e.swMbYesNo;
			}
			return SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(errorMessage, (int)swMessageBoxIcon_e.swMbQuestion, answer11);
		}
		#endregion
	}
}
