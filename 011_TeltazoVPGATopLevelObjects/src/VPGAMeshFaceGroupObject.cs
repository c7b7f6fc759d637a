/*
 * Represents one group of faces of a mesh as a graph node that owns a small brep and points back
 * to the mesh face group through a stored Guid. Almost every method first walks up the parent
 * chain to the owning mesh container and then looks up the face group by that Guid. Clicks either
 * pick whole groups into a MeshFaceGroupSelection or fall back to brep sub-object picking.
 * Selecting the object adds the group's faces to the mesh's face selection. UpdateContainer
 * colours the group by its name and moves its parent node under a category container.
 * UpdateBrepFromImplicitSurface rebuilds the brep from the fitted surface and repeats the rebuild
 * on dependent groups.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Text;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core.Persistence;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Brep-based node for a single mesh face group. It is serializable and persisted under a fixed
    /// contract id at version 1, and GuidOfFaceGroup is its only persisted field here.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.vpgameshfacegroupobject", 1)]
    public class VPGAMeshFaceGroupObject : VPGABrepObject
    {
        /// <summary>
        /// Name of the input that UpdateContainer looks up on the parent node. When that input has
        /// a parent, the group's node is moved under it instead of under a category container.
        /// </summary>
        public const string RelatedFGName = "Related FG";

        /////////////////////////////////////////////////////////////////////////////////
        // CONSTRUCTORS
        /////////////////////////////////////////////////////////////////////////////////

        public VPGAMeshFaceGroupObject(GraphNode owner) : base(owner)
        {
            // The constructor takes only the owner, so no brep executive is made and the name is
            // not set. Some other path must supply those before the node is drawn or selected.
            HideFaces = true;
            DisplayMaterials = false;
        }

        /// <summary>
        /// Sets up a new face group node around the given brep. The executive is created before the
        /// name, and the unique name draws on the open context's naming, such as "Face Group "
        /// followed by a suffix.
        /// </summary>
        public VPGAMeshFaceGroupObject(GraphNode owner, IwBrep brep) : base(owner, brep)
        {
            HideFaces = true;
            DisplayMaterials = false;
            // A large depth offset mode is chosen for drawing this brep.
            DepthMode = DepthMode.BigDepthOffset;

            // The executive is made with this object and the brep and is not held in a local. The
            // BrepExec used throughout this class is reached through the object afterwards.
            new BrepExecutive(this, brep);

            // GetUniqueName is given the prefix "Face Group ". Category matching in
            // UpdateContainer reads the face group's name and the parent's name, not this one.
            Name = Global.OpenContext.GetUniqueName("Face Group ");
        }

        /////////////////////////////////////////////////////////////////////////////////
        // PROPERTIES
        /////////////////////////////////////////////////////////////////////////////////

        [field: PersistedField(1)]
        public Guid GuidOfFaceGroup { get; set; } = Guid.Empty;

        /////////////////////////////////////////////////////////////////////////////////
        // PUBLIC METHODS
        /////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Called when this virtual object is going to be deleted from database
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Runs the mesh cleanup only on the first explicit dispose. A finalizer-style call
            // with disposing false, or a repeated call, goes straight to the base class.
            if (IsDisposed == false && disposing)
            {
                // The owning container has to be found while this node is still linked to its
                // parents, because the face group lives on that container's mesh.
                var owningMeshContainer = GetOwningMeshContainer();

                // Invalidate the parent mesh
                var vpgaMesh = owningMeshContainer?.MeshObject;
                if (vpgaMesh != null && vpgaMesh.IsDisposed == false)
                {
                    var meshFaceGroupContainer = vpgaMesh.Mesh?.FaceGroupContainer;
                    // The matching mesh face group is found by the stored Guid and disposed along
                    // with this node. Each null-conditional step skips the disposal when the mesh,
                    // its container or the group is absent.
                    var meshFaceGroup = meshFaceGroupContainer?.FindFaceGroup(GuidOfFaceGroup);
                    meshFaceGroup?.Dispose();

                    // Both the attribute and the mesh-graphics bits are invalidated so the mesh
                    // redraws without the removed group.
                    vpgaMesh.Invalidate(ValidationTypes.GraphicAttributes);
                    vpgaMesh.Invalidate(ValidationTypes.MeshGraphics);
                }
            }
            // Let the base class to do its part of disposal
            base.Dispose(disposing);
        }

        public override void SetHitUnderMouse(SelectionHit hit, double adjustmentFactor, TopologyType selectionFilter)
        {
            // Acts only when the hit belongs to this node and names a sub-object. Any other hit
            // leaves the cursor state and Global.HitUnderMouse unchanged.
            if (hit.hitNode == this && hit.hitSubObject != null)
            {
                hit.hitNode.SetSubObjectUnderCursor(hit.hitSubObject as IIdentifiable, hit, selectionFilter);
                // Mesh graphics are invalidated so the next SetAllMeshesAttributes pass rebuilds
                // the hover highlight.
                hit.hitNode.Invalidate(ValidationTypes.MeshGraphics);

                if (hit.hitSubObject is IwFace)     // Special Case - the VPGAMeshObject incorrectly thinks a hit is also happening on its mesh faces
                {
                    // The mesh object is reached through the owning container, and its hovered
                    // sub-object is set to this group's mesh face group.
                    var meshObj = GetOwningMeshContainer().MeshObject;
                    meshObj.SetSubObjectUnderCursor(GetMeshFaceGroup());        // Set this so it ignores the odd behavior above
                }

                // Update HitUnderMouse to match hitUnderCursor for the node
                Global.HitUnderMouse = hit;
            }
        }

        public override void SelectSubObjectsUnderCursor(TopologyType selectionFilter)
        {
            // The key states are read once from the live keyboard before any hits are processed.
            // Ctrl is checked before Shift, so holding both behaves as Ctrl.
            var ctrlKeyDown = false;
            var shiftKeyDown = false;

            if (NativeMethods.IsKeyDown(WindowsKey.ControlKey))
            {
                ctrlKeyDown = true;
            }
            if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
            {
                shiftKeyDown = true;
            }

            // Hits are typed as IwAObject so that face group nodes and brep sub-objects can both
            // come back in the same list.
            var subobjs = GetSubObjectsUnderCursor<IwAObject>();

            // Only the first hit is type-checked; later hits that are not a
            // VPGAMeshFaceGroupObject are skipped. Ctrl toggles each group, Shift adds to the selection, and
            // neither key starts a fresh selection.
            if (subobjs != null && subobjs.First() is VPGAMeshFaceGroupObject)
            {
                // This branch is taken when the active selection already holds mesh face groups.
                // Otherwise the else branch builds a new group selection whatever keys are held.
                var currentSelection = AbsExecutive.CurrentSelection as MeshFaceGroupSelection;
                if (currentSelection != null)
                {
                    bool createdNewSelection = false;
                    foreach (var subobj in subobjs)
                    {
					   var facegrpObj = (subobj as VPGAMeshFaceGroupObject);
                        if (facegrpObj == null)
                        {
                            continue;
                        }
                        var meshFaceGrp = facegrpObj.GetMeshFaceGroup();

                        if (ctrlKeyDown)
                        {
                            // Ctrl flips each hit group in or out of the existing selection by the
                            // group's UniqueId.
                            currentSelection.ToggleIndex(meshFaceGrp.UniqueId);
                        }
                        else
                        {
                            if (!shiftKeyDown)
                            {
                                // When neither key is held, one new selection replaces the
                                // current one, and every group hit is added to it.
                                if (!createdNewSelection)
                                {
                                    // The replacement is created only on the first group hit. For
                                    // example, with three group hits and no keys held, the result
                                    // is one new selection holding all three ids.
                                    currentSelection = AbstractTopologySelection.CreateSelection(AbsExecutive,
                                        TopologyType.MeshFaceGroup) as MeshFaceGroupSelection;
                                    createdNewSelection = true;
                                }
                                currentSelection.Add(meshFaceGrp.UniqueId);

                                // Reassigned on every group hit, with the same object each time
                                // after the first.
                                AbsExecutive.CurrentSelection = currentSelection;
                            }
                            else
                            {
                                // Shift extends the existing selection in place without replacing
                                // it.
                                currentSelection.Add(meshFaceGrp.UniqueId);

                            }
                        }

                        // Each affected group redraws its own highlight, and this node redraws
                        // after the loop.
                        facegrpObj.Invalidate(ValidationTypes.MeshGraphics);
                    }
                    
                    Invalidate(ValidationTypes.MeshGraphics);

                    return;
                }
                else
                {
                    // No group selection is active, so a new one is made and filled with every
                    // group hit. It then replaces whatever selection the executive held.
                    var meshFaceGroupSelection = AbstractTopologySelection.CreateSelection(AbsExecutive,
                        TopologyType.MeshFaceGroup) as MeshFaceGroupSelection;

                    foreach (var subobj in subobjs)
                    {
                        var facegrpObj = (subobj as VPGAMeshFaceGroupObject);
                        if (facegrpObj == null)
                        {
                            continue;
                        }
					    var meshFaceGrp = facegrpObj.GetMeshFaceGroup();

                        meshFaceGroupSelection.Add(meshFaceGrp.UniqueId);
                        facegrpObj.Invalidate(ValidationTypes.MeshGraphics);
                    }

                    AbsExecutive.CurrentSelection = meshFaceGroupSelection;

                    Invalidate(ValidationTypes.MeshGraphics);
                    return;
                }
            }
            else if (subobjs != null)
            {
				// The same hits are fetched a second time and passed to the base selection
				// helpers.
				var hits = GetSubObjectsUnderCursor<IwAObject>();
				if (ctrlKeyDown)
                {
                    // Ctrl toggles the hit sub-objects and returns without clearing.
                    ToggleSelection(hits);
                    return;
				}

				// check the current selection and/of clear for selecting this one
				if (!shiftKeyDown)
                {
                    ClearSelection();
                }

                // Shift keeps the earlier sub-selection, while no key clears it first. Both paths
                // then add the hits using the first hit's transform.
                AddToSelection(hits,true,GetFirstSubobjectTransform());
			}
            
        }

		public override string GetObjectStatusString()
        {
            // The brep executive's status is shown only when at least one brep sub-object is
            // selected. Otherwise a summary of the face group is built.
            if (BrepExec.GetSelectionCount() > 0 && BrepExec.CurrentSelection.GetSelectionCount() > 0)
            {
                return BrepExec.GetStatusString();
            }
            else
            {
                var fg = GetMeshFaceGroup();
                if (fg == null)
                {
                    return "Face Group Not Found";
                }

                // Only planes and cylinders add geometry to the summary. Other implicit surface
                // types report just the name and face count.
                var plane = fg.ImplicitSurface as ImplicitPlane;
                var cyl = fg.ImplicitSurface as ImplicitCylinder;

                var sb = new StringBuilder();
                sb.Append("Face Group - " + this.Name + " Faces =" + fg.FacesInGroup.Count.ToString());
                if (plane != null)
                {
                    // For each world axis, the axis is projected with the plane's axis and the
                    // angle between the plane axis and that projection is measured. If the
                    // projection is 1e-12 long or shorter it cannot be normalized, and the 90
                    // degree default is kept.
                    IwVector3d projectedVectX = default, projectedVectY = default, projectedVectZ = default;
					IwGeometryUtilities.VectorProjectToPlane(plane.Axis, IwVector3d.UnitZ, out projectedVectZ);
					double angInPlaneZ = 90.0;
					if (projectedVectZ.Length() > 1e-12) // vector can not be normalized
						angInPlaneZ = plane.Axis.AngleBetweenInDegrees(projectedVectZ);

					IwGeometryUtilities.VectorProjectToPlane(plane.Axis, IwVector3d.UnitX, out projectedVectX);
					double angInPlaneX = 90.0;
					if (projectedVectX.Length() > 1e-12) // vector can not be normalized
						angInPlaneX = plane.Axis.AngleBetweenInDegrees(projectedVectX);

					IwGeometryUtilities.VectorProjectToPlane(plane.Axis, IwVector3d.UnitY, out projectedVectY);
					double angInPlaneY = 90.0;
					if (projectedVectY.Length() > 1e-12) // vector can not be normalized
						angInPlaneY = plane.Axis.AngleBetweenInDegrees(projectedVectY);
               

					// Each angle is passed through SnapAndTruncate before being printed.
					angInPlaneX = IwMath.SnapAndTruncate(angInPlaneX);
					angInPlaneY = IwMath.SnapAndTruncate(angInPlaneY);
					angInPlaneZ = IwMath.SnapAndTruncate(angInPlaneZ);
					// The three angles are printed in X, Y, Z order, although they were computed
					// in Z, X, Y order.
					sb.Append(" Plane Origin = " + plane.Origin.ToString() + " Normal = " + plane.Axis.ToString() + " To Plane Angles = " + 
                        angInPlaneX + " " + angInPlaneY + " " + angInPlaneZ);
                }
                else if (cyl != null)
                {
                    // A cylinder reports its origin, axis, length and radius.
                    sb.Append(" Cyl Origin = " + cyl.Origin.ToString() + " Axis = " + cyl.Axis.ToString() + 
                        " Length = " + cyl.Length + " Radius = " + cyl.Radius);
                }
                return sb.ToString();

            }
        }

        /// <summary>
        /// Builds the fixed set of twelve category containers under the mesh's parent.
        /// UpdateContainer matches these names exactly, so renaming one here breaks the sorting
        /// there.
        /// </summary>
        public static void CreateDefaultMeshFaceGroupContainers(VPGAMeshObject meshObj)
        {
            // Creation happens only when the mesh's parent has at most one container child. Once
            // the set exists the count is above one, so later calls do nothing and no duplicates
            // are made.
            if (meshObj.Parent.GetChildren<MeshFaceGroupContainerCmd>().Size <= 1)
            {
           
                // Each container is made with the mesh's parent as owner, and its name is locked
                // against editing in the node tree.
                var zPlanesContainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
                zPlanesContainer.Name = "Z Planes";
                zPlanesContainer.IsNodeNameEditable = false;
                var xPlanesContainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
                xPlanesContainer.Name = "X Planes";
                xPlanesContainer.IsNodeNameEditable = false;
                var yPlanesContainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
                yPlanesContainer.Name = "Y Planes";
                yPlanesContainer.IsNodeNameEditable = false;
				var planesContainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
				planesContainer.Name = "Planes";
				planesContainer.IsNodeNameEditable = false;

				var zCylcontainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
                zCylcontainer.Name = "Z Cylinders";
                zCylcontainer.IsNodeNameEditable = false;
                var xCylcontainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
                xCylcontainer.Name = "X Cylinders";
                xCylcontainer.IsNodeNameEditable = false;
				var yCylcontainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
				yCylcontainer.Name = "Y Cylinders";
				yCylcontainer.IsNodeNameEditable = false;
				var cylcontainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
				cylcontainer.Name = "Cylinders";
				cylcontainer.IsNodeNameEditable = false;

				var spherecontainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
				spherecontainer.Name = "Spheres";
				spherecontainer.IsNodeNameEditable = false;

                var surffitContainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
                surffitContainer.Name = "Fit Surfaces";
                surffitContainer.IsNodeNameEditable = false;

				var conecontainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
				conecontainer.Name = "Cones";
				conecontainer.IsNodeNameEditable = false;

				var unknowncontainer = new MeshFaceGroupContainerCmd(meshObj.Parent);
				unknowncontainer.Name = "Unknown";
				unknowncontainer.IsNodeNameEditable = false;
			}
        }

        /// <summary>
        /// Styles this group by its face group's name and re-parents its parent node into the
        /// matching category. The category containers are made first so they exist for the matching
        /// step. The counter only affects groups named "Unknown".
        /// </summary>
        public void UpdateContainer(VPGAMeshObject meshObj, int counter)
        {
            // Every group is drawn half transparent, whatever its category.
            Transparency = 50;
            UseTransparency = true;

            CreateDefaultMeshFaceGroupContainers(meshObj);

            // The face group is used without a null check, so the owning container must already
            // hold a group with this Guid.
            var meshFaceGroup = GetMeshFaceGroup();

            var name = meshFaceGroup.Name;
            int matIndex = 0;
            // With a null name, no material is set, the node is still re-parented, and only names
            // that start with the group categories can match.
            if (name != null)
            {
                if (name.Contains("Plane"))
                {
                    // Plane names are split by the "Z Pl", "X Pl" and "Y Pl" fragments. Any other
                    // plane goes to the generic plane colours.
                    if (name.Contains("Z Pl"))
                    {
                        matIndex = meshObj.FindOrAddMaterialInstance("OliveDrab");
                        ObjecColorCrossHatch = System.Drawing.Color.LightCyan.ToIwColor();
                    }
                    else if (name.Contains("X Pl"))
                    {
                        matIndex = meshObj.FindOrAddMaterialInstance("LightPink");
                        ObjecColorCrossHatch = System.Drawing.Color.LavenderBlush.ToIwColor();
                    }
                    else if (name.Contains("Y Pl"))
                    {
                        matIndex = meshObj.FindOrAddMaterialInstance("PaleGreen");
                        ObjecColorCrossHatch = System.Drawing.Color.LightGreen.ToIwColor();
                    }
                    else
                    {
                        matIndex = meshObj.FindOrAddMaterialInstance("Aqua");
                        ObjecColorCrossHatch = System.Drawing.Color.Aquamarine.ToIwColor();
                    }
                }

                // These checks are separate ifs rather than else-ifs, so a name holding several
                // keywords takes the colours of the last match. For example, a name with both
                // "Cylinder" and "Cone" ends up with the cone material.
                if (name.Contains("Cylinder"))
                {
                    matIndex = meshObj.FindOrAddMaterialInstance("LightSalmon");
                    ObjecColorCrossHatch = System.Drawing.Color.LightPink.ToIwColor();
                }

                if (name.Contains("Sphere"))
                {
                    matIndex = meshObj.FindOrAddMaterialInstance("SandyBrown");
                    ObjecColorCrossHatch = System.Drawing.Color.SandyBrown.ToIwColor();
                }

                if (name.Contains("Cone"))
                {
                    matIndex = meshObj.FindOrAddMaterialInstance("PaleVioletRed");
                    ObjecColorCrossHatch = System.Drawing.Color.PaleVioletRed.ToIwColor();
                }
                if (name.Contains("Fit Surface"))
                {
                    matIndex = meshObj.FindOrAddMaterialInstance("Olive");
                    ObjecColorCrossHatch = System.Drawing.Color.PaleVioletRed.ToIwColor();
                }
                if (name.Contains("Unknown"))
                {
                    // Cycles through six materials by counter. For example, counter 7 gives 7 % 6
                    // = 1, which is Orange. A negative counter gives a negative remainder that
                    // matches no case, so matIndex stays 0.
                    switch (counter % 6)
                    {
                        case 0:
                        matIndex = meshObj.FindOrAddMaterialInstance("Teal");
                        break;
                        case 1:
						matIndex = meshObj.FindOrAddMaterialInstance("Orange");
						break;
						case 2:
						matIndex = meshObj.FindOrAddMaterialInstance("MediumSlateBlue");
						break;
						case 3:
						matIndex = meshObj.FindOrAddMaterialInstance("MediumSeaGreen");
						break;
						case 4:
						matIndex = meshObj.FindOrAddMaterialInstance("LightSeaGreen");
						break;
						case 5:
						matIndex = meshObj.FindOrAddMaterialInstance("Plum");
						break;
						case 6:
						matIndex = meshObj.FindOrAddMaterialInstance("DarkGoldenRod");
						break;
					}

					ObjecColorCrossHatch = System.Drawing.Color.LightGreen.ToIwColor();
                }

				// matIndex is still 0 when no keyword matched, so the group then gets the material
				// at index 0.
				meshFaceGroup.SetMaterialID(meshObj.Mesh, matIndex);

				var materialInstances = meshObj.MaterialInstances.GetChildren<IwMaterialInstance>();
				// The bounds check guards against an index past the end of the material list. In
				// that case the object colour is left unchanged.
				if (materialInstances.Size > matIndex)
                {
                    // The diffuse colour is read as a vector and converted as a normalized colour.
                    // A missing base material or definition leaves the colour unchanged.
                    var color = materialInstances[matIndex].BaseMaterial?.MaterialDef?.DiffuseColor;

                    if (color.HasValue)
                    {
                        ObjectColor = IwColor.FromIwVector3dNormalized(color.Value);
                        ObjectColorBackFaces = ObjectColor;
                    }
                }
            }

            // The node that gets re-parented is the parent of this object, not the object itself.
            var parent = Parent;

            bool foundRelatedContainer = false;
            var relFGInput = parent.GetNamedInput(RelatedFGName);
            if(relFGInput != null)
            {
                var relFGParent = relFGInput.Parent;
                if(relFGParent != null)
                {
                    // The parent is detached from its current owner before being added under the
                    // related group's parent, so it has only one owner at a time.
                    parent.Parent.RemoveChild(parent);
                    relFGParent.AddChild(parent);

                    foundRelatedContainer = true;
                }
            }

            if (foundRelatedContainer == false)
            {
				// The first container, in child order, whose name matches the parent's category
				// wins, and the loop then stops. If none matches, the parent stays where it is.
				var childMeshContainers = meshObj.Parent.GetChildren<MeshFaceGroupContainerCmd>();
				foreach (MeshFaceGroupContainerCmd container in childMeshContainers)
				{
					// "Z Cylinders" matches parent names containing "Z Cylinder", and the X and Y
					// variants and the plane variants below work the same way.
					if (container.Name.Contains("Z Cylinders") && parent.Name.Contains("Z Cylinder"))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.Contains("X Cylinders") && parent.Name.Contains("X Cylinder"))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.Contains("Y Cylinders") && parent.Name.Contains("Y Cylinder"))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.StartsWith("Cylinders") && parent.Name.StartsWith("Cylinder "))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.Contains("Z Planes") && parent.Name.Contains("Z Plane"))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.Contains("X Planes") && parent.Name.Contains("X Plane"))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.Contains("Y Planes") && parent.Name.Contains("Y Plane"))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.StartsWith("Planes") && parent.Name.StartsWith("Plane "))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.StartsWith("Planes") && parent.Name.StartsWith("Offset Plane"))
					{
						parent.Parent.RemoveChild(parent);

						var selectionInput = parent.GetNamedInput("MFG Selection");
						if (selectionInput != null)
						{
							selectionInput.Parent.AddChild(parent);
							break;
						}

						container.AddChild(parent);
						break;
					}
					else if (container.Name.StartsWith("Spheres") && parent.Name.StartsWith("Sphere "))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.StartsWith("Cones") && parent.Name.StartsWith("Cone "))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.StartsWith("Fit Surfaces") && parent.Name.StartsWith("Fit"))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
					else if (container.Name.Contains("Unknown") && Name.StartsWith("Unknown "))
					{
						parent.Parent.RemoveChild(parent);
						container.AddChild(parent);
						break;
					}
				}
			}

            // The object viewer is refreshed once at the end so it shows the moved node.
            GlobalCore.UICallback.RefreshObjectViewer();
        }

        /// <summary>
        /// Rebuilds this node's brep from the group's fitted surface, adding a wire that shows the
        /// axis or normal, and then repeats the rebuild on dependent groups. The method returns
        /// with no change when the group or its implicit surface is missing.
        /// </summary>
        public void UpdateBrepFromImplicitSurface()
        {
            var meshfg = GetMeshFaceGroup();

            if (meshfg == null)
            {
                return;
            }

            if (meshfg.ImplicitSurface == null)
            {
                return;
            }

            if (meshfg.ImplicitSurface.ExplicitSurface == null)
            {
                // The explicit surface is created on demand the first time it is needed.
                meshfg.ImplicitSurface.CreateExplicitSurface();
            }

            var pSurf = meshfg.ImplicitSurface.ExplicitSurface;

            // If no explicit surface can be made, the brep stays as it was. The invalidation and
            // the downstream updates still run.
            if (pSurf != null)
            {
                IwBrep primBrep = new IwBrep();
                // The surface is copied so that the new brep owns its own instance, separate from
                // the face group's surface.
                pSurf.Copy(out var psnsurf);
                primBrep.CreateFaceFromSurface(psnsurf, pSurf.NaturalUVDomain, out var prface);

                // Only the first matching cast among these is used, tested in the order cylinder,
                // cone, sphere, plane.
                ImplicitCylinder cyl = meshfg.ImplicitSurface as ImplicitCylinder;
                ImplicitCone cone = meshfg.ImplicitSurface as ImplicitCone;
                ImplicitPlane plane = meshfg.ImplicitSurface as ImplicitPlane;
                ImplicitSphere sphere = meshfg.ImplicitSurface as ImplicitSphere;

                if (cyl != null)
                {
                    var imPt = cyl.Origin;
                    // The axis line runs from the origin along Axis times Length. For example,
                    // origin (0,0,0), axis (0,0,1) and length 10 give an end point of (0,0,10).
                    var endPoint = imPt + cyl.Axis * cyl.Length;
                    IwCurve ivalIntersection = new IwLine(3, imPt, endPoint);

                    // Each end point becomes a vertex in its own shell in the infinite region, and
                    // a wire edge then joins the two.
                    primBrep.MakeShellVertex(primBrep.InfiniteRegion, imPt, out var shell, out var vertex1);
                    primBrep.MakeShellVertex(primBrep.InfiniteRegion, endPoint, out var shell2, out var vertex2);

                    primBrep.MakeWireEdge(primBrep.InfiniteRegion, vertex1, vertex2, ivalIntersection,
                        ivalIntersection.NaturalInterval, IwOrientationType.Unknown, out var totalWirebodyEdge);

                    Brep = primBrep;
                }
                else if (cone != null)
                {
                    var imPt = cone.Origin;
                    // A cone uses its height, not a length, for the axis line.
                    var endPoint = imPt + cone.Axis * cone.Height;
                    IwCurve ivalIntersection = new IwLine(3, imPt, endPoint);

                    primBrep.MakeShellVertex(primBrep.InfiniteRegion, imPt, out var shell, out var vertex1);
                    primBrep.MakeShellVertex(primBrep.InfiniteRegion, endPoint, out var shell2, out var vertex2);

                    primBrep.MakeWireEdge(primBrep.InfiniteRegion, vertex1, vertex2, ivalIntersection,
                        ivalIntersection.NaturalInterval, IwOrientationType.Unknown, out var totalWirebodyEdge);

                    Brep = primBrep;
                }
                else if (sphere != null)
                {
                    var imPt = sphere.Origin;

                    // A sphere gets only a vertex at its centre, with no edge.
                    primBrep.MakeShellVertex(primBrep.InfiniteRegion, imPt, out var shell, out var vertex1);

                    Brep = primBrep;
                }
                else if (plane != null)
                {
                    var inter = pSurf.NaturalUVDomain;
                    IwVector3d imPt = default, normalAtPoint = default, evalPoint = default;

                    // The normal's anchor point is taken at the middle of the UV domain. Its
                    // length is based on the distance from that point to the domain's minimum
                    // corner.
                    pSurf.EvaluatePoint(inter.Evaluate(0.5, 0.5), out imPt);
                    pSurf.EvaluateNormal(inter.Evaluate(0.5, 0.5), true, true, out normalAtPoint);
                    pSurf.EvaluatePoint(inter.Min, out evalPoint);
                    var distToSide = imPt.DistanceBetween(evalPoint);

                    normalAtPoint.Unitize();

                    // The unit normal is scaled to one tenth of that distance. For example, a
                    // distance of 20 gives a normal wire 2 units long.
                    normalAtPoint = normalAtPoint * distToSide / 10;

                    var startPoint = imPt;
                    primBrep.MakeShellVertex(primBrep.InfiniteRegion, startPoint, out var shell, out var vertex1);

                    var endPoint = startPoint + normalAtPoint;
                    primBrep.MakeShellVertex(primBrep.InfiniteRegion, endPoint, out var shell2, out var vertex2);

                    IwCurve ivalIntersection = new IwLine(3, startPoint, endPoint);

                    primBrep.MakeWireEdge(primBrep.InfiniteRegion, vertex1, vertex2, ivalIntersection,
                        ivalIntersection.NaturalInterval, IwOrientationType.Unknown, out var totalWirebodyEdge);

                    Brep = primBrep;
                }
                else
                {
                    // Any other surface type gets the face only, with no extra wire.
                    Brep = primBrep;
                }
            }

            if (Brep != null)
            {
                // New IDs are generated for the rebuilt brep so its sub-objects can be identified
                // for picking.
                Brep.IDMappersGenerateUniqueIDs();
            }
            Invalidate(ValidationTypes.AllGraphics | ValidationTypes.GraphicAttributes |
                ValidationTypes.AllGraphics | ValidationTypes.MeshGraphics);

            // Output nodes that are face group containers get their own face group rebuilt too.
            // This carries the change down the chain of dependent groups.
            var outputs = GetOutputs();
            if(outputs != null)
            { 
                foreach(var vpgaNode in outputs)
                {
                    var containedFG = vpgaNode as MeshFaceGroupContainerCmd;
                    var fgContained = containedFG?.FaceGroupObject;

                    fgContained?.UpdateBrepFromImplicitSurface();
                }
            }
        }

        public MeshContainerCmd GetOwningMeshContainer()
        {
            // Walks up the parents and returns the nearest MeshContainerCmd ancestor. The walk
            // ends with null when it reaches the root, and the starting node itself is never
            // tested.
            var curr = (GraphNode)this;
            GraphNode par;

            do
            {
                par = curr.Parent;
                if (par is MeshContainerCmd)
                {
                    return par as MeshContainerCmd;
                }

                curr = par;
            } while (par != null);

            return null;
        }

        public MeshFaceGroup GetMeshFaceGroup()
        {
            // There is no container, so there is no mesh to search and null is returned.
            var owningContainer = GetOwningMeshContainer();
            if (owningContainer == null)
            {
                return null;
            }

            var meshObj = owningContainer.MeshObject;
            if (meshObj == null)
            {
                // A container without a mesh object is treated as a broken state. An assertion is
                // raised and null is returned.
                IwAssert.Fails();
                return null;
            }
            // The lookup goes by GuidOfFaceGroup, so a Guid that matches no group in the mesh
            // gives whatever FindFaceGroup returns for that case.
            return meshObj.Mesh.FaceGroupContainer.FindFaceGroup(GuidOfFaceGroup);
        }

        public void UpdateGeometry()
        {
            // The parent must be a MeshFaceGroupContainerCmd. It recomputes the group geometry
            // first, so the surface read next is the updated one.
            var containerCmd = Parent as MeshFaceGroupContainerCmd;
            containerCmd.UpdateFaceGroupGeometry();

            var surface = GetMeshFaceGroup().ImplicitSurface.ExplicitSurface;
            var extent = surface.CalculateBoundingBox();
            // The tolerance scales with the size of the surface. For example, a bounding-box
            // diagonal of 140 gives 140 / 1.4 * 1e-6 = 1e-4.
            var tol = extent.DiagonalVector.Length() / 1.4 * 0.000001;
            var primBrep = new IwBrep();
            primBrep.SetTolerance(tol, false);
            surface.Copy(out var psnsurf);
            // Unlike UpdateBrepFromImplicitSurface, this builds the face only, with no axis or
            // normal wire.
            primBrep.CreateFaceFromSurface(psnsurf, psnsurf.NaturalUVDomain, out var prface);

            Brep = primBrep;

            Invalidate(ValidationTypes.AllGraphics | ValidationTypes.AllGraphics | ValidationTypes.MeshGraphics);
            Invalidate(ValidationTypes.AllGraphics);
        }

        public override string GetTypeName()
        {
            return "Face Group";
        }

        public override string ToString()
        {
            return Name;
        }
        public override void UpdateGraphicCache()
        {
            // The base cache is rebuilt only when the all-graphics bit is clear, and the bit is
            // set again right after the rebuild.
            if (IsValid(ValidationTypes.AllGraphics) == false)
            {
                // Let the base class execute its work
                base.UpdateGraphicCache();

                // Set the global validation bit to tell the system that cache is valid
                Validate(ValidationTypes.AllGraphics);
            }
            // Mesh attributes are refreshed separately, so a hover or selection change that clears
            // only MeshGraphics avoids a full rebuild.
            if (IsValid(ValidationTypes.MeshGraphics) == false)
            {
                SetAllMeshesAttributes(true);
            }
        }

        public override bool BecomesTransparentOnEditing()
        {
            // This node stays opaque while it is being edited.
            return false;
        }

        /// <summary>
        /// Set the mesh attributes for how the cross hatching mesh should be drawn
        /// </summary>
        public override void SetCrossHatchMeshAttributes(MeshTypes meshType)
        {
            // The collection for the requested mesh type is looked up on this node. A missing
            // collection leaves the drawing attributes unchanged.
            MeshCollection meshCollection = GetMeshCollection(meshType);

            if (meshCollection == null)
            {
                return; // no support for the mesh type, return nothing
            }

            var activeSelectionFilter = Global.OpenContext.ObjectExec.ActiveSelectionFilter;

            // This section initializes these values which goverd how the mesh should be drawn
            bool highlighted = false;
			bool selected = false;

			// Whole-object selection comes from the object executive.
			selected = Global.OpenContext.ObjectExec.IsObjectSelected(this);

			// Whole-object selection is switched off while any brep sub-object is selected, so
			// that only the picked sub-objects show as selected.
			if (BrepExec.CurrentSelection is { } currSel && currSel.GetSelectionCount() > 0)
			{
				selected = false;
			}

			var meshobj = GetOwningMeshContainer().MeshObject;
            var meshExec = meshobj.MeshExec;
            var fg = GetMeshFaceGroup();

            var id = Enumerable.Empty<int>();

            {
                // Ids of brep faces that are truly selected, or null when the current
                // sub-selection is not a face selection.
                var trueFace = BrepExec.CurrentSelection as FaceSelection;
                HashSet<int> trueFaceInd = null;
                if (trueFace != null)
                {
                    trueFaceInd = trueFace.Selection;
                }

                var hitSubobj = this.GetSubObjectsUnderCursor<IwFace>();
                HashSet<int> faceind = null;
                // Hovered brep faces are collected only when the selection filter is not mesh face
                // group. With that filter the group is highlighted as a whole instead.
                if (hitSubobj != null && activeSelectionFilter != TopologyType.MeshFaceGroup)
                {
                    faceind = new HashSet<int>();
                    foreach (var fac in hitSubobj)
                    {
                        if (fac == null)
                        {
                            continue;
                        }
                        faceind.Add(fac.UniqueId);
                    }
                }

                // The whole group is highlighted when its viewer node, or an ancestor of it, is
                // hovered, or when the cursor is on it under the mesh face group filter.
                if ((Global.IsObjectViewerNodeOrAncestorUnderMouse(this) ||
                    (Global.ObjectUnderMouse == this &&
                    Global.OpenContext.ObjectExec.ActiveSelectionFilter == TopologyType.MeshFaceGroup)))
                {
                    highlighted = true;
                }

                var nodesInEditGraph = false;
                if (this == Global.OpenContext.GraphicObjContainer.EditObject)
                {
                    nodesInEditGraph = true;
                }

                // A hovered face on this node, outside edit mode, highlights the whole group.
                // Per-face hover is then cleared so that the face is not also drawn separately.
                if (Global.ObjectUnderMouse == this)
                {
                    if (Global.HitUnderMouse.HasValue && !nodesInEditGraph)
                    {
                        var hitFaceTag = Global.HitUnderMouse.Value.hitSubObject as IwFace;
                        if (hitFaceTag != null)
                        {
                            highlighted = true;
                            faceind = null;
                        }
                    }
                }

                // Only the screen-space edge mesh of the cross-hatch collection gets attributes
                // here.
                if (meshCollection.ScreenMeshEdgeGCM != null)
                {
                    var iwMatInst = MaterialInstances != null ? MaterialInstances.GetChildren<IwMaterialInstance>() : null;

                    // Set the mesh attributes for this type of mesh
                    meshCollection.ScreenMeshEdgeGCM.SetAttributes(Brep, trueFaceInd, faceind, selected, highlighted, false, true);
                }
            }
        }

        public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
        {
            var meshobj = GetOwningMeshContainer().MeshObject;
            var meshExec = meshobj.MeshExec;
            var faceGroup = GetMeshFaceGroup();

            var highlighted = false;
            var selected = false;

            selected = Global.OpenContext.ObjectExec.IsObjectSelected(this);

            var crosshatchMesh = GetMeshCollection(meshType);
            if (crosshatchMesh == null)
            {
                return;
            }

            // Without a screen-space edge mesh there is nothing to style, so the method returns.
            var screenSpaceCurveMesh = crosshatchMesh.ScreenMeshEdgeGCM;

            if (screenSpaceCurveMesh == null)
            {
                return;
            }

            if (Global.IsObjectOrAncestorUnderMouse(this))
            {
                highlighted = true;
            }

            var selSubobj = BrepExec.CurrentSelection;

            // As with faces, a non-empty brep sub-selection turns off whole-object selection.
            if ((BrepExec.CurrentSelection is { } currSel) && currSel.GetSelectionCount() > 0)
            {
                selected = false;
            }

            HashSet<int> EdgeId = null;
            // Selected edge ids are passed only when the sub-selection holds edges. Otherwise null
            // is passed.
            if (selSubobj is EdgeSelection)
            {
                EdgeId = new HashSet<int>(selSubobj.GetSelectedIds());
            }

            var hitSubobj = this.GetSubObjectIdsUnderCursor<IwEdge>();
            var verthit = this.GetSubObjectIdsUnderCursor<IwVertex>();
            // With faces hidden, the edges take the object colour. In the light theme a near-white
            // colour, with every component above 0.8, is halved; for example (0.9, 0.9, 0.9)
            // becomes (0.45, 0.45, 0.45).
            if (HideFaces)
            {
                var diffCol = ObjectColor.ToVector3d();

                if (Global.PlatformSettings.ApplicationColorTheme == UIColorThemeType.Light && diffCol.x > 0.8 && diffCol.y > 0.8 && diffCol.z > 0.8)
                {
                    diffCol = diffCol / 2.0;
                }

                var adjustedColor = IwColor.FromIwVector3dNormalized(diffCol);

                screenSpaceCurveMesh.BaseColor = adjustedColor;
            }
            else
            {
                screenSpaceCurveMesh.BaseColor = Global.PlatformSettings.EdgeStandardColor;
            }

            // Hovering a single edge or vertex cancels the whole-object highlight, so only that
            // element is highlighted.
            if (hitSubobj.Count > 0 || verthit.Count > 0)
            {
                highlighted = false;
            }

            screenSpaceCurveMesh.SetAttributes(Brep, EdgeId, hitSubobj, selected, highlighted, false, true);

            // Highlighted or selected edges are drawn with depth testing off, and other edges keep
            // it on.
            if (highlighted | selected)
            {
                screenSpaceCurveMesh.DisableZBuffer = true;
            }
            else
            {
                screenSpaceCurveMesh.DisableZBuffer = false;
            }
        }

        public override void SelectionOn(SelectAction action)
        {
            var vgo = GetOwningMeshContainer().MeshObject;

            var fg = GetMeshFaceGroup();
            // Face indices in the group are shifted up by one to form the ids used by the mesh
            // face selection. For example, face 0 becomes id 1.
            var faceList = new IwTArray<int>(fg.FacesInGroup.Count);
            foreach (var face in fg.FacesInGroup)
            {
                faceList.Add(face + 1);
            }

            // When the mesh's current selection is another kind, it is cleared and replaced by a
            // new face selection. An existing face selection is extended instead.
            var selectionList = vgo.MeshExec.CurrentSelection as MeshFaceSelection;
            if (selectionList == null)
            {
                vgo.MeshExec.ClearSelection();
                selectionList = new MeshFaceSelection(vgo.MeshExec);
                selectionList.AddIDArray(faceList);
                vgo.MeshExec.CurrentSelection = selectionList;
            }
            else
            {
                selectionList.AddIDArray(faceList);
            }

			vgo.Invalidate(ValidationTypes.MeshGraphics);

			// The object executive is told about the selection after the mesh faces are set, and
			// the status line is then printed.
			Global.OpenContext.ObjectExec.SelectCallbackAddObject(this, action);
            PrintWindowStatus();
        }
        public override void SelectionOff()
        {
            var vgo = GetOwningMeshContainer().MeshObject;

			var fg = GetMeshFaceGroup();
            var faceList = new IwTArray<int>(fg.FacesInGroup.Count);
            // The same plus-one ids built in SelectionOn are rebuilt here, so that exactly those
            // faces are removed.
            foreach (var face in fg.FacesInGroup)
            {
                faceList.Add(face + 1);
            }

            var selectionList = vgo.MeshExec.CurrentSelection as MeshFaceSelection;
            if (selectionList != null)
            {
                foreach (var face in faceList)
                {
                    selectionList.Remove(face);
                }
            }

            vgo.Invalidate(ValidationTypes.MeshGraphics);

			// Any brep sub-object selection on this node is also cleared.
			BrepExec.ClearSelection();
        }

        public override void SetScreenSpaceVertexMeshAttributes(MeshTypes meshType)
        {
            var meshobj = GetOwningMeshContainer().MeshObject;
            var meshExec = meshobj.MeshExec;
            var faceGroup = GetMeshFaceGroup();

            var highlighted = false;
            var selected = false;

            selected = Global.OpenContext.ObjectExec.IsObjectSelected(this);

            var selSubobj = BrepExec.CurrentSelection;

            // A non-empty brep sub-selection turns off whole-object selection here as well.
            if ((BrepExec.CurrentSelection is { } currSel) && currSel.GetSelectionCount() > 0)
            {
                selected = false;
            }
            var crosshatchMesh = GetMeshCollection(meshType);
            if (crosshatchMesh == null)
            {
                return;
            }

            var screenSpacePointMesh = crosshatchMesh.ScreenMeshPointGCM;

            if (screenSpacePointMesh == null)
            {
                return;
            }
            // Vertex points use the platform's low-valence vertex colour as their base.
            screenSpacePointMesh.BaseColor = Global.PlatformSettings.LowValenceVertexColor;

            HashSet<int> VertexId = null;
            // Selected vertex ids are passed only when the sub-selection holds vertices.
            if (selSubobj is VertexSelection)
            {
                VertexId = new HashSet<int>(selSubobj.GetSelectedIds());
            }

            // Whole-object selection is switched back on for any selected object that is not being
            // edited. This can undo the sub-selection check above.
            if (Global.OpenContext.ObjectExec.IsObjectSelected(this) && this != Global.OpenContext.GraphicObjContainer.EditObject)
            {
                selected = true;
            }


            
            if (Global.IsObjectOrAncestorUnderMouse(this))
            {
                highlighted = true;
            }

            var brep = Brep;

            // A hit on this node with no sub-object means the body itself is hovered, so it is
            // highlighted.
            if (Global.ObjectUnderMouse == this)
            {
                if (Global.HitUnderMouse.HasValue)
                {
                    var hitFaceTag = Global.HitUnderMouse.Value.hitSubObject;
                    if (hitFaceTag == null)
                    { 
                        highlighted = true;
                    }
                }
            }
            var hitSubobj = this.GetSubObjectIdsUnderCursor<IwVertex>();
            var edgehit = this.GetSubObjectIdsUnderCursor<IwEdge>();

            // Hovering a single vertex or edge cancels the whole-object highlight.
            if (hitSubobj.Count > 0 || edgehit.Count > 0)
            {
                highlighted = false;
            }

            screenSpacePointMesh.SetAttributes(brep, VertexId, hitSubobj, selected, highlighted, false, true);
           
            if(highlighted | selected)
            {
                screenSpacePointMesh.DisableZBuffer = true;
            }
            else
            {
                screenSpacePointMesh.DisableZBuffer = false;
            }
        }

        public override void SetAllMeshesAttributes(bool staticMeshModified = true)
        {
			// Attribute updates are skipped during dynamic viewing and whenever the mesh-graphics
			// bit is already valid.
			if (Global.DynamicViewingModeActive == true)
			{
				return;
			}
			if (IsValid(ValidationTypes.MeshGraphics) == true)
			{
				return;
			}
			// Edges, vertices, shaded faces and cross-hatch are each refreshed, and the bit is
			// then marked valid. Later calls do nothing until something invalidates MeshGraphics
			// again.
			SetScreenSpaceEdgeMeshAttributes(MeshTypes.TriangularMesh);
			SetScreenSpaceVertexMeshAttributes(MeshTypes.TriangularMesh);
			SetShadedMeshAttributes(MeshTypes.TriangularMesh);
			SetCrossHatchMeshAttributes(MeshTypes.BrepCrossHatchMesh);

			Validate(ValidationTypes.MeshGraphics);
		}

        /// <summary>
        /// Set the mesh attributes for how the shaded mesh should be drawn
        /// </summary>
        public override void SetShadedMeshAttributes(MeshTypes meshType)
        {
            MeshCollection meshCollection = GetMeshCollection(meshType);
            if (meshCollection == null)
            {
                return; // no support for the mesh type, return nothing
            }

            var activeSelectionFilter = Global.OpenContext.ObjectExec.ActiveSelectionFilter;

            // This section initializes these values which govern how the mesh should be drawn
            bool highlighted = false;
			bool selected = false;

			// The shaded mesh shows as selected only when this object is selected and is not the
			// object being edited.
			if (Global.OpenContext.ObjectExec.IsObjectSelected(this) && this != Global.OpenContext.GraphicObjContainer.EditObject)
			{
				selected = true;
			}

			if (Global.IsObjectOrAncestorUnderMouse(this))
            {
                highlighted = true;
            }

            // The brep face selection, or null, is passed so that selected faces can be shaded
            // differently.
            var selSubobj = BrepExec.CurrentSelection as FaceSelection;

            if (Global.ObjectUnderMouse == this)
            {
                if (Global.HitUnderMouse.HasValue)
                {
                    var hitFaceTag = Global.HitUnderMouse.Value.hitSubObject;
                    if (hitFaceTag == null)
                    {
                        highlighted = true;
                    }
                }
            }

            var hitSubobj = this.GetSubObjectIdsUnderCursor<IwVertex>();
            var edgehit = this.GetSubObjectIdsUnderCursor<IwEdge>();

            // Hovering a vertex or edge cancels the whole-object highlight, matching the edge and
            // vertex meshes.
            if (hitSubobj.Count > 0 || edgehit.Count > 0)
            {
                highlighted = false;
            }

            if (meshCollection.ShadedMeshGCM != null)
            {
                // Material instances are passed only when this node has any.
                IwTArray<IwMaterialInstance> iwMatInst = null;
                if (MaterialInstances != null)
                {
                    iwMatInst = MaterialInstances.GetChildren<IwMaterialInstance>();
                }

                // Set the mesh attributes for this type of mesh
                meshCollection.ShadedMeshGCM.SetAttributes(this, BrepExec.Brep, iwMatInst, selSubobj, selected, null, highlighted, false, false);

				// A highlighted or selected shaded mesh is drawn with depth testing off.
				if (highlighted | selected)
				{
					meshCollection.ShadedMeshGCM.DisableZBuffer = true;
				}
				else
				{
					meshCollection.ShadedMeshGCM.DisableZBuffer = false;
				}
			}
		}

        public override void Edit(EditOptionsFlags options = EditOptionsFlags.None)
        {
			// The group's faces are removed from the mesh face selection, and the brep
			// sub-selection is cleared, before the edit mode starts.
			SelectionOff();

            var vgaCmdMode = new VPGACommandModeDistributor(this);

            // Editing runs as a command mode pushed onto the global controller.
            Global.CommandModeController.PushCommandMode(vgaCmdMode);
        }

        public override Uri GetURI()
        {
            // Returns a fixed resource URI for this type.
            return new Uri("avares://PowerSurfacingStudio/Resources/Brep_To_Subd_32.png");
        }
    }
}
