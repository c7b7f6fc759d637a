/*
 * Wraps a polygon mesh as a scene object that can be edited, picked, selected and drawn. The mesh
 * lives in a MeshExecutive attached as AbsExecutive, and the Mesh and MeshExec properties reach it
 * through that executive. The parameter properties, stored by key through GetValue and SetValue,
 * tune the region-growing selection in FindAllSubObjectsUnderCursor. A hover or click goes from
 * Pick or RayFire to SetHitUnderMouse, which widens a face hit into a face set or redirects it to
 * a face-group object; the selection methods then update MeshExec.CurrentSelection. Drawing goes
 * from UpdateMeshes to CreateGraphicsMesh or its one-to-one variants, which build GPU caches
 * grouped by material, and SetShadedMeshAttributes then pushes selection and hover state onto
 * them, with graphics face IDs being face index plus one.
 */
using ACadSharp.Entities;

using Teltazo.Imaging;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;


namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Names the stored form of this class and its version; the PersistedField numbers on the
    /// fields below key each stored value within that contract.
    /// </summary>
    [Serializable, PersistedContract("psiw.vpgatoplevelobjects.vpgameshobject", 1)]
    public class VPGAMeshObject : AbsGeometricObject
    {
        #region [ Parameterized Properties ]

        /// <summary>
        /// Area angle limit for the SelectByAngle mode; it is multiplied by the full
        /// adjustmentFactor, so a factor of 1.5 turns the default 20 into 30.
        /// </summary>
        [Param(Title = "MeshSelMaxAreaAngle", Default = 20, Min = 0, Max = 180, Inc = 1), DialogDefaultable]
        public double MeshSelMaxAreaAngle
        {
            get
            {
                return GetValue<double>("MeshSelMaxAreaAngle");
            }
            set
            {
                SetValue("MeshSelMaxAreaAngle", value);
            }
        }

        /// <summary>
        /// Per-face angle limit; SelectByAngle scales it with a damped factor (adjustmentFactor 1.6
        /// gives 1.2, so the default 5 becomes 6), and SelectPlane uses it, scaled by the full
        /// factor, as its angle limit.
        /// </summary>
        [Param(Title = "MeshSelMaxFaceAngle", Default = 5, Min = 0, Max = 180, Inc = 0.5), DialogDefaultable]
        public double MeshSelMaxFaceAngle
        {
            get
            {
                return GetValue<double>("MeshSelMaxFaceAngle");
            }
            set
            {
                SetValue("MeshSelMaxFaceAngle", value);
            }
        }

        [Param(Title = "MeshAreaSelectionInteriorFillRings", Default = 2, Min = 0, Max = 180, Inc = 1), DialogDefaultable]
        public int MeshAreaSelectionInteriorFillRings
        {
            get
            {
                return GetValue<int>("MeshAreaSelectionInteriorFillRings");
            }
            set
            {
                SetValue("MeshAreaSelectionInteriorFillRings", value);
            }
        }

        /// <summary>
        /// Angle limit for the SelectAnyAnalytic, SelectCylinder, SelectSphere and SelectCone
        /// modes, multiplied by adjustmentFactor before the ring search.
        /// </summary>
        [Param(Title = "CylinderSelectionAngle", Default = 10, Min = 0, Max = 180, Inc = 1), DialogDefaultable]
        public double CylinderSelectionAngle
        {
            get
            {
                return GetValue<double>("CylinderSelectionAngle");
            }
            set
            {
                SetValue("CylinderSelectionAngle", value);
            }
        }

        /// <summary>
        /// Deviation tolerance as a percent of model size, which every analytic mode uses, plane
        /// included: a box diagonal of 14 gives a model size of 10, and the default 2 percent gives
        /// a tolerance of 0.2.
        /// </summary>
        [Param(Title = "CylinderMaxDeviationPercent", Default = 2, Min = 0, Max = 180, Inc = 0.5), DialogDefaultable]
        public double CylinderMaxDeviationPercent
        {
            get
            {
                return GetValue<double>("CylinderMaxDeviationPercent");
            }
            set
            {
                SetValue("CylinderMaxDeviationPercent", value);
            }
        }

        [Param(Title = "PlaneSelectionAngle", Default = 5, Min = 0, Max = 180, Inc = 1), DialogDefaultable]
        public double PlaneSelectionAngle
        {
            get
            {
                return GetValue<double>("PlaneSelectionAngle");
            }
            set
            {
                SetValue("PlaneSelectionAngle", value);
            }
        }

        [Param(Title = "PlaneMaxDeviationPercent", Default = 2, Min = 0, Max = 180, Inc = 0.5), DialogDefaultable]
        public double PlaneMaxDeviationPercent
        {
            get
            {
                return GetValue<double>("PlaneMaxDeviationPercent");
            }
            set
            {
                SetValue("PlaneMaxDeviationPercent", value);
            }
        }

        [Param(Title = "StepBackRings", Default = 0, Min = 0, Max = 180, Inc = 1), DialogDefaultable]
        public int StepBackRings
        {
            get
            {
                return GetValue<int>("StepBackRings");
            }
            set
            {
                SetValue("StepBackRings", value);
            }
        }

        [Param(Title = "SelectionFillHoleSize", Default = 30, Min = 0, Max = 180, Inc = 1), DialogDefaultable]
        public int SelectionFillHoleSize
        {
            get
            {
                return GetValue<int>("SelectionFillHoleSize");
            }
            set
            {
                SetValue("SelectionFillHoleSize", value);
            }
        }



        /// <summary>
        /// When true, CreateGraphicsMesh and CreateGraphicsMeshOneToOne add line segments sampled
        /// from each face group's surface to the edge cache.
        /// </summary>
        [Param(Title = "ShowGeometry", Default = false), DialogDefaultable]
        public bool ShowGeometry
        {
            get
            {
                return GetValue<bool>("ShowGeometry");
            }
            set
            {
                SetValue("ShowGeometry", value);
                Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);
                // The edge overlay is built only during a mesh rebuild, so the caches are marked
                // stale and every view is repainted for the change to show.
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Not stored under its own key: it reads and writes DisplayMaterials, which Edit sets true
        /// and EndEditing sets false, so its value follows the editing state.
        /// </summary>
        [Param(Title = "ShowGroups", Default = true), DialogDefaultable]
        public bool ShowGroups
        {
            get
            {
                return DisplayMaterials;
            }
            set
            {

                DisplayMaterials = value;
            }
        }


        [Param(Title = "LockedDownForReverseEngineering", Default = false), DialogDefaultable]
        public bool LockedDownForReverseEngineering
        {
            get
            {
                return GetValue<bool>("LockedDownForReverseEngineering");
            }
            set
            {
                SetValue("LockedDownForReverseEngineering", value);
            }
        }

        #endregion [ Parameterized Properties ]


        /// <summary>
        /// Null when AbsExecutive is not a MeshExecutive, which is the case after the owner-only or
        /// parameterless constructor and whenever a constructor ran inside a database operation;
        /// most members below require it.
        /// </summary>
        public SubCommands.MeshExecutive MeshExec
        {
            get { return AbsExecutive as SubCommands.MeshExecutive; }
        }

        /// <summary>
        /// The box is held by the executive rather than by this object, so reading or writing it
        /// requires AbsExecutive to be set.
        /// </summary>
        public override IwExtent3d LocalBoundingBox
        {
            get
            {
                return AbsExecutive.LocalBoundingBox;
            }
            set
            {
                AbsExecutive.LocalBoundingBox = value;
                // Reading ObjectOffset and writing the same value back runs its setter again, so
                // any logic in that setter runs against the new box.
                var type = ObjectOffset;
                ObjectOffset = type;
            }
        }

        #region SubD
        /// <summary>
        /// Persisted field 1, on by default; the setter marks wire graphics stale so the highlight
        /// state redraws.
        /// </summary>
        [PersistedField(1)] private bool m_highlightSubD = true;

        public bool HighlightSubDMesh
        {
            get { return m_highlightSubD; }
            set
            {
                m_highlightSubD = value;
                Invalidate(ValidationTypes.WireGraphics);
            }
        }

        [PersistedField(2)] private bool m_displayOpenEdge;
        public bool DisplayOpenEdge
        {
            get { return m_displayOpenEdge; }
            set
            {
                m_displayOpenEdge = value;
            }
        }

        [PersistedField(3)] private SubDDisplayMode m_displayMode;
        public SubDDisplayMode DisplayMode
        {
            get { return m_displayMode; }
            set
            {
                m_displayMode = value;

                // A new display mode marks wire, shaded-mesh and geometry data stale so the next
                // update rebuilds them.
                Invalidate(ValidationTypes.WireGraphics | ValidationTypes.MeshGraphics | ValidationTypes.Geometry);
                Invalidate(ValidationTypes.WireGraphics);
                Invalidate(ValidationTypes.MeshGraphics);
            }
        }
        #endregion

        /// <summary>
        /// The getter tolerates a missing executive and returns null, but the setter requires
        /// MeshExec to exist.
        /// </summary>
        public IwMesh Mesh
        {
            get
            {
                if (MeshExec == null)
                {
                    return null;
                }
                return MeshExec.Mesh;
            }
            set
            {
                MeshExec.Mesh = value;
            }
        }

        /// <summary>
        /// Persisted field 4: curves that CreateStrokeMesh projects onto the mesh and draws as
        /// green ribbons; null means there are no strokes.
        /// </summary>
        [field: PersistedField(4)]
        public IwTArray<IwCurve> Strokes { get; set; }

        #region Constructors (5)

        //Default empty construtor
        public VPGAMeshObject() : this(null)
        {
            // The owner constructor this chains to with a null owner already applies these colors
            // outside database operations; here they are set again unconditionally, and no
            // executive is created, so Mesh stays null until one is attached.
            ObjectColor = Global.PlatformSettings.MeshDefaultColor;
            ObjectColorBackFaces = Global.PlatformSettings.MeshDefaultBackFaceColor;
            EdgeColor = Global.PlatformSettings.EdgeStandardColor;
            VertexColor = Global.PlatformSettings.VertexStandardColor;
        }

        // Construct given a mesh.
        public VPGAMeshObject(IwMesh startMesh, bool generateUniqueIDs = true)
            : this(null)
        {
            // During a database operation the name, colors, executive and materials are all left
            // unset here.
            if (!GlobalCore.InsideDBOperation)
            {
                // Asks the open context for a name that begins with this prefix and is not taken
                // yet.
                Name = Global.OpenContext.GetUniqueName("Mesh Object ");
                ObjectColor = Global.PlatformSettings.MeshDefaultColor;
                ObjectColorBackFaces = Global.PlatformSettings.MeshDefaultBackFaceColor;
                EdgeColor = Global.PlatformSettings.EdgeStandardColor;
                VertexColor = Global.PlatformSettings.VertexStandardColor;

                // Establish the AbsExecutive.
                new MeshExecutive(this, startMesh);

                // Material setup comes after the executive exists; this overload passes no
                // material definitions, while the owner-and-mesh overload forwards its materials
                // argument.
                SetupMaterials(1, null);
            }
        }


        /// <summary>
        /// Construct with an existing material.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="startMesh"></param>
        /// <param name="materials"></param>
        /// <param name="generateUniqueIDs"></param>
        public VPGAMeshObject(GraphNode owner, IwMesh startMesh, IwTArray<IwMaterialDefinition> materials = null, bool generateUniqueIDs = true)
            : base(owner)
        {
            // Same defaults as the mesh-only overload, except that the owner is handed to the base
            // constructor instead of null.
            if (!GlobalCore.InsideDBOperation)
            {
                Name = Global.OpenContext.GetUniqueName("Mesh Object ");
                ObjectColor = Global.PlatformSettings.MeshDefaultColor;
                ObjectColorBackFaces = Global.PlatformSettings.MeshDefaultBackFaceColor;
                EdgeColor = Global.PlatformSettings.EdgeStandardColor;
                VertexColor = Global.PlatformSettings.VertexStandardColor;

                // Establish the AbsExecutive
                new MeshExecutive(this, startMesh);

                SetupMaterials(1, materials);
            }
        }

        /// <summary>
        /// Sets only the name and colors; no executive or materials are created, so Mesh returns
        /// null until an executive is attached.
        /// </summary>
        public VPGAMeshObject(GraphNode owner) : base(owner)
        {
            if (!GlobalCore.InsideDBOperation)
            {
                Name = Global.OpenContext.GetUniqueName("Mesh Object ");
                ObjectColor = Global.PlatformSettings.MeshDefaultColor;
                ObjectColorBackFaces = Global.PlatformSettings.MeshDefaultBackFaceColor;
                EdgeColor = Global.PlatformSettings.EdgeStandardColor;
                VertexColor = Global.PlatformSettings.VertexStandardColor;
            }
        }

        #endregion [ Constructors ]

        public override bool CanEditOnSingleClick()
        {
            return false;
        }

        /// <summary>
        /// The group is tagged with this object's GUID, and the mesh fills it from the face and,
        /// when given, the picked point.
        /// </summary>
        public IwSelectionGroup CreateSelectionGroupFromMeshFace(IwMeshFace face, IwVector3d? point)
        {
            IwSelectionGroup selectionGroup = new IwSelectionGroup(this.UniqueGUID);
            Mesh.AddMeshFaceToSelectionGroup(selectionGroup, face, point);
            return selectionGroup;
        }

        #region Methods (5)


        /// <summary>
        /// Keyboard modifiers decide how the hovered sub-objects change the selection: Ctrl
        /// toggles, Shift adds, and a plain click replaces. Face-group objects go into
        /// MeshExec.CurrentSelection by face-group ID; any other sub-objects go through the base
        /// selection list.
        /// </summary>
        public override void SelectSubObjectsUnderCursor(TopologyType selectionFilter)
        {
            bool ctrlKeyDown = false;
            bool shiftKeyDown = false;
            if (NativeMethods.IsKeyDown(WindowsKey.ControlKey))
            {
                ctrlKeyDown = true;
            }
            if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
            {
                shiftKeyDown = true;
            }


            var subObjects = GetSubObjectsUnderCursor<IwAObject>();
            if (subObjects != null)
            {
                // Only the first sub-object's type picks the branch; the loops below cast every
                // entry with as and use the result as a face-group object.
                if (subObjects.First() is VPGAMeshFaceGroupObject)
                {
                    // An existing face-group selection is edited in place; any other kind of
                    // current selection, or none, takes the else branch, which builds a new one.
                    var meshselection = MeshExec.CurrentSelection as MeshFaceGroupSelection;
                    if (meshselection != null)
                    {
                        foreach (var sub in subObjects)
                        {
                            var face = sub as VPGAMeshFaceGroupObject;
                            MeshFaceGroup faceGroup = face.GetMeshFaceGroup();
                            if (ctrlKeyDown)
                            {
                                meshselection.ToggleIndex(faceGroup.UniqueId);
                            }
                            else if (shiftKeyDown)
                            {
                                meshselection.Add(faceGroup.UniqueId);
                            }
                            else
                            {
                                // Without modifiers each sub-object starts a new selection holding
                                // just its own group, so after the loop only the last group
                                // remains selected.
                                meshselection = AbstractMeshSelection.CreateSelection(this.MeshExec, TopologyType.MeshFaceGroup) as SubCommands.MeshFaceGroupSelection;
                                meshselection.Add(faceGroup.UniqueId);
                                this.MeshExec.CurrentSelection = meshselection;
                            }
                            face.Invalidate(ValidationTypes.MeshGraphics);
                        }
                        Invalidate(ValidationTypes.MeshGraphics);
                    }
                    else
                    {
                        // With no face-group selection to edit, every hovered group is added to
                        // one new selection whatever modifier keys are down.
                        SubCommands.MeshFaceGroupSelection newSelection = AbstractMeshSelection.CreateSelection(this.MeshExec, TopologyType.MeshFaceGroup) as SubCommands.MeshFaceGroupSelection;
                        foreach (var sub in subObjects)
                        {
                            var face = sub as VPGAMeshFaceGroupObject;
                            MeshFaceGroup faceGroup = face.GetMeshFaceGroup();
                            newSelection.Add(faceGroup.UniqueId);
                            face.Invalidate(ValidationTypes.MeshGraphics);
                        }
                        this.MeshExec.CurrentSelection = newSelection;
                        Invalidate(ValidationTypes.MeshGraphics);
                    }
                }
                else
                {

                    var subObjectsAgain = GetSubObjectsUnderCursor<IwAObject>();
                    // Ctrl toggles membership; otherwise the list is cleared first unless Shift is
                    // down, and the sub-objects are added with the first sub-object's transform.
                    if (ctrlKeyDown)
                    {
                        ToggleSelection(subObjectsAgain);
                    }
                    else
                    {
                        if (!shiftKeyDown)
                            ClearSelection();
                        AddToSelection(subObjectsAgain, false, GetFirstSubobjectTransform());
                    }
                }
            }
        }

        /// <summary>
        /// With the Object filter this object itself is selected or toggled; with any other filter
        /// the hit is redirected to the face-group object under it, which then selects its own
        /// sub-objects.
        /// </summary>
        public override void SelectObjSubObjWithClosestHit(SelectionHit hit, SelectAction action, TopologyType selectionFilter)
        {
            if (selectionFilter == TopologyType.Object)
            {
                // A reset followed by the toggle below leaves this object as the only one
                // selected; only AddToSelectionList takes the SelectionOn path.
                if (action == SelectAction.ClearSelectionListFirst)
                {
                    Global.OpenContext.ObjectExec.ResetSelection();
                }
                if (action == SelectAction.AddToSelectionList)
                {
                    SelectionOn(action);
                }
                else
                {
                    Global.OpenContext.ObjectExec.CurrentObjectSelection.ToggleNodeSelection(this);
                }
            }
            else
            {
                // After the conversion a face inside a group reports the group object as hitNode
                // and the MeshFaceGroup as its sub-object; faces without a group keep this object
                // as hitNode, and nothing further happens for them.
                ConvertHitToFaceGroupHit(ref hit);
                IIdentifiable subObject = null;
                if (hit.hitNode != this)
                {
                    subObject = hit.hitSubObject as IIdentifiable;
                    VPGAMeshFaceGroupObject faceGroupObject = hit.hitNode as VPGAMeshFaceGroupObject;
                    if (faceGroupObject != null)
                    {
                        // The group object is made the sole selected object, then given the
                        // hovered sub-object, and it selects that only when it reports something
                        // under the cursor.
                        faceGroupObject.SelectionOn(SelectAction.ClearSelectionListFirst);
                        faceGroupObject.SetSubObjectUnderCursor(subObject, hit, selectionFilter);
                        if (faceGroupObject.HaveSubObjectsUnderCursor())
                        {
                            faceGroupObject.SelectSubObjectsUnderCursor(selectionFilter);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the type name of the mesh object.
        /// </summary>
        /// <returns>The type name of the object.</returns>
        public override string GetTypeName()
        {
            return ("Mesh Obj");
        }

        /// <summary>
        /// For the editing command mode, do whatever needed to complete editing.
        /// Note: don't return until the editing operation is complete.
        /// </summary>
        public override void EndEditing(bool cancelAndRemoveEdits, out bool deleteObject)
        {
            // Group display is turned off before anything else, even when the method returns early
            // below.
            DisplayMaterials = false;
            deleteObject = false;

            if (MeshExec != null)
            {
                if (MeshExec.Mesh.NumberOfFaces == 0)
                {
                    // Declining the prompt returns with deleteObject false and the command stack
                    // untouched, so editing goes on; accepting sets deleteObject and carries on to
                    // unwind the command modes.
                    if (GlobalCore.UICallback.DisplayQuestionMessage("Mesh Object is Empty. Are you Sure?", "Yes"))
                    {
                        deleteObject = true;
                        GlobalCore.UICallback.DisplayMessage("Warning", "Exiting edit mode when there are no faces in the Mesh. Deleting the Mesh Object.");
                    }
                    else
                        return;
                }
            }
            // Pops command modes until only one is left, so the bottom mode survives however deep
            // the stack went during editing.
            while (Global.CommandModeController.CommandStackCount > 1)
            {
                Global.CommandModeController.PopCommandMode(true, true);
            }

            GlobalCore.UICallback.RefreshObjectViewer();
        }

        public override void Edit(EditOptionsFlags options = EditOptionsFlags.None)
        {
            // Face groups are shown while editing; EndEditing turns them off again.
            DisplayMaterials = true;
            base.Edit(options);
        }
        /// <summary>
        /// Get the URI for retrieving the mesh icon
        /// </summary>
        /// <returns></returns>
        public override Uri GetURI()
        {
            // An Avalonia resource URI for the icon embedded in the application.
            var uri = new Uri("avares://PowerSurfacingStudio/Resources/S_MeshIcon_24.png");
            return uri;
        }

        /// <summary>
        /// True as soon as any material instance reaches a diffuse texture through its base
        /// material and definition; a null link anywhere in that chain counts as no texture.
        /// </summary>
        private bool HasDiffuseTextureMaterial()
        {
            if (MaterialInstances == null) return false;
            foreach (var mat in MaterialInstances.GetChildren<IwMaterialInstance>())
            {
                if (mat?.BaseMaterial?.MaterialDef?.DiffuseTexture != null)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Puts one shader on all faces according to ShaderDisplay, then draws through the base
        /// class. Styles without a branch here, such as Curvature, keep whatever face materials
        /// were set before; Curvature is produced while the meshes are built, by putting colors in
        /// the normal array.
        /// </summary>
        public override void Render(Viewport viewport)
        {

            if (this.ShaderDisplay == ShaderDisplayStyle.Default)
            {
                SetAllFacesToMaterial(HasDiffuseTextureMaterial() ? BuiltInVulkanEffects.TextureShader : BuiltInVulkanEffects.OrenNayer);
            }
            else if (this.ShaderDisplay == ShaderDisplayStyle.VertexNormalLines)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
            }

            if (this.ShaderDisplay == ShaderDisplayStyle.HDRI)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.HDRI);
            }

            if (this.ShaderDisplay == ShaderDisplayStyle.Phong)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.Phong);
            }

            if (this.ShaderDisplay == ShaderDisplayStyle.Normal)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.Normal);
            }

            if (this.ShaderDisplay == ShaderDisplayStyle.Cavity)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.Cavity);
            }

            if (this.ShaderDisplay == ShaderDisplayStyle.Occlusion)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.Occlusion);
            }

            // The occlusion variant uses the plain Oren-Nayar effect at this point.
            if (this.ShaderDisplay == ShaderDisplayStyle.OrenNayerOcclusionShader)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
            }

            if (this.ShaderDisplay == ShaderDisplayStyle.OrenNayerMaterials)
            {
                // Uses the texture shader even when no material carries a texture, unlike Default,
                // which checks first.
                SetAllFacesToMaterial(BuiltInVulkanEffects.TextureShader);
            }


            base.Render(viewport);
        }

        public override string ToString()
        {
            if (Name != null)
            {
                return Name;
            }
            return ("Mesh: " + this.UniqueGUID.ToString());
        }

        public override bool HasBetterRayfire()
        {
            return (true);
        }

        public override Type GetSubObjectCommandModeType()
        {
            return typeof(VPGAMeshSubObjectSelectionCmdMode);
        }


        /// <summary>
        /// The scale is split out of the placement and handed to the mesh separately, and the
        /// placement's own scale is set to one first, so it carries only position and orientation.
        /// </summary>
        public override void TransformGeometry(IwAxis2Placement placement)
        {
            var newScale = placement.Scale;
            placement.Scale = new IwVector3d(1, 1, 1);
            Mesh.Transform(placement, newScale);

            // The box is recomputed from the moved vertices and stored, and the LocalBoundingBox
            // setter then refreshes ObjectOffset.
            var extent = Mesh.GetOrCalculateBoundingBox(true, true);
            LocalBoundingBox = extent;
        }
        #endregion
        #region Shading

        /// <summary>
        /// Builds one color index per face: 0 for a face without a material ID, or beyond the end
        /// of the ID array, and otherwise 1 plus the ID modulo numMaterials. With numMaterials 3,
        /// ID 4 gives 2, ID 3 gives 1 and ID 0 gives 0, so nonzero IDs need numMaterials above
        /// zero.
        /// </summary>
        public override IwTArray<int> GetUniqueIDToMaterialIndexMap(int numMaterials)
        {
            var mesh = Mesh;
            var oIDs = Mesh.FaceMaterialIDs;
            int[] oIDsArray = null;
            if (Mesh.FaceMaterialIDs != null)
                oIDsArray = Mesh.FaceMaterialIDs.DataArray;
            var size = oIDs.Size;
            var colorIDs = new IwTArray<int>();

            var numFaces = mesh.NumberOfFaces;
            colorIDs.SetSize(mesh.NumberOfFaces);
            int[] colorIDsArray = colorIDs.DataArray;
            for (var i = 0; i < numFaces; i++)
            {
                colorIDsArray[i] = 0;
                if (oIDs != null && size > i)
                {
                    if (oIDsArray[i] == 0)
                    {
                        colorIDsArray[i] = 0;
                    }
                    else
                    {
                        colorIDsArray[i] = 1 + oIDsArray[i] % numMaterials;
                    }
                }
            }

            return (colorIDs);
        }
        #endregion

        #region Mesh Operations

        #region RayFire

        /// <summary>
        /// Determines if ray is going to hit the Mesh.
        /// </summary>
        /// <param name="rayPoint">The starting point of the ray.</param>
        /// <param name="rayVector">The vector direction of the ray.</param>
        /// <param name="pickTol">The pick tolerance.</param>
        /// <param name="hit">The SelectionHit info.</param>
        /// <param name="bestAnswer">Based on this answer, better answers are sorted...</param>
        /// <returns></returns>
        public override bool RayFire(IwVector3d rayPoint, IwVector3d rayVector, double pickTol,
                                     int meshIndex, out SelectionHit hit, double bestAnswer = 1e20)
        {
            // The ray is unitized first, so the hit parameter computed below is a distance along
            // the ray.
            hit = new SelectionHit();

            if (!rayVector.IsUnitizedVector())
            {
                rayVector.Unitize();
            }

            // Reading BVHTree is kept only for its effect when no tree exists yet, and the busy
            // cursor is shown around that read.
            if (!Mesh.HasBVHTree())
            {
                GlobalCore.UICallback.SetBusyCursor();
                var tree = Mesh.BVHTree;
                GlobalCore.UICallback.SetDefaultCursor();
            }

            bool rayFireHit = false;
            IwVector3d intPoint = default;
            IwVector3d intNormal = default;
            int faceIndex = 0;
            // bestAnswer is handed on, so hits further than the current best answer can be left
            // out by the mesh search.
            Mesh.RayFireOnMesh(rayPoint, rayVector, bestAnswer, pickTol, out rayFireHit, out intPoint,
                               out intNormal, out faceIndex);
            if (rayFireHit)
            {
                double rayHitParameter;
                // Projects the intersection point onto the ray's line to get the parameter callers
                // compare when sorting hits.
                IwGeometryUtilities.LineClosestPoint(rayPoint, rayVector, intPoint, out rayHitParameter);
                hit.rayVector = rayVector;
                hit.rayStart = rayPoint;
                hit.rayHitParameter = rayHitParameter;
                hit.hitNode = this;
                hit.hitType = SelectionHitType.MeshHit;
                hit.subCacheIndex = faceIndex;
                IwAxis2Placement placeMent = new IwAxis2Placement(intPoint, intNormal);
                hit.placement = placeMent;
                // The sub-object is a face handle holding this mesh and the hit face's zero-based
                // index; subCacheIndex holds the same index.
                hit.hitSubObject = new IwMeshFace(Mesh, faceIndex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns vertex indices in vertex mode and zero-based face indices in any other mode.
        /// firstObjectFound is always false and firstObjectTransform is a default placement.
        /// </summary>
        public override IwTArray<int> FenceSelection(TopologyType currentSelectionType, IwPseudoBox pseudoBox, bool mustBeCompletelyInsideBox,
                                                     bool frontFacingOnly, IwVector3d viewVector, out bool firstObjectFound, out IwAxis2Placement firstObjectTransform)
        {
            firstObjectFound = false;
            firstObjectTransform = new IwAxis2Placement(false);

            var returnSelection = new IwTArray<int>();
            double tol = MeshExec.Mesh.Tolerance;
            // Each vertex is tested against the box with the mesh tolerance as slack.
            if (currentSelectionType == TopologyType.Vertex)
            {
                var vertices = MeshExec.Mesh.VertexPoints;
                int iic = vertices.Size;
                for (int j = 0; j < iic; j++)
                {
                    IwVector3d point = vertices[j];
                    if (pseudoBox.ContainsPoint3d(point, tol))
                    {
                        returnSelection.Add(j);
                    }
                }
            }
            else
            {
                var mesh = MeshExec.Mesh;
                var points = mesh.VertexPoints;
                var ipts = mesh.FaceVertexIndicies;
                var faceVertexCounts = mesh.FaceVertexCounts;
                var mbs = mesh.FaceBitFlags;
                // runner is the offset into the flat FaceVertexIndicies array where the current
                // face's corners begin; faces are walked in storage order.
                int runner = 0;
                for (int j = 0, loopTo = faceVertexCounts.Size - 1; j <= loopTo; j++)
                {
                    // Hidden faces still own their slots in FaceVertexIndicies, so runner skips
                    // past them to stay aligned with the next face.
                    if (IwAObject.TestFlagStatic(mbs[j], ListNodeBitFlags.HideBitFlag))
                    {
                        // Not Drawn so skip to next face.
                        runner += faceVertexCounts[j];
                    }
                    else
                    {
                        var vertexCount = faceVertexCounts[j];
                        if (vertexCount != 0)
                        {
                            bool foundInside = false;
                            bool foundOutside = false;
                            for (var i = 0; i < vertexCount; i++)
                            {
                                IwVector3d point = points[ipts[runner++]];
                                if (pseudoBox.ContainsPoint3d(point, tol))
                                {
                                    foundInside = true;
                                }
                                else
                                {
                                    foundOutside = true;
                                }
                            }

                            bool addFaceIndex = false;
                            // Strict mode needs every corner inside the box; otherwise one corner
                            // inside is enough. A face whose corners all lie outside but which
                            // crosses the box is not found.
                            if (mustBeCompletelyInsideBox)
                            {
                                if (foundInside && !foundOutside)
                                {
                                    addFaceIndex = true;
                                }
                            }
                            else
                            {
                                if (foundInside)
                                {
                                    addFaceIndex = true;
                                }
                            }

                            if (addFaceIndex & frontFacingOnly)
                            {
                                var faceNorm = mesh.ComputeFaceNormal(j);
                                // Faces whose normal has a non-negative component along viewVector
                                // are dropped, and edge-on faces with a product of exactly 0 are
                                // dropped too.
                                if (faceNorm.Dot(viewVector) >= 0)
                                {
                                    addFaceIndex = false;
                                }
                            }
                            if (addFaceIndex)
                            {
                                returnSelection.Add(j);
                            }
                        }
                    }
                }
            }
            return returnSelection;
        }

        /// <summary>
        /// Takes zero-based face indices and clears every bit flag, not only the hide bit; the
        /// bounding box is then recomputed so it takes the shown faces into account.
        /// </summary>
        public void ShowFaces(IwTArray<int> faceIDs)
        {
            var mesh = this.Mesh;
            foreach (var faceID in faceIDs)
            {
                mesh.FaceBitFlags[faceID] = ListNodeBitFlags.NoBits;
            }
            mesh.GetOrCalculateBoundingBox(true, true);
        }

        /// <summary>
        /// The face count is the length of FaceVertexCounts; the bounds are in world space, with
        /// each x printed to one decimal and each y and z to two.
        /// </summary>
        public override string GetObjectStatusString()
        {
            var mesh = this.Mesh;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} - Faces: {1},  Vertices: {2}, ", this.ToString(), mesh.FaceVertexCounts.Size, mesh.VertexPoints.Size);
            var ext = WorldSpaceBoundingBox;
            sb.AppendFormat(" Min = ({0:0.0}, {1:0.00}, {2:0.00})  Max = ({3:0.0}, {4:0.00}, {5:0.00})", ext.Min.x, ext.Min.y, ext.Min.z, ext.Max.x, ext.Max.y, ext.Max.z);
            return (sb.ToString());
        }

        /// <summary>
        /// Takes one-based face IDs, so 1 addresses face 0; every flag bit is cleared, and the
        /// bounding box is not recomputed here.
        /// </summary>
        public void ShowFacesUsingIds(IwTArray<int> faceIDs)
        {
            var mesh = this.Mesh;
            foreach (var faceID in faceIDs)
            {
                mesh.FaceBitFlags[faceID - 1] = ListNodeBitFlags.NoBits;
            }

        }
        /// <summary>
        /// Takes zero-based indices and sets only the hide bit, so the face's other flag bits stay
        /// as they were.
        /// </summary>
        public void HideGivenFaces(IwTArray<int> faceIDs)
        {
            var mesh = this.Mesh;
            foreach (var faceID in faceIDs)
            {
                mesh.FaceBitFlags[faceID] = IwAObject.SetFlagStatic(mesh.FaceBitFlags[faceID], ListNodeBitFlags.HideBitFlag);
            }

        }
        /// <summary>
        /// One-based variant of HideGivenFaces: ID 5 hides the face at index 4.
        /// </summary>
        public void HideGivenFacesUsingIds(IwTArray<int> faceIDs)
        {
            var mesh = this.Mesh;
            foreach (var faceID in faceIDs)
            {
                mesh.FaceBitFlags[faceID - 1] = IwAObject.SetFlagStatic(mesh.FaceBitFlags[faceID - 1], ListNodeBitFlags.HideBitFlag);
            }

        }

        /// <summary>
        /// Pick the object.  This is where all the objects pick tests happen.
        /// </summary>
        /// <param name="subObjFilter"></param>
        /// <returns></returns>
        public override bool Pick(IwSubObjectFilterType subObjFilter, int x, int y)
        {
            // With the vertex filter, the visible face-group objects in the parent container get
            // the pick first, and any success ends the pick; then the base pick runs, and in
            // paint-selection mode a back-facing hit is rejected.
            bool vertexFound = false;
            if (subObjFilter.HasFlag(IwSubObjectFilterType.Vertex))
            {
                // The parent must be a MeshContainerCmd here, since the cast result is used
                // without a null check.
                var ffgObjects = (this.Parent as MeshContainerCmd).GetAllVisibleMeshFaceGroupObjects();
                foreach (var ffgo in ffgObjects)
                {
                    if (ffgo.IsNodeSelectable && ffgo.IsNodeVisible && ffgo.Parent.IsNodeVisible)
                    {
                        if (ffgo.Pick(IwSubObjectFilterType.AllSubObjectTypes, x, y))
                            vertexFound = true;
                    }
                }
            }
            if (vertexFound) return true;
            bool found = base.Pick(subObjFilter, x, y);
            // The check applies only when the base pick found something and paint selection is on.
            if (found && this.UsePaintSelection)
            {
                var hit = Global.GetClosestSelectionHit();

                if (hit.GetHitSubObject() is IwMeshFace mroot)
                {
                    var normal = Mesh.ComputeFaceNormal(mroot.Index);
                    // The ray is built in node space so it shares a frame with the face normal
                    // computed from the mesh.
                    Global.ActiveViewport.CreateNodeSpaceRay(x, y, this, out IwVector3d rayStart, out IwVector3d rayVector);
                    // A positive dot product means the face points away from the viewer; the
                    // recorded hits are cleared so the hit is not used.
                    if (normal.Dot(rayVector) > 0)
                    {
                        Global.ClearSelectionHits();
                        return false;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Rebuilds the graphics caches while wire graphics are stale and the cross-section caches
        /// while cross-section data is stale, then marks every face for the next attribute push and
        /// marks the data valid.
        /// </summary>
        public override void UpdateMeshes()
        {
            if (!IsValid(ValidationTypes.WireGraphics) && Mesh != null)
            {
                var extent = Mesh.GetOrCalculateBoundingBox(true, true);
                LocalBoundingBox = extent;
                CreateGraphicsMesh(MeshTypes.TriangularMesh, Mesh);
            }

            if (!IsValid(ValidationTypes.CrossSection) && Mesh != null)
            {
                CreateCrossSectionMesh(MeshTypes.TriangularMesh, Mesh);
                Validate(ValidationTypes.CrossSection);
            }

            // Mesh must be non-null from here on, whatever the checks above found.
            int numFaces = Mesh.NumberOfFaces;
            int[] faceIds = new int[numFaces];
            for (int i = 0; i < numFaces; i++)
            {
                faceIds[i] = i + 1;
            }
            // Attribute updates use one-based face IDs: a mesh with 3 faces queues {1, 2, 3}.
            AbsExecutive.IdsToUpdate = new HashSet<int>(faceIds);

            Validate(ValidationTypes.WireGraphics);
            Validate(ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);
        }

        public VPGAMeshFaceGroupObject GetFaceGroupObjectOfFaceGroup(MeshFaceGroup faceGroup)
        {
            // Returns null when the parent is not a mesh container or has no object for that
            // group.
            var container = Parent as MeshContainerCmd;
            if (container != null)
            {
                return container.FindFaceGroupObject(faceGroup);
            }
            return null;
        }

        /// <summary>
        /// Rewrites a face hit into a hit on the face-group object that owns the face, with the
        /// MeshFaceGroup as sub-object and cache index 0; the hit is left as it was when the face
        /// has no group or the group has no object.
        /// </summary>
        public void ConvertHitToFaceGroupHit(ref SelectionHit hit)
        {
            var meshFace = hit.hitSubObject as IwMeshFace;
            if (meshFace != null && Mesh.FaceGroupContainer != null && Mesh.FaceGroupContainer.FaceToFaceGroupMap != null)
            {
                MeshFaceGroup faceGroup = Mesh.FaceGroupContainer.FaceToFaceGroupMap[meshFace.Index];
                if (faceGroup != null)
                {
                    // The parent is assumed to be a MeshContainerCmd once a group has been found.
                    var faceGroupObject = (Parent as MeshContainerCmd).FindFaceGroupObject(faceGroup);
                    if (faceGroupObject != null)
                    {
                        hit.hitNode = faceGroupObject;
                        hit.hitNode.Invalidate(ValidationTypes.WireGraphics);
                        hit.hitSubObject = faceGroup;
                        hit.subCacheIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Repaints are held off while the under-cursor lists change, and the finally block turns
        /// them back on on every exit, the early return below included.
        /// </summary>
        public override void SetSubObjectUnderCursor(IIdentifiable subObject, SelectionHit? hit = null, TopologyType selectionFilter = default)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                ClearSubObjectsUnderCursor(false, true);
                // A hit on another node only records the global hit and redraws that node; this
                // object's own under-cursor lists stay as the call above left them.
                if (hit.HasValue && hit.Value.hitNode != this)
                {
                    hit.Value.hitNode.Invalidate(ValidationTypes.WireGraphics);
                    Global.HitUnderMouse = hit.Value;
                    GlobalCore.UICallback.RefreshObjectViewerSelections();
                    return;
                }

                // Invalidating both before the reset and after the add redraws the old and the new
                // sub-objects.
                InvalidateSubObjsUnderCursor();
                SubObjectsUnderCursor.ReSet();
                SubObjectsUnderCursorHits.ReSet();
                SubObjectsUnderCursorPerHit.ReSet();
                SubObjectsUnderCursor.Add(subObject);
                // A hit entry and a per-hit count of 1 are added only when a hit is given, which
                // keeps the hit lists in step with each other.
                if (hit.HasValue)
                {
                    SubObjectsUnderCursorHits.Add(hit.Value);
                    SubObjectsUnderCursorPerHit.Add(1);
                }
                InvalidateSubObjsUnderCursor();
                Invalidate(ValidationTypes.WireGraphics);
                GlobalCore.UICallback.RefreshObjectViewerSelections();
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
            }
        }

        /// <summary>
        /// Lists the filter options offered for selection adjustment; every other option returns
        /// false.
        /// </summary>
        public bool IsSelectionAdjustable()
        {
            switch (MeshExec.ActiveFilterOptions)
            {
                case SubObjectOptions.SelectAnyAnalytic:
                case SubObjectOptions.SelectGroup:
                case SubObjectOptions.SelectByAngle:
                case SubObjectOptions.SelectPlane:
                case SubObjectOptions.SelectCylinder:
                case SubObjectOptions.SelectCone:
                case SubObjectOptions.SelectSphere:
                case SubObjectOptions.SelectElement:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Turns one hovered sub-object into the full set it selects under the active filter
        /// option. hit is passed by reference because, outside editing, a face that belongs to a
        /// group is turned into a hit on that group's object with an empty list; otherwise the seed
        /// face is widened by a ring or connectivity search.
        /// </summary>
        public IwTArray<IIdentifiable> FindAllSubObjectsUnderCursor(IIdentifiable subObject, ref SelectionHit hit, TopologyType selectionFilter, double adjustmentFactor)
        {
            var subObjects = new IwTArray<IIdentifiable>();
            double ringScale = 1.0;
            if (selectionFilter == TopologyType.Object)
            {
                return subObjects;
            }

            // Applies while this object is not the one being edited; faces without a group fall
            // through to the face logic below.
            if (Global.CurrentEditingObject != this)
            {
                var meshFace = subObject as IwMeshFace;
                if (meshFace == null)
                {
                    return subObjects;
                }
                // The mesh must have a FaceGroupContainer here; only the map inside it is checked
                // for null.
                var faceToFaceGroupMap = MeshExec.Mesh.FaceGroupContainer.FaceToFaceGroupMap;
                if (faceToFaceGroupMap != null && faceToFaceGroupMap[meshFace.Index] != null)
                {
                    MeshFaceGroup faceGroup = faceToFaceGroupMap[meshFace.Index];
                    var container = ContainerCmd as MeshContainerCmd;
                    if (faceGroup != null && container != null)
                    {
                        hit.hitNode = container.FindFaceGroupObject(faceGroup);
                        hit.hitSubObject = null;
                    }
                    return subObjects;
                }
            }

            // Face hits are widened only under the Face filter or the other filter value tested
            // here.
            if ((subObject is IwMeshFace && selectionFilter == TopologyType.Face) || (int)selectionFilter == 9999)
            {
                var face = subObject as IwMeshFace;
                var filterOptions = MeshExec.ActiveFilterOptions;

                if (filterOptions == SubObjectOptions.SelectAnyAnalytic)
                {
                    // modelSize is the box diagonal divided by 1.4: a 10 by 10 by 0 box has a
                    // diagonal of about 14.14, giving a model size of about 10.1, a 2 percent
                    // tolerance of about 0.2 and a radius cap of about 5.05.
                    var box = Mesh.GetOrCalculateBoundingBox(false, false);
                    double modelSize = box.DiagonalVector.Length() / 1.4;
                    double maxDeviation = modelSize * CylinderMaxDeviationPercent / 100.0;
                    double maxRadius = modelSize / 2.0;
                    double maxAngle = CylinderSelectionAngle;
                    var seedFaces = new IwTArray<int>();
                    seedFaces.Add(face.Index);
                    subObjects.Add(face);
                    // The seed face is added first and the ring faces after it. adjustmentFactor
                    // scales the deviation, the angle and the third tolerance together, and the
                    // four booleans differ per branch: this one sets the first three, the cone
                    // branch only the fourth.
                    var ringFaces = MeshExec.Mesh.GetSurroundingAnalyticFaceRings(seedFaces, null, 10000, maxDeviation * adjustmentFactor, maxAngle * adjustmentFactor,
                                                                                  10.0 * adjustmentFactor, maxRadius, ringScale, true, true, true, false, out ImplicitSurfaceDefinition surfaceDefinition);
                    if (ringFaces != null && ringFaces.Size > 0)
                    {
                        foreach (int faceIndex in ringFaces)
                        {
                            subObjects.Add(new IwMeshFace(MeshExec.Mesh, faceIndex));
                        }
                    }
                }
                else if (filterOptions == SubObjectOptions.SelectGroup)
                {
                    var seedFaces = new IwTArray<int>();
                    seedFaces.Add(face.Index);
                    // Collects every face connected to the seed through the mesh, without reading
                    // face-group membership.
                    var connectedFaces = Mesh.GetAllConnectedFaces(seedFaces);
                    foreach (int faceIndex in connectedFaces)
                    {
                        subObjects.Add(new IwMeshFace(Mesh, faceIndex));
                    }
                }
                else if (filterOptions == SubObjectOptions.SelectPlane)
                {
                    double maxFaceAngle = MeshSelMaxFaceAngle;
                    // Edge topology is built before each ring search in the plane, cylinder,
                    // sphere and cone branches.
                    Mesh.CreateEdgeTopology();
                    var box = Mesh.GetOrCalculateBoundingBox(false, false);
                    double modelSize = box.DiagonalVector.Length() / 1.4;
                    double maxDeviation = modelSize * CylinderMaxDeviationPercent / 100.0;
                    double maxRadius = modelSize / 2.0;
                    var seedFaces = new IwTArray<int>();
                    seedFaces.Add(face.Index);
                    subObjects.Add(face);
                    var ringFaces = MeshExec.Mesh.GetSurroundingAnalyticFaceRings(seedFaces, null, 10000, maxDeviation * adjustmentFactor, maxFaceAngle * adjustmentFactor,
                                                                                  10.0 * adjustmentFactor, maxRadius, ringScale, true, false, false, false, out ImplicitSurfaceDefinition surfaceDefinition);
                    if (ringFaces != null && ringFaces.Size > 0)
                    {
                        foreach (int faceIndex in ringFaces)
                        {
                            subObjects.Add(new IwMeshFace(MeshExec.Mesh, faceIndex));
                        }
                    }
                }
                else if (filterOptions == SubObjectOptions.SelectCylinder)
                {
                    Mesh.CreateEdgeTopology();
                    var box = Mesh.GetOrCalculateBoundingBox(false, false);
                    double modelSize = box.DiagonalVector.Length() / 1.4;
                    double maxDeviation = modelSize * CylinderMaxDeviationPercent / 100.0;
                    double maxRadius = modelSize / 2.0;
                    double maxAngle = CylinderSelectionAngle;
                    var seedFaces = new IwTArray<int>();
                    seedFaces.Add(face.Index);
                    subObjects.Add(face);
                    var ringFaces = MeshExec.Mesh.GetSurroundingAnalyticFaceRings(seedFaces, null, 10000, maxDeviation * adjustmentFactor, maxAngle * adjustmentFactor,
                                                                                  10.0 * adjustmentFactor, maxRadius, ringScale, false, true, false, false, out ImplicitSurfaceDefinition surfaceDefinition);
                    if (ringFaces != null && ringFaces.Size > 0)
                    {
                        foreach (int faceIndex in ringFaces)
                        {
                            subObjects.Add(new IwMeshFace(MeshExec.Mesh, faceIndex));
                        }
                    }
                }
                else if (filterOptions == SubObjectOptions.SelectSphere)
                {
                    Mesh.CreateEdgeTopology();
                    var box = Mesh.GetOrCalculateBoundingBox(false, false);
                    double modelSize = box.DiagonalVector.Length() / 1.4;
                    double maxDeviation = modelSize * CylinderMaxDeviationPercent / 100.0;
                    double maxRadius = modelSize / 2.0;
                    double maxAngle = CylinderSelectionAngle;
                    var seedFaces = new IwTArray<int>();
                    seedFaces.Add(face.Index);
                    subObjects.Add(face);
                    var ringFaces = MeshExec.Mesh.GetSurroundingAnalyticFaceRings(seedFaces, null, 10000, maxDeviation * adjustmentFactor, maxAngle * adjustmentFactor,
                                                                                  10.0 * adjustmentFactor, maxRadius, ringScale, false, false, true, false, out ImplicitSurfaceDefinition surfaceDefinition);
                    if (ringFaces != null && ringFaces.Size > 0)
                    {
                        foreach (int faceIndex in ringFaces)
                        {
                            subObjects.Add(new IwMeshFace(MeshExec.Mesh, faceIndex));
                        }
                    }
                }
                else if (filterOptions == SubObjectOptions.SelectCone)
                {
                    Mesh.CreateEdgeTopology();
                    var box = Mesh.GetOrCalculateBoundingBox(false, false);
                    double modelSize = box.DiagonalVector.Length() / 1.4;
                    double maxDeviation = modelSize * CylinderMaxDeviationPercent / 100.0;
                    double maxRadius = modelSize / 2.0;
                    double maxAngle = CylinderSelectionAngle;
                    var seedFaces = new IwTArray<int>();
                    seedFaces.Add(face.Index);
                    subObjects.Add(face);
                    var ringFaces = MeshExec.Mesh.GetSurroundingAnalyticFaceRings(seedFaces, null, 10000, maxDeviation * adjustmentFactor, maxAngle * adjustmentFactor,
                                                                                  10.0 * adjustmentFactor, maxRadius, ringScale, false, false, false, true, out ImplicitSurfaceDefinition surfaceDefinition);
                    if (ringFaces != null && ringFaces.Size > 0)
                    {
                        foreach (int faceIndex in ringFaces)
                        {
                            subObjects.Add(new IwMeshFace(MeshExec.Mesh, faceIndex));
                        }
                    }
                }
                else if (MeshExec.Mesh.FaceGroupContainer.FaceToFaceGroupMap != null &&
                         MeshExec.Mesh.FaceGroupContainer.FaceToFaceGroupMap[face.Index] != null &&
                         filterOptions == SubObjectOptions.SelectGroup)
                {
                    MeshFaceGroup faceGroup = MeshExec.Mesh.FaceGroupContainer.FaceToFaceGroupMap[face.Index];
                    if (faceGroup.FacesInGroup != null)
                    {
                        foreach (int faceIndex in faceGroup.FacesInGroup)
                        {
                            subObjects.Add(new IwMeshFace(MeshExec.Mesh, faceIndex));
                        }
                    }
                }
                else if (filterOptions == SubObjectOptions.SelectByAngle)
                {
                    // Above 1 the face angle grows at a third of the rate of the area angle: a
                    // factor of 1.6 gives 1.2, so the face angle is 6 and the area angle 32; below
                    // 1 both shrink by the full factor.
                    double faceAngleFactor = adjustmentFactor;
                    if (adjustmentFactor > 1.0)
                    {
                        double excess = adjustmentFactor - 1.0;
                        faceAngleFactor = 1.0 + excess / 3.0;
                    }
                    double maxFaceAngle = MeshSelMaxFaceAngle * faceAngleFactor;
                    double maxAreaAngle = MeshSelMaxAreaAngle * adjustmentFactor;
                    var seedFaces = new IwTArray<int>();
                    seedFaces.Add(face.Index);
                    subObjects.Add(face);
                    // The large count here caps the ring search so that in practice only the two
                    // angle limits end it.
                    var ringFaces = Mesh.GetSurroundingFaceRings(seedFaces, 99999999, maxFaceAngle, maxAreaAngle);
                    if (ringFaces.Count > 0)
                    {
                        foreach (int faceIndex in ringFaces)
                        {
                            subObjects.Add(new IwMeshFace(MeshExec.Mesh, faceIndex));
                        }
                    }
                }
            }
            return subObjects;
        }

        /// <summary>
        /// Returns one-based face IDs: the face IDs under the cursor as reported, plus every face
        /// of the face-group object under the mouse, shifted by one. The result is never null, but
        /// it may be empty.
        /// </summary>
        public IwTArray<int> GetHoverIds()
        {
            var hoverIds = new IwTArray<int>();
            var faceIds = GetSubObjectIdsUnderCursor<IwMeshFace>();
            if (faceIds != null)
            {
                foreach (int id in faceIds)
                {
                    hoverIds.Add(id);
                }
            }

            var faceGroupObject = Global.ObjectUnderMouse as VPGAMeshFaceGroupObject;
            if (faceGroupObject != null)
            {
                MeshFaceGroup faceGroup = faceGroupObject.GetMeshFaceGroup();
                if (faceGroup != null)
                {
                    foreach (int faceIndex in faceGroup.FacesInGroup)
                    {
                        // Group members are stored as zero-based indices, so 1 is added to match
                        // the ID convention used by the graphics side.
                        hoverIds.Add(faceIndex + 1);
                    }
                }
            }
            return hoverIds;
        }

        /// <summary>
        /// Pushes selection, hover and edit state into the shaded cache. A face-group selection is
        /// turned into a temporary face selection for the call and disposed afterwards, and all
        /// faces are queued for update when the whole object is selected or hovered.
        /// </summary>
        public virtual void SetShadedMeshAttributes(MeshTypes meshType)
        {
            var meshColl = GetMeshCollection(meshType);
            if (meshColl == null)
            {
                return;
            }
            if (meshColl.ShadedMeshGCM == null)
            {
                return;
            }

            bool isSelected = false;
            bool isUnderMouse = false;
            var currentSelection = MeshExec.CurrentSelection;
            var faceSelection = currentSelection as MeshFaceSelection;
            // The shader attributes take a face selection, so a face-group selection is converted
            // into one.
            if (faceSelection == null)
            {
                var faceGroupSelection = currentSelection as MeshFaceGroupSelection;
                if (faceGroupSelection != null)
                {
                    var faceIndices = faceGroupSelection.GetSelectedFaceIndices();
                    for (int i = 0; i < faceIndices.Size; i++)
                    {
                        // The returned zero-based indices are shifted in place to one-based IDs:
                        // {0, 5} becomes {1, 6}.
                        faceIndices[i] = faceIndices[i] + 1;
                    }
                    faceSelection = AbstractMeshSelection.CreateSelection(MeshExec, TopologyType.Face) as MeshFaceSelection;
                    faceSelection.AddIDArray(faceIndices);
                }
            }

            // The edit object does not get the whole-object selected look even while it is
            // selected.
            if (Global.OpenContext.ObjectExec.IsObjectSelected(this) && this != Global.OpenContext.GraphicObjContainer.EditObject)
            {
                isSelected = true;
            }

            var hoverIds = GetHoverIds();
            if (Global.IsObjectOrAncestorUnderMouse(this) && hoverIds == null)
            {
                isUnderMouse = true;
            }

            // A whole-object highlight affects every face, so all one-based IDs are queued.
            if (isSelected | isUnderMouse)
            {
                int numFaces = Mesh.NumberOfFaces;
                int[] faceIds = new int[numFaces];
                for (int i = 0; i < numFaces; i++)
                {
                    faceIds[i] = i + 1;
                }
                AbsExecutive.IdsToUpdate = new HashSet<int>(faceIds);
            }

            IwTArray<int> faceFlags = null;
            bool isEditObject = false;
            if (Global.OpenContext.GraphicObjContainer.EditObject == this)
            {
                isEditObject = true;
            }
            // Per-face hover wins over hovering the object as a whole: when hover IDs exist, the
            // object-level flag is cleared.
            if (hoverIds != null && hoverIds.Size > 0)
            {
                isUnderMouse = false;
            }

            // faceFlags is passed as null; the queued IDs are cleared right after the call, so
            // each push handles only the changes queued since the last one.
            meshColl.ShadedMeshGCM.SetAttributes(this, null, MaterialInstances.GetChildren<IwMaterialInstance>(), faceSelection, isSelected, hoverIds,
                                                 isUnderMouse, false, isEditObject, AbsExecutive.IdsToUpdate, faceFlags);
            AbsExecutive.IdsToUpdate.Clear();

            // Only the temporary selection built above is disposed; the executive's own selection
            // object is left alone.
            if (faceSelection != null && faceSelection != MeshExec.CurrentSelection)
            {
                faceSelection.Dispose();
            }
        }

        /// <summary>
        /// Hover handling: clears this object's under-cursor state, then either forwards the hit to
        /// the node it belongs to or widens it into a face set through
        /// FindAllSubObjectsUnderCursor.
        /// </summary>
        public override void SetHitUnderMouse(SelectionHit hit, double adjustmentFactor, TopologyType selectionFilter)
        {
            ClearSubObjectsUnderCursor(false, true);
            _ = Mesh.VertexCurvaturesMinK;
            Invalidate(ValidationTypes.WireGraphics);
            var subObject = hit.GetHitSubObject();
            // With the Object filter the sub-object is removed from the published hit, but the
            // steps below still run with the sub-object read earlier.
            if (selectionFilter == TopologyType.Object)
            {
                hit.hitSubObject = null;
                Global.HitUnderMouse = hit;
            }

            // Hits on another node, such as a face-group object, go to that node's own handler.
            if (hit.hitNode != this)
            {
                hit.hitNode.SetSubObjectUnderCursor(subObject, hit, selectionFilter);
                hit.hitNode.Invalidate(ValidationTypes.WireGraphics);
                return;
            }

            if (subObject != null)
            {
                // FindAllSubObjectsUnderCursor may redirect hit.hitNode to a face-group object, so
                // the faces go to whichever node the hit names afterwards.
                var subObjects = FindAllSubObjectsUnderCursor(subObject, ref hit, selectionFilter, adjustmentFactor);
                if (subObjects.Size > 0 && hit.hitNode != null)
                {
                    hit.hitNode.SetSubObjectsUnderCursor(subObjects, hit);
                }
                Global.SetHitUnderMousePointer(hit);
                return;
            }
            Global.HitUnderMouse = hit;
        }

        /// <summary>
        /// Attribute pushes are skipped while dynamic viewing is active; only shaded and edge
        /// caches are updated.
        /// </summary>
        public override void SetAllMeshesAttributes(bool staticMeshModified = true)
        {
            if (Global.DynamicViewingModeActive)
            {
                return;
            }
            SetShadedMeshAttributes(MeshTypes.TriangularMesh);
            SetScreenSpaceEdgeMeshAttributes(MeshTypes.TriangularMesh);
        }

        public void ForceFullUpdate()
        {
        }

        /// <summary>
        /// Pushes selection and hover flags into the edge cache, with no per-edge selected or hover
        /// IDs and no forced update.
        /// </summary>
        public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
        {
            var meshColl = GetMeshCollection(meshType);
            if (meshColl == null)
            {
                return;
            }

            HashSet<int> selectedIds = null;
            bool isEditObject = Global.OpenContext.GraphicObjContainer.EditObject == this;
            HashSet<int> hoverIds = null;
            var edgeGCM = meshColl.ScreenMeshEdgeGCM;
            bool forceUpdate = false;
            bool isUnderMouse = false;
            // Counts as under the mouse only when the object is not selected as well, so the
            // selected look takes precedence.
            if (Global.IsObjectOrAncestorUnderMouse(this) && !Global.OpenContext.ObjectExec.IsObjectSelected(this))
            {
                isUnderMouse = true;
            }
            edgeGCM.SetAttributes(Mesh, selectedIds, hoverIds, Global.OpenContext.ObjectExec.IsObjectSelected(this), isEditObject, isUnderMouse, forceUpdate);
        }

        public override void SetScreenSpaceVertexMeshAttributes(MeshTypes meshType)
        {
        }

        /// <summary>
        /// Only static caches from the triangular collection are reported and the dynamic outputs
        /// are always null; the return value is false on both paths, so callers read the caches
        /// from the out parameters.
        /// </summary>
        public override bool GetCachesToPick(out ScreenSpaceEdgeGCM staticEdgeGCM, out ScreenSpacePointGCM staticPointGCM, out ShadedGraphicsCacheMesh staticGcmToPick,
                                             out ScreenSpaceEdgeGCM dynamicEdgeGCM, out ScreenSpacePointGCM dynamicPointGCM, out ShadedGraphicsCacheMesh dynamicGcmToPick)
        {
            var meshColl = GetMeshCollection(MeshTypes.TriangularMesh);
            dynamicEdgeGCM = null;
            dynamicPointGCM = null;
            dynamicGcmToPick = null;
            if (meshColl == null)
            {
                staticEdgeGCM = null;
                staticPointGCM = null;
                staticGcmToPick = null;
                return false;
            }
            staticEdgeGCM = meshColl.ScreenMeshEdgeGCM;
            staticPointGCM = meshColl.ScreenMeshPointGCM;
            staticGcmToPick = meshColl.ShadedMeshGCM;
            return false;
        }

        /// <summary>
        /// Flood-fills outward through vertices that lie within radius of centerPoint, starting
        /// from a front-facing face or from a vertex. Each visible face reached is tested once;
        /// with onlyIfCompletelyInside it is kept only if every corner is within the radius (a
        /// triangle with corners at 0.5, 0.8 and 1.2 from the center is dropped at radius 1),
        /// otherwise any reached face is kept.
        /// </summary>
        public IwTArray<IIdentifiable> GetFacesWithinRadius(IIdentifiable subObject, IwVector3d centerPoint, IwVector3d viewVector, double radius, bool onlyIfCompletelyInside = true)
        {
            var result = new IwTArray<IIdentifiable>();
            var visitedFaces = new HashSet<int>();
            var visitedVertices = new HashSet<int>();
            var vertexStack = new IwTArray<int>();
            var faceVertices = new IwTArray<int>();

            var meshFace = subObject as IwMeshFace;
            if (meshFace != null)
            {
                var faceNormal = Mesh.ComputeFaceNormal(meshFace.Index);
                // A seed face is used only when its normal points against viewVector; it is added
                // even if its own corners lie outside the radius.
                if (faceNormal.Dot(viewVector) < 0)
                {
                    result.Add(meshFace);
                    visitedFaces.Add(meshFace.Index);
                    Mesh.GetVertexIndicesOfFaceIndex(meshFace.Index, faceVertices);
                    int count = faceVertices.Size;
                    for (int k = 0; k < count; k++)
                    {
                        int faceVertexIndex = faceVertices[k];
                        if (!visitedVertices.Contains(faceVertexIndex))
                        {
                            IwVector3d point = Mesh.VertexPoints[faceVertexIndex];
                            if (point.DistanceBetween(centerPoint) < radius)
                            {
                                visitedVertices.Add(faceVertexIndex);
                                vertexStack.Add(faceVertexIndex);
                            }
                        }
                    }
                }
            }

            // UniqueId is one-based, so subtracting one gives the vertex index.
            var meshVertex = subObject as IwMeshVertex;
            if (meshVertex != null)
            {
                int startVertexIndex = meshVertex.UniqueId - 1;
                IwVector3d point = meshVertex.Point;
                if (point.DistanceBetween(centerPoint) < radius)
                {
                    visitedVertices.Add(startVertexIndex);
                    vertexStack.Add(startVertexIndex);
                }
            }

            var vertexFaces = new IwTArray<int>();
            // Visiting order does not change which faces end up in the result, since every pushed
            // vertex is inside and each face is tested once.
            while (vertexStack.Size > 0)
            {
                vertexStack.Pop(out int vertexIndex);
                Mesh.GetFaceIndicesOfVertexIndex(vertexIndex, vertexFaces);
                foreach (int faceIndex in vertexFaces)
                {
                    if (Mesh.IsFaceVisible(faceIndex) && !visitedFaces.Contains(faceIndex))
                    {
                        visitedFaces.Add(faceIndex);
                        Mesh.GetVertexIndicesOfFaceIndex(faceIndex, faceVertices);
                        int count = faceVertices.Size;
                        bool completelyInside = true;
                        for (int w = 0; w < count; w++)
                        {
                            int neighborIndex = faceVertices[w];
                            // Already visited corners were inside when marked, so only unvisited
                            // ones can make a face partly outside; outside corners are never
                            // marked and are measured again from other faces.
                            if (!visitedVertices.Contains(neighborIndex))
                            {
                                if (Mesh.VertexPoints[neighborIndex].DistanceBetween(centerPoint) < radius)
                                {
                                    visitedVertices.Add(neighborIndex);
                                    vertexStack.Add(neighborIndex);
                                }
                                else
                                {
                                    completelyInside = false;
                                }
                            }
                        }

                        if (onlyIfCompletelyInside)
                        {
                            if (completelyInside)
                            {
                                result.Add(new IwMeshFace(Mesh, faceIndex));
                            }
                        }
                        else
                        {
                            result.Add(new IwMeshFace(Mesh, faceIndex));
                        }
                    }
                }
            }
            return result;
        }

        public override IwTArray<IIdentifiable> GetObjectsWithinRadius(IIdentifiable subObject, IwVector3d centerPoint, IwVector3d viewVector, double radius, bool onlyIfCompletelyInside = true)
        {
            return GetFacesWithinRadius(subObject, centerPoint, viewVector, radius, onlyIfCompletelyInside);
        }

        /// <summary>
        /// Flips every face, then UpdateMeshes rebuilds whichever caches are stale and queues every
        /// face for an attribute push.
        /// </summary>
        public void FlipMeshNormals()
        {
            MeshExec.Mesh.FlipAllFaceNormals();
            UpdateMeshes();
        }

        #endregion

        #region Operations

        /// <summary>
        /// Intersects the shaded cache's spatial tree with a plane through planeOrigin and returns
        /// the face intersection segments. The triangular mesh collection must exist.
        /// </summary>
        public IwTArray<CacheFaceIntersectionSegment> CreateCrossSectionCurves(IwVector3d planeNormal, IwVector3d planeOrigin)
        {
            var shadedMesh = GetMeshCollection(MeshTypes.TriangularMesh).ShadedMeshGCM;
            lock (shadedMesh)
            {
                // The cache tree is built lazily under a lock on the shaded cache, so concurrent
                // callers do not build it twice.
                if (shadedMesh.CacheTree == null)
                {
                    shadedMesh.BuildTree(this);
                }
            }

            var planeVectors = new IwVector3d[] { planeNormal };
            var solutions = new IwSolutionArray(8);
            // The solver gathers intersections into its FaceIntersections array, which is set up
            // right after it is created.
            var solver = new IwGraphicsCacheSolver(IwSolverOperationType.PlaneIntersect, IwSolutionRequestedType.All, Mesh.Tolerance, 0, planeVectors, solutions);
            var localSolver = new IwGCLSPointFace(solver, false);
            solver.FaceIntersections = new IwTArray<CacheFaceIntersectionSegment>();
            var originVertex = new CacheVertexPrimitive(null, planeOrigin, 0);
            var originTree = new IwTree<IwAObject>(planeOrigin, Mesh.Tolerance, originVertex);
            localSolver.SetPoint(planeOrigin);
            solver.SolveTrees(originTree, shadedMesh.CacheTree.tree, localSolver);
            var intersections = solver.FaceIntersections;
            // The array is detached from the solver before it is returned, so the solver no longer
            // holds the result.
            solver.FaceIntersections = null;
            return intersections;
        }

        /// <summary>
        /// Does nothing unless sectioning is active; otherwise it builds auxiliary section caches
        /// from the current caches and installs a new collection that shares the primary caches and
        /// adds the auxiliary ones.
        /// </summary>
        public void CreateCrossSectionMesh(MeshTypes hMeshToCreate, IwMesh mesh)
        {
            var meshColl = GetMeshCollection(hMeshToCreate);
            if (!Global.OpenContext.GraphicObjContainer.SectioningActive)
            {
                return;
            }

            ScreenSpaceEdgeGCM screenEdgeGCMx = null;
            ShadedGraphicsCacheMesh shadedCacheMeshx = null;
            // The collection looked up above must exist once sectioning is active, since its
            // caches are read here without a check.
            screenEdgeGCMx = GraphicObjContainer.CreateCrossSectionMesh(meshColl.ShadedMeshGCM, meshColl.ScreenMeshEdgeGCM, meshColl.ScreenMeshPointGCM, false, out shadedCacheMeshx, this);

            var sectionColl = new MeshCollection(this, hMeshToCreate);
            sectionColl.ShadedMeshGCM = meshColl.ShadedMeshGCM;
            sectionColl.ScreenMeshEdgeGCM = meshColl.ScreenMeshEdgeGCM;
            sectionColl.ScreenMeshPointGCM = meshColl.ScreenMeshPointGCM;
            sectionColl.AuxShadedMeshGCM = shadedCacheMeshx;
            sectionColl.AuxScreenMeshEdgeGCM = screenEdgeGCMx;
            AssignMeshCollection(hMeshToCreate, sectionColl);
        }

        /// <summary>
        /// Builds a ribbon along the projected stroke points: two vertices per point, offset
        /// sideways by a width profile and lifted along the surface normal, with two triangles
        /// between each pair of points. pnts and norms must have the same length and at least two
        /// points.
        /// </summary>
        public void CreateStrokeVerticesAndNormals(IwTArray<IwVector3d> pnts, IwTArray<IwVector3d> norms, out double scaleFactor,
                                                   out IwTArray<IwVector3f> oglVertices, out IwTArray<IwVector3f> oglNormals, out IwTArray<int> indexBuffer)
        {
            oglVertices = new IwTArray<IwVector3f>();
            oglNormals = new IwTArray<IwVector3f>();
            indexBuffer = new IwTArray<int>();

            double strokeLength = 0;
            for (int i = 0; i < pnts.Size - 1; i++)
            {
                strokeLength += pnts[i].DistanceBetween(pnts[i + 1]);
            }
            // Ribbon size follows the stroke length: a length of 100 gives 0.2, so the ribbon is
            // up to 4 wide (twice 10 × 1 × 0.2) and lifted by 0.6.
            scaleFactor = 0.002 * strokeLength;

            // Width profile along the stroke.
            var profilePoints = new IwTArray<IwVector3d>();
            // Control points with y values 0, 1, 1, 0 make the width rise from zero at the start
            // and fall back to zero at the end.
            profilePoints.Add(new IwVector3d(0, 0, 0));
            profilePoints.Add(new IwVector3d(0.33, 1, 0));
            profilePoints.Add(new IwVector3d(0.66, 1, 0));
            profilePoints.Add(new IwVector3d(1, 0, 0));
            IwBSplineCurve.CreateControlPointCurve(3, 3, profilePoints, null, false, out IwBSplineCurve profileCurve);

            IwVector3d profilePoint = default;
            for (int i = 0; i < pnts.Size; i++)
            {
                // The profile is sampled by point index, evenly from t = 0 to t = 1; with a single
                // point the divisor is zero.
                double t = i * 1.0 / (pnts.Size - 1);
                profileCurve.EvaluatePoint(t, out profilePoint);
                double width = profilePoint.y;

                IwVector3d side = default;
                // A forward difference gives the tangent, except at the last point, which uses a
                // backward difference.
                var tangent = i + 1 < pnts.Size ? pnts[i + 1] - pnts[i] : pnts[i] - pnts[Math.Max(i - 1, 0)];
                norms[i].CrossProduct(tangent, out side);
                side.Unitize();

                // Left and right lie on opposite sides of the cross product of normal and tangent,
                // and both share the same lift along the normal.
                IwVector3d left = pnts[i] + 10.0 * width * scaleFactor * side + 3.0 * scaleFactor * norms[i];
                IwVector3d right = pnts[i] - 10.0 * width * scaleFactor * side + 3.0 * scaleFactor * norms[i];
                oglVertices.Add(new IwVector3f(left));
                oglVertices.Add(new IwVector3f(right));
                for (int j = 0; j < 2; j++)
                {
                    oglNormals.Add(new IwVector3f(norms[i]));
                }
            }

            // Each step joins point pair q, q+1 to the next pair q+2, q+3 with triangles (q, q+1,
            // q+3) and (q, q+3, q+2): 3 points give 6 vertices, 2 steps and 12 indices.
            for (int q = 0; q < oglVertices.Size - 3; q += 2)
            {
                indexBuffer.Add(q);
                indexBuffer.Add(q + 1);
                indexBuffer.Add(q + 3);
                indexBuffer.Add(q);
                indexBuffer.Add(q + 3);
                indexBuffer.Add(q + 2);
            }
        }

        /// <summary>
        /// Evaluates the curve at each of its knots and keeps the closest mesh point and the
        /// unitized face normal for every evaluation that finds a face, so the outputs stay
        /// parallel but can be shorter than the knot array, and a repeated knot gives a repeated
        /// point.
        /// </summary>
        public void ProjectCurveToMesh(IwCurve curve, out IwTArray<IwVector3d> pointsOnMesh, out IwTArray<IwVector3d> normalsFromMesh)
        {
            var points = new IwTArray<IwVector3d>();
            var normals = new IwTArray<IwVector3d>();

            IwExtent3d curveBox = default;
            curve.CalculateBoundingBox(ref curveBox);
            // The search tolerance is a thousandth of the largest dimension of the curve's box: 50
            // gives 0.05.
            double tolerance = curveBox.DiagonalVector.MaxDimension / 1000.0;

            var knots = new IwTArray<double>();
            curve.GetKnots(knots);

            var mesh = Mesh;
            IwVector3d curvePoint = default;
            bool found = false;
            IwVector3d meshPoint = default;
            double distance = 0;
            int faceIndex = 0;
            for (int i = 0; i < knots.Size; i++)
            {
                curve.EvaluatePoint(knots[i], out curvePoint);
                mesh.ClosestPointFindFace(curvePoint, tolerance, null, out found, out meshPoint, out distance, out faceIndex);
                if (found)
                {
                    var normal = mesh.ComputeFaceNormal(faceIndex);
                    normal.Unitize();
                    normals.Add(normal);
                    points.Add(meshPoint);
                }
            }
            pointsOnMesh = points;
            normalsFromMesh = normals;
        }

        /// <summary>
        /// Projects one stroke, turns it into a ribbon, and appends it to the object's graphics
        /// caches as a green cache of the StrokesOnMesh type.
        /// </summary>
        public void AddStrokeMeshToCache(IwCurve stroke)
        {
            ProjectCurveToMesh(stroke, out IwTArray<IwVector3d> pointsOnMesh, out IwTArray<IwVector3d> normalsFromMesh);
            CreateStrokeVerticesAndNormals(pointsOnMesh, normalsFromMesh, out double scaleFactor,
                                           out IwTArray<IwVector3f> strokeVertices, out IwTArray<IwVector3f> strokeNormals, out IwTArray<int> strokeIndices);
            var strokeMesh = new ShadedGraphicsCacheMesh(strokeIndices, strokeVertices, strokeNormals, null,
                                                         ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Green), GraphicsCacheObjType.StrokesOnMesh, true);
            strokeMesh.SetAttributesA(this, this, MaterialInstances.GetChildren<IwMaterialInstance>(), null, true, null, false, false, false, null, null);
            GraphicCache.MeshCaches.Add(strokeMesh);
        }

        /// <summary>
        /// Replaces all stroke ribbons: the existing stroke caches are removed and disposed, then
        /// one is rebuilt per curve in Strokes, so repeated rebuilds never stack ribbons.
        /// </summary>
        public void CreateStrokeMesh()
        {
            var strokeCaches = new IwTArray<AbsGraphicsCacheMesh>();
            foreach (AbsGraphicsCacheMesh cache in GraphicCache.MeshCaches)
            {
                if (cache.CacheType == GraphicsCacheObjType.StrokesOnMesh)
                {
                    strokeCaches.Add(cache);
                }
            }

            // Matches are gathered in a first pass and removed in this one, so the cache list is
            // not changed while it is being enumerated.
            foreach (AbsGraphicsCacheMesh cache in strokeCaches)
            {
                GraphicCache.MeshCaches.RemoveElement(cache);
                cache.Dispose();
            }

            if (Strokes != null)
            {
                foreach (IwCurve stroke in Strokes)
                {
                    AddStrokeMeshToCache(stroke);
                }
            }
        }

        /// <summary>
        /// Fills colors with one color per vertex from minimum curvature, spread over a band around
        /// the mean. A null argument gets a new local array that the caller never sees, so callers
        /// pass an array to be filled.
        /// </summary>
        public void CalculateCurvatureColorsForMeshVertices(IwTArray<IwVector3d> colors)
        {
            if (!Mesh.OneToOneNormals)
            {
                Mesh.CreateOneToOneNormalPointMapping();
            }

            int numVertices = Mesh.NumberOfVertices;
            if (colors == null)
            {
                colors = new IwTArray<IwVector3d>();
            }
            colors.SetSize(numVertices);

            // Curvatures are computed once and cached on the mesh, with NaN values stored as 0, so
            // later calls reuse them.
            if (Mesh.VertexCurvaturesMinK == null)
            {
                var curvature = new MeshCurvature(Mesh) { FilterRadiusScale = 4, NumSurroundingVertices = 20 };
                curvature.ComputeCurvatures(out IwTArray<double> minCurvatures, out IwTArray<double> maxCurvatures,
                                            out IwTArray<IwVector3d> minDirections, out IwTArray<IwVector3d> maxDirections);

                var cleanedCurvatures = new IwTArray<double>();
                for (int i = 0; i < minCurvatures.Size; i++)
                {
                    double value = minCurvatures[i];
                    if (double.IsNaN(value))
                    {
                        value = 0;
                    }
                    cleanedCurvatures.Add(value);
                }
                Mesh.VertexCurvaturesMinK = cleanedCurvatures;
                Mesh.CreateEdgeTopology();
            }

            var curvatures = Mesh.VertexCurvaturesMinK;

            double mean = 0;
            for (int i = 0; i < numVertices; i++)
            {
                mean += curvatures[i];
            }
            // numVertices must be above zero, and above one for the sample deviation below.
            mean /= numVertices;

            double variance = 0;
            for (int i = 0; i < numVertices; i++)
            {
                double value = curvatures[i];
                variance += (value - mean) * (value - mean);
            }
            // Sample standard deviation with n − 1: curvatures {0, 0, 3, 3} have a mean of 1.5, a
            // squared-deviation sum of 9 and a deviation of √3 ≈ 1.73.
            double standardDeviation = Math.Sqrt(variance / (numVertices - 1));

            // Color range spans a third of a standard deviation around the mean.
            double minValue = mean - standardDeviation / 3;
            // Continuing the example, the color band runs from about 0.92 to 2.08, so 0 and 3 land
            // at opposite ends of the color scale.
            double maxValue = mean + standardDeviation / 3;
            for (int i = 0; i < numVertices; i++)
            {
                colors[i] = HSLColor.ConvertValueToColorByMinMaxRange(curvatures[i], minValue, maxValue, true);
            }
        }

        /// <summary>
        /// Make the graphics mesh on the mesh.
        /// </summary>
        /// <param name= "hMeshToCreate">The mesh type.</param>
        /// <param name= "mesh">The mesh.</param>
        public void CreateGraphicsMeshOneToOne(MeshTypes hMeshToCreate, IwMesh mesh)
        {
            // Rebuilds stroke ribbons and the face-to-group map, buckets faces by material ID, and
            // then either hands off to CreateMeshWithOneToOneNormals or builds an indexed shaded
            // cache over the shared vertex array, with quads split and larger polygons
            // triangulated. Graphics face IDs are face index plus one.
            CreateStrokeMesh();

            // Setup Face Group Map.
            var meshFaceGroupContainer = mesh.FaceGroupContainer;
            // The map is reallocated when it is missing or its length no longer matches the face
            // count; otherwise the existing map is reused and overwritten for faces that are in a
            // group.
            if (meshFaceGroupContainer.FaceToFaceGroupMap == null ||
                meshFaceGroupContainer.FaceToFaceGroupMap.Size != mesh.NumberOfFaces)
            {
                meshFaceGroupContainer.FaceToFaceGroupMap?.Dispose();
                meshFaceGroupContainer.FaceToFaceGroupMap = new IwTArray<MeshFaceGroup>(mesh.NumberOfFaces, mesh.NumberOfFaces);
            }

            foreach (MeshFaceGroup group in meshFaceGroupContainer.GetFaceGroups())
            {
                foreach (int index in group.FacesInGroup)
                {
                    meshFaceGroupContainer.FaceToFaceGroupMap[index] = group;
                }
            }

            int maxMaterial = 0;
            // Finds the largest material ID, which sets the number of buckets.
            foreach (int matID in mesh.FaceMaterialIDs)
            {
                if (matID > maxMaterial)
                    maxMaterial = matID;
            }
            // One bucket per ID from 0 to the maximum: IDs {0, 2, 2, 1} give bucket 0 = {0},
            // bucket 1 = {3}, bucket 2 = {1, 2}.
            var matToIndicies = new IwTArray<IwTArray<int>>(maxMaterial + 1, maxMaterial + 1);

            if (maxMaterial > 0)
            {
                for (var i = 0; i < mesh.FaceMaterialIDs.Size; i++)
                {
                    int index = i;
                    int matId = mesh.FaceMaterialIDs[i];
                    if (matToIndicies[matId] == null)
                    {
                        matToIndicies[matId] = new IwTArray<int>();
                    }

                    matToIndicies[matId].Add(index);
                }
            }
            else
            {
                // When every ID is 0, all faces go into the single bucket 0.
                matToIndicies[0] = new IwTArray<int>();
                for (var i = 0; i < mesh.FaceMaterialIDs.Size; i++)
                {
                    int index = i;
                    matToIndicies[0].Add(index);
                }
            }

            var materials = MaterialInstances.GetChildren<IwMaterialInstance>();

            // With per-vertex normals present, the separate indexed path is used and nothing below
            // runs.
            if (mesh.OneToOneNormals && mesh.NormalVectors != null && mesh.NormalVectors.Size > 0)
            {
                this.CreateMeshWithOneToOneNormals(hMeshToCreate, mesh);
                return;
            }

            IwExtent3d newLocalBox = new IwExtent3d();
            newLocalBox.Init();

            int mapId = 0;
            var normals = new IwTArray<IwVector3f>();
            var meshVertexUvs = new IwTArray<IwVector3f>();
            var gcmPoints = ScreenSpacePointGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Orange), GraphicsCacheObjType.Points);
            var gcmEdges = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Blue), GraphicsCacheObjType.MeshSurfacesEdges, false);
            gcmEdges.BaseColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Black);
            //Handle Face-Group selected graphics.

            if (mesh.FaceGroupContainer != null && this.ShowGeometry)
            {
                // Each group's sampled surface points are read in pairs as line segments, every
                // segment tagged with the ordinal of its group.
                var faceGroups = mesh.FaceGroupContainer.GetFaceGroups();

                var mypolys = new IwTArray<int>();

                int uniqueId = 0;
                foreach (var eachfaceGroup in faceGroups)
                {
                    var ePnts = eachfaceGroup.GetSurfacePoints(4, 4);
                    for (int l = 1; l < ePnts.Size; l += 2)
                    {
                        gcmEdges.Mesh.VBMesh.Vertices.Add(ePnts[l - 1]);
                        gcmEdges.Mesh.VBMesh.Vertices.Add(ePnts[l]);
                        mypolys.Add(uniqueId);
                    }
                    uniqueId++;
                }

                var edgesCount = gcmEdges.Mesh.VBMesh.Vertices.Size;
                // The highest segment ID is (vertex count − 1) / 2: 6 vertices form segments 0 to
                // 2, so the maximum is 2.
                gcmEdges.Mapper.SetMaxMeshId((edgesCount - 1) / 2);
                for (int m = 0; m < edgesCount; m += 2)
                {
                    gcmEdges.Mapper.SetMapping(mypolys[m / 2], m / 2);
                }

                gcmEdges.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
            }

            var meshVertices = new IwTArray<IwVector3f>();
            var meshIndices = new IwTArray<int>();

            IwTArray<IwVector3d> vertexPoints = mesh.VertexPoints;
            foreach (IwVector3d point in vertexPoints)
            {
                newLocalBox.AddPoint3d(point);
                meshVertices.Add(point);
            }
            foreach (IwVector3d normal in mesh.NormalVectors)
            {
                normals.Add(normal);
            }

            foreach (var uv in mesh.TextureCoordinates)
            {
                // The v coordinate is flipped as 1 − v, so (0.25, 0.1) becomes (0.25, 0.9).
                var pvw = new IwVector3f((float)uv.x, (float)(1.0 - uv.y), (float)uv.z);
                meshVertexUvs.Add(pvw);
            }

            // Precomputed face starts give each face's offset into FaceVertexIndicies directly, so
            // faces can be read in bucket order rather than in storage order.
            mesh.SetupFaceVertexStarts();
            var fvs = mesh.FaceVertexStarts.DataArray;
            var fvi = mesh.FaceVertexIndicies.DataArray;
            var fvc = mesh.FaceVertexCounts.DataArray;
            var mbs = mesh.FaceBitFlags;

            // For the Curvature style, per-vertex colors take the place of the normals handed to
            // the shader.
            if (this.ShaderDisplay == ShaderDisplayStyle.Curvature)
            {
                var results = new IwTArray<IwVector3d>();

                this.CalculateCurvatureColorsForMeshVertices(results);

                normals.ReSet();

                for (int i = 0; i < results.Size; i++)
                {
                    var color = results[i];
                    normals.Add(new IwVector3f(color));
                }
            }

            // meshStart records where each material bucket's indices begin, and a final entry
            // marks the end: buckets of 1, 1 and 2 triangles give {0, 3, 6, 12}.
            var meshStart = new IwTArray<int>();
            var meshMapper = new MeshMapper();

            for (int n = 0; n < matToIndicies.Size; n++)
            {
                meshStart.Add(meshIndices.Size);
                var idxs = matToIndicies[n];
                if (idxs != null)
                {
                    for (int fidx = 0; fidx < idxs.Size; fidx++)
                    {
                        var i = idxs[fidx];
                        if (mbs[i].HasFlag(ListNodeBitFlags.HideBitFlag))
                        {
                            continue;
                        }

                        int vertexCount = fvc[i];
                        int start = fvs[i];
                        switch (vertexCount)
                        {
                            case 0:
                                break;
                            case 3:
                                {
                                    meshIndices.Add(fvi[start]);
                                    meshIndices.Add(fvi[start + 1]);
                                    meshIndices.Add(fvi[start + 2]);
                                    // The mapper ties graphics face ID i + 1 to the triangle's
                                    // position in the index buffer, which is how a picked triangle
                                    // leads back to its face.
                                    meshMapper.AddMapping(i + 1, mapId);
                                    mapId++;
                                    break;
                                }
                            case 4:
                                {
                                    // Quads split along the diagonal from corner 0 to corner 2
                                    // into (0, 1, 2) and (2, 3, 0), and both triangles map to the
                                    // same face ID.
                                    meshIndices.Add(fvi[start]);
                                    meshIndices.Add(fvi[start + 1]);
                                    meshIndices.Add(fvi[start + 2]);
                                    meshIndices.Add(fvi[start + 2]);
                                    meshIndices.Add(fvi[start + 3]);
                                    meshIndices.Add(fvi[start]);

                                    meshMapper.AddMapping(i + 1, mapId);
                                    mapId++;
                                    meshMapper.AddMapping(i + 1, mapId);
                                    mapId++;
                                    break;
                                }

                            default:
                                {
                                    // Larger polygons are rebuilt as a temporary polygon with
                                    // standalone vertices, and map ties each of those vertices to
                                    // its position in FaceVertexIndicies.
                                    var brep = new IwPolyBrep(1e-6);
                                    var polys = new IwTArray<IwPolyFace>();
                                    var map = new Dictionary<IwPolyVertex, int>();
                                    var polyvs = new IwTArray<IwPolyVertex>();
                                    for (var v = 0; v < vertexCount; v++)
                                    {
                                        IwVector3d p1 = vertexPoints[fvi[start + v]];
                                        IwPolyVertex pv = null;
                                        brep.MakeStandalonePolyVertex(p1, brep.Tolerance, out pv);

                                        map.Add(pv, start + v);
                                        polyvs.Add(pv);
                                    }

                                    var shell = brep.CreateEmptyShell();
                                    IwPolyFace polygon = null;
                                    brep.CreateNGonFromVertices(shell, polyvs, null, null, out polygon);
                                    polygon.GetNormal(true);

                                    var pEdges = new Dictionary<IwPolyEdge, IwPolyEdge>();
                                    // triangulate
                                    bool worked = false;
                                    // Planar triangulation is tried first and non-planar only if
                                    // it throws; if both throw, a warning is logged and the face
                                    // is left out of the buffers.
                                    if (!worked)
                                    {
                                        worked = true;
                                        try
                                        {
                                            polygon.TriangulatePlanar(polys, pEdges);
                                            polys.Add(polygon);
                                        }
                                        catch { worked = false; }
                                    }
                                    if (!worked)
                                    {
                                        worked = true;
                                        try
                                        {
                                            polygon.TriangulateNonPlanar(polys);
                                            polys.Add(polygon);
                                        }
                                        catch { worked = false; }
                                    }
                                    if (!worked)
                                    {
                                        Teltazo.SolidsSharp.Core.IwAssert.Warning("Failed to triangulate n-gon; skiping");
                                    }
                                    else
                                    {
                                        for (var j = 0; j < polys.Size; j++)
                                        {
                                            var pf = polys[j];
                                            var pvs = new IwTArray<IwPolyVertex>();
                                            pf.GetPolyVertices(pvs);
                                            if (pvs.Size == 3)
                                            {
                                                for (var k = 0; k < 3; k++)
                                                {
                                                    // Each triangle corner is mapped back to its
                                                    // position in FaceVertexIndicies, and the vertex
                                                    // index stored there goes into the buffer.
                                                    var counter = map[pvs[k]];
                                                    meshIndices.Add(fvi[counter]);
                                                }

                                                meshMapper.AddMapping(i + 1, mapId);
                                                mapId++;
                                            }
                                        }

                                        brep.Dispose();
                                    }
                                    break;
                                }
                        }
                    }
                }
            }

            // The final entry closes the last bucket's range.
            meshStart.Add(meshIndices.Size);
            ShadedGraphicsCacheMesh shadedCacheMesh = null;
            // UVs are attached only when the mesh has texture coordinates.
            if (meshVertexUvs != null && meshVertexUvs.Size > 0)
            {
                shadedCacheMesh = new ShadedGraphicsCacheMesh(materials, meshStart, meshIndices, meshVertices, normals, meshVertexUvs, this.ObjectColor, GraphicsCacheObjType.ReferenceFaces, true);
            }
            else
            {
                shadedCacheMesh = new ShadedGraphicsCacheMesh(materials, meshStart, meshIndices, meshVertices, normals, null, this.ObjectColor, GraphicsCacheObjType.ReferenceFaces, true);
            }
            shadedCacheMesh.Mapper = meshMapper;

            //Cross Section
            ScreenSpaceEdgeGCM screenEdgeGCMx = null;
            ShadedGraphicsCacheMesh shadedCacheMeshx = null;
            if (Global.OpenContext.GraphicObjContainer.SectioningActive)
            {
                screenEdgeGCMx = GraphicObjContainer.CreateCrossSectionMesh(shadedCacheMesh, gcmEdges, gcmPoints, true, out shadedCacheMeshx, this);
            }

            AssignMeshCollection(hMeshToCreate, shadedCacheMesh, gcmEdges, gcmPoints, screenEdgeGCMx, shadedCacheMeshx);
            LocalBoundingBox = newLocalBox;
            SetShadedMeshAttributes(MeshTypes.TriangularMesh);
        }

        public void CreateGraphicsMesh(MeshTypes hMeshToCreate, IwMesh mesh)
        {

            // Meshes with per-vertex normals go through CreateGraphicsMeshOneToOne; this method
            // itself writes every face corner as its own vertex so normals and UVs can differ per
            // corner.
            if (mesh.OneToOneNormals)
            {
                CreateGraphicsMeshOneToOne(hMeshToCreate, mesh);
                return;
            }
            CreateStrokeMesh();
            int startMaterialId = 0;
            int endMaterialId = 100000;
            int maxMaterial = 0;
            // endMaterialId ends up holding the smallest ID, starting from the 100000 limit.
            foreach (int matID in mesh.FaceMaterialIDs)
            {
                if (matID > maxMaterial)
                    maxMaterial = matID;
                if (matID < endMaterialId)
                    endMaterialId = matID;
            }
            // When every face has ID 1, the IDs are rewritten to 0 in the mesh itself; maxMaterial
            // stays 1, so bucket 0 gets every face and bucket 1 stays empty.
            if (endMaterialId == 1 && maxMaterial == 1)
            {
                for (int i = 0; i < mesh.FaceMaterialIDs.Size; i++)
                {
                    mesh.FaceMaterialIDs[i] = 0;
                }
            }
            // Same bucketing as the one-to-one builder: one bucket per ID from 0 up to the
            // maximum.
            var matToIndicies = new IwTArray<IwTArray<int>>(maxMaterial + 1, maxMaterial + 1);

            if (maxMaterial > 0)
            {
                for (var i = 0; i < mesh.FaceMaterialIDs.Size; i++)
                {
                    int index = i;
                    int matId = mesh.FaceMaterialIDs[i];


                    if (matToIndicies[matId] == null)
                    {
                        matToIndicies[matId] = new IwTArray<int>();
                    }

                    matToIndicies[matId].Add(index);

                }
            }
            else
            {
                matToIndicies[0] = new IwTArray<int>();
                for (var i = 0; i < mesh.FaceMaterialIDs.Size; i++)
                {
                    int index = i;
                    matToIndicies[0].Add(index);
                }
            }

            // With per-vertex normals present, the indexed path is used instead.
            if (mesh.OneToOneNormals && mesh.NormalVectors != null && mesh.NormalVectors.Size > 0)
            {
                this.CreateMeshWithOneToOneNormals(hMeshToCreate, mesh);
                return;
            }

            IwExtent3d newLocalBox = new IwExtent3d();
            newLocalBox.Init();
            int numTris = 0;
            var vertices = new IwTArray<IwVector3f>();
            var normals = new IwTArray<IwVector3f>();
            var gcmPoints = ScreenSpacePointGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Orange), GraphicsCacheObjType.Points);
            var gcmEdges = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Blue), GraphicsCacheObjType.MeshSurfacesEdges, false);
            gcmEdges.BaseColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Black);
            //Handle Face-Group selected graphics.

            if (mesh.FaceGroupContainer != null && this.ShowGeometry)
            {
                var faceGroups = mesh.FaceGroupContainer.GetFaceGroups();

                var mypolys = new IwTArray<int>();

                int uniqueId = 0;
                foreach (var eachfaceGroup in faceGroups)
                {
                    var ePnts = eachfaceGroup.GetSurfacePoints(4, 4);
                    for (int l = 1; l < ePnts.Size; l += 2)
                    {
                        gcmEdges.Mesh.VBMesh.Vertices.Add(ePnts[l - 1]);
                        gcmEdges.Mesh.VBMesh.Vertices.Add(ePnts[l]);
                        mypolys.Add(uniqueId);
                    }
                    uniqueId++;
                }

                var edgesCount = gcmEdges.Mesh.VBMesh.Vertices.Size;
                gcmEdges.Mapper.SetMaxMeshId((edgesCount - 1) / 2);
                for (int m = 0; m < edgesCount; m += 2)
                {
                    gcmEdges.Mapper.SetMapping(mypolys[m / 2], m / 2);
                }

                gcmEdges.GenerateMesh(BuiltInVulkanEffects.RoundedLine);

            }

            var meshIndices = new IwTArray<int>();
            var meshVertexUvs = new IwTArray<IwVector3f>();
            var meshVertices = new IwTArray<IwVector3f>();

            IwTArray<IwVector3d> vertexPoints = mesh.VertexPoints;
            foreach (IwVector3d point in vertexPoints)
            {
                newLocalBox.AddPoint3d(point);
                vertices.Add(point);
            }

            var ipts = mesh.FaceVertexIndicies.DataArray;
            var fvc = mesh.FaceVertexCounts.DataArray;
            var ni = mesh.FaceNormalIndicies.DataArray;
            var ti = mesh.FaceTextureIndicies.DataArray;
            var textures = mesh.TextureCoordinates;
            var nv = mesh.NormalVectors;
            var mbs = mesh.FaceBitFlags;
            // runner is the offset into the flat per-corner arrays, moved forward by each face's
            // vertex count as faces are visited; varIdx counts the vertices emitted so far, and
            // numTris counts emitted corners plus those of hidden faces.
            int runner = 0;
            int varIdx = 0;
            bool haveNormals = true;
            // Normals are taken per corner through FaceNormalIndicies only when that array has
            // entries; otherwise each face gets a normal computed from its corners.
            if (ni == null || mesh.FaceNormalIndicies.Size == 0)
            {
                haveNormals = false;
            }

            bool haveUvs = true;
            if (ti == null || mesh.FaceTextureIndicies.Size == 0)
            {
                haveUvs = false;
            }

            // For the Curvature style the color array stands in for the normals and is indexed by
            // vertex index rather than by normal index.
            if (this.ShaderDisplay == ShaderDisplayStyle.Curvature)
            {
                var results = new IwTArray<IwVector3d>();

                this.CalculateCurvatureColorsForMeshVertices(results);

                nv = results;
                haveNormals = true;
            }

            var meshStart = new IwTArray<int>();
            var meshMapper = new MeshMapper();
            int mapId = 0;
            // Without any faces of ID 0 the empty first bucket is dropped, so IDs {1, 2} end up in
            // buckets 0 and 1.
            if (matToIndicies[0] == null)
            {
                matToIndicies.RemoveFirst();
            }

            for (int n = 0; n < matToIndicies.Size; n++)
            {
                meshStart.Add(meshIndices.Size);
                var idxs = matToIndicies[n];
                if (idxs != null)
                {
                    for (int fidx = 0; fidx < idxs.Size; fidx++)
                    {
                        var i = idxs[fidx];
                        // Hidden faces emit nothing, but runner and numTris still advance by their
                        // corner count.
                        if (mbs[i].HasFlag(ListNodeBitFlags.HideBitFlag))
                        {
                            if (fvc[i] == 3)
                            {
                                numTris += 3;
                                runner += 3;
                            }
                            else if (fvc[i] == 4)
                            {
                                numTris += 4;
                                runner += 4;
                            }
                            else
                            {
                                numTris += fvc[i];
                                runner += fvc[i];
                            }

                        }
                        else
                        {
                            switch (fvc[i])
                            {
                                case 0:
                                    break;
                                case 3:
                                    {
                                        IwVector3d faceNormal = new IwVector3d();
                                        // The fallback normal is built from the two edges that
                                        // meet at the second corner; vectors whose squared length
                                        // is 1e-24 or less are not unitized.
                                        if (!haveNormals)
                                        {
                                            haveNormals = false;
                                            var p1 = vertices[ipts[runner + 0]];
                                            var p2 = vertices[ipts[runner + 1]];
                                            var p3 = vertices[ipts[runner + 2]];

                                            var vecP1P2 = p1 - p2;
                                            var vecP1P3 = p3 - p2;
                                            var dv1 = new IwVector3d(vecP1P2.x, vecP1P2.y, vecP1P2.z);
                                            var dv2 = new IwVector3d(vecP1P3.x, vecP1P3.y, vecP1P3.z);
                                            if (dv1.LengthSquared() > 1e-24)
                                                dv1.Unitize();
                                            if (dv2.LengthSquared() > 1e-24)
                                                dv2.Unitize();
                                            faceNormal = dv2 * dv1;
                                            if (faceNormal.LengthSquared() > 1e-24)

                                            {
                                                faceNormal.Unitize();
                                            }

                                        }
                                        for (var j = 0; j < 3; j++)
                                        {
                                            // A corner whose position lies beyond
                                            // FaceNormalIndicies gets the face normal instead.
                                            if (haveNormals && runner < mesh.FaceNormalIndicies.Size)
                                            {
                                                if (ShaderDisplay == ShaderDisplayStyle.Curvature)
                                                {
                                                    normals.Add(nv[ipts[runner]]);
                                                }
                                                else
                                                {
                                                    normals.Add(nv[ni[runner]]);
                                                }
                                            }
                                            else
                                            {
                                                normals.Add(faceNormal);
                                            }

                                            if (haveUvs && runner < mesh.FaceTextureIndicies.Size)
                                            {
                                                var uv = textures[ti[runner]];
                                                // Missing UVs are padded with zero so the UV array
                                                // stays parallel to the vertex array once any UVs
                                                // exist.
                                                var pv = new IwVector3f((float)uv.x, (float)(1.0 - uv.y), (float)uv.z);
                                                meshVertexUvs.Add(pv);
                                            }
                                            else if (haveUvs)
                                            {
                                                meshVertexUvs.Add(new IwVector3f(0, 0, 0));
                                            }

                                            meshVertices.Add(vertices[ipts[runner]]);
                                            runner++;
                                            numTris++;
                                            varIdx++;
                                        }

                                        // The three corners just emitted form the triangle,
                                        // referenced by their new, unshared positions.
                                        meshIndices.Add(varIdx - 3);
                                        meshIndices.Add(varIdx - 2);
                                        meshIndices.Add(varIdx - 1);
                                        meshMapper.AddMapping(i + 1, mapId);
                                        mapId++;
                                        break;
                                    }
                                case 4:
                                    {
                                        IwVector3d faceNormal = new IwVector3d();
                                        if (!haveNormals || nv.Size == 0)
                                        {
                                            haveNormals = false;
                                            var p1 = vertices[ipts[runner + 0]];
                                            var p2 = vertices[ipts[runner + 1]];
                                            var p3 = vertices[ipts[runner + 2]];
                                            var p4 = vertices[ipts[runner + 3]];

                                            var vecP1P2 = p1 - p2;
                                            var vecP1P3 = p3 - p2;

                                            var dv1 = new IwVector3d(vecP1P2.x, vecP1P2.y, vecP1P2.z);
                                            var dv2 = new IwVector3d(vecP1P3.x, vecP1P3.y, vecP1P3.z);
                                            faceNormal = dv2 * dv1;
                                        }
                                        for (var j = 0; j < 4; j++)
                                        {
                                            if (haveNormals && runner < mesh.FaceNormalIndicies.Size)
                                            {
                                                if (ShaderDisplay == ShaderDisplayStyle.Curvature)
                                                {
                                                    normals.Add(nv[ipts[runner]]);
                                                }
                                                else
                                                {
                                                    normals.Add(nv[ni[runner]]);
                                                }
                                            }
                                            else
                                            {
                                                normals.Add(faceNormal);
                                            }

                                            if (haveUvs && runner < mesh.FaceTextureIndicies.Size)
                                            {
                                                var uv = textures[ti[runner]];
                                                var pv = new IwVector3f((float)uv.x, (float)(1.0 - uv.y), (float)uv.z);
                                                meshVertexUvs.Add(pv);
                                            }
                                            else if (haveUvs)
                                            {
                                                meshVertexUvs.Add(new IwVector3f(0, 0, 0));
                                            }

                                            meshVertices.Add(vertices[ipts[runner]]);
                                            runner++;
                                            numTris++;
                                            varIdx++;
                                        }

                                        // The four corners just emitted form two triangles, (0, 1,
                                        // 2) and (2, 3, 0), both mapped to the same face ID.
                                        meshIndices.Add(varIdx - 4);
                                        meshIndices.Add(varIdx - 3);
                                        meshIndices.Add(varIdx - 2);
                                        meshIndices.Add(varIdx - 2);
                                        meshIndices.Add(varIdx - 1);
                                        meshIndices.Add(varIdx - 4);

                                        meshMapper.AddMapping(i + 1, mapId);
                                        mapId++;
                                        meshMapper.AddMapping(i + 1, mapId);
                                        mapId++;
                                        break;
                                    }

                                default:
                                    {
                                        var brep = new IwPolyBrep(1e-6);
                                        var polys = new IwTArray<IwPolyFace>();
                                        var map = new Dictionary<IwPolyVertex, int>();
                                        var polyvs = new IwTArray<IwPolyVertex>();
                                        IwPolyFace polygon = null;
                                        // Every corner of the polygon is read and map records its
                                        // position in the per-corner arrays, so triangle corners
                                        // can find their normal and UV indices.
                                        for (var loopTo = fvc[i]; loopTo > 0; loopTo -= 1)
                                        {
                                            IwVector3d pi = vertexPoints[ipts[runner]];
                                            IwPolyVertex pvx = null;
                                            brep.MakeStandalonePolyVertex(pi, brep.Tolerance, out pvx);
                                            map.Add(pvx, runner);
                                            polyvs.Add(pvx);
                                            runner++;
                                        }

                                        var shell = brep.CreateEmptyShell();
                                        brep.CreateNGonFromVertices(shell, polyvs, null, null, out polygon);
                                        var normal = polygon.GetNormal(true);


                                        var pEdges = new Dictionary<IwPolyEdge, IwPolyEdge>();
                                        // triangulate
                                        bool worked = false;
                                        if (!worked)
                                        {
                                            worked = true;
                                            try
                                            {
                                                polygon.TriangulatePlanar(polys, pEdges);
                                                polys.Add(polygon);
                                            }
                                            catch { worked = false; }
                                        }
                                        if (!worked)
                                        {
                                            worked = true;
                                            try
                                            {
                                                polygon.TriangulateNonPlanar(polys);
                                                polys.Add(polygon);
                                            }
                                            catch { worked = false; }
                                        }
                                        if (!worked)
                                        {
                                            Teltazo.SolidsSharp.Core.IwAssert.Warning("Failed to triangulate n-gon; skiping");
                                        }
                                        else
                                        {

                                            for (var j = 0; j < polys.Size; j++)
                                            {
                                                var pf = polys[j];
                                                var pvs = new IwTArray<IwPolyVertex>();
                                                pf.GetPolyVertices(pvs);
                                                if (pvs.Size == 3)
                                                {
                                                    for (var k = 0; k < 3; k++)
                                                    {
                                                        // counter is the corner's position in the per-corner
                                                        // arrays, so the vertex, normal and UV used for this
                                                        // triangle corner all come from that position.
                                                        var counter = map[pvs[k]];
                                                        if (haveNormals && runner < mesh.FaceNormalIndicies.Size)
                                                        {
                                                            if (ShaderDisplay == ShaderDisplayStyle.Curvature)
                                                            {
                                                                normals.Add(nv[ipts[runner]]);
                                                            }
                                                            else
                                                            {
                                                                normals.Add(nv[ni[counter]]);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            normals.Add(normal);
                                                        }

                                                        if (haveUvs && runner < mesh.FaceTextureIndicies.Size)
                                                        {
                                                            var uv = textures[ti[counter]];
                                                            var pv = new IwVector3f((float)uv.x, (float)(1.0 - uv.y), (float)uv.z);
                                                            meshVertexUvs.Add(pv);
                                                        }
                                                        else if (haveUvs)
                                                        {
                                                            meshVertexUvs.Add(new IwVector3f(0, 0, 0));
                                                        }

                                                        meshVertices.Add(vertices[ipts[counter]]);
                                                        meshIndices.Add(varIdx);

                                                        numTris++;
                                                        varIdx++;
                                                    }

                                                    meshMapper.AddMapping(i + 1, mapId);
                                                    mapId++;
                                                }

                                            }

                                            brep.Dispose();
                                        }
                                        break;
                                    }
                            }
                        }

                    }
                }
            }

            //we need this to pair it with the convention used in non one to one normals.
            meshVertices.SetSize(numTris);
            normals.SetSize(numTris);
            // The final entry closes the last bucket's range in the index buffer.
            meshStart.Add(meshIndices.Size);
            ShadedGraphicsCacheMesh shadedCacheMesh = null;
            var mats = MaterialInstances.GetChildren<IwMaterialInstance>();
            if (haveUvs)
            {
                shadedCacheMesh = new ShadedGraphicsCacheMesh(mats, meshStart, meshIndices, meshVertices, normals, meshVertexUvs, this.ObjectColor, GraphicsCacheObjType.ReferenceFaces, true);
            }
            else
            {
                shadedCacheMesh = new ShadedGraphicsCacheMesh(mats, meshStart, meshIndices, meshVertices, normals, null, this.ObjectColor, GraphicsCacheObjType.ReferenceFaces, true);
            }
            shadedCacheMesh.Mapper = meshMapper;

            //Cross Section
            ScreenSpaceEdgeGCM screenEdgeGCMx = null;
            ShadedGraphicsCacheMesh shadedCacheMeshx = null;
            if (Global.OpenContext.GraphicObjContainer.SectioningActive)
            {
                screenEdgeGCMx = GraphicObjContainer.CreateCrossSectionMesh(shadedCacheMesh, gcmEdges, gcmPoints, true, out shadedCacheMeshx, this);
            }

            AssignMeshCollection(hMeshToCreate, shadedCacheMesh, gcmEdges, gcmPoints, screenEdgeGCMx, shadedCacheMeshx);
            LocalBoundingBox = newLocalBox;
            SetShadedMeshAttributes(MeshTypes.TriangularMesh);
        }

        public void CreateMeshWithOneToOneNormals(MeshTypes hMeshToCreate, IwMesh mesh)
        {
            // Convert the mesh into indexed vertex arrays:
            // one normal per vertex and indices into those arrays.
            Teltazo.SolidsSharp.Core.IwAssert.IsTrue(mesh.OneToOneNormals);
            // Normals and vertices must correspond one to one, so a single index addresses both.
            Teltazo.SolidsSharp.Core.IwAssert.IsTrue(mesh.NormalVectors.Size == mesh.VertexPoints.Size);

            IwExtent3d boundingBox = new IwExtent3d();
            boundingBox.Init();

            int mapId = 0;
            var gcmPoints = ScreenSpacePointGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Black), GraphicsCacheObjType.Points);
            var gcmEdges = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Black), GraphicsCacheObjType.Edges, false);

            var verticesInGCM = new IwTArray<IwVector3f>(); // Literal coordinate of each vertex
            var normalsInGCM = new IwTArray<IwVector3f>();  // Vertex normals
            var indices = new IwTArray<int>();

            ShadedGraphicsCacheMesh shadedCacheMesh = new ShadedGraphicsCacheMesh(null, this.ObjectColor, GraphicsCacheObjType.ReferenceFaces, true);
            shadedCacheMesh.Materials = MaterialInstances.GetChildren<IwMaterialInstance>();

            // The vertices and normals are copied once into single-precision arrays, and faces
            // then reference the original vertex indices directly, with no per-corner copies.
            IwVector3d[] vertices = mesh.VertexPoints.DataArray;
            IwVector3d[] normALS = mesh.NormalVectors.DataArray;
            int numVertices = mesh.VertexPoints.Size;

            verticesInGCM.SetSize(numVertices);
            normalsInGCM.SetSize(numVertices);

            IwVector3f[] glvertices = verticesInGCM.DataArray;
            IwVector3f[] glnormals = normalsInGCM.DataArray;

            for (int i = 0; i < numVertices; i++)
            {
                IwVector3d temp = vertices[i];
                boundingBox.AddPoint3d(temp);
                glvertices[i] = temp;
                if (normALS != null)
                {
                    glnormals[i] = normALS[i];
                }
            }

            var ipts = mesh.FaceVertexIndicies;
            var fvi = ipts.DataArray;
            var fvc = mesh.FaceVertexCounts;
            var fvcV = fvc.DataArray;
            var fvsize = fvc.Size;
            var mbs = mesh.FaceBitFlags;
            int runner = 0;
            // Faces are walked in storage order, and runner is the running offset into
            // FaceVertexIndicies.
            for (var i = 0; i < fvsize; i++)
            {
                // Hidden faces emit nothing but still move runner past their corners.
                if (mbs[i].HasFlag(ListNodeBitFlags.HideBitFlag))
                {
                    if (fvcV[i] == 3)
                    {
                        runner += 3;
                    }
                    else if (fvcV[i] == 4)
                    {
                        runner += 4;
                    }
                    else
                    {
                        runner += fvcV[i];
                    }

                    continue;
                }

                int nVertices = fvcV[i];
                switch (nVertices)
                {
                    case 0:
                        break;
                    case 3:
                        {
                            for (var j = 0; j < 3; j++)
                            {
                                // Each index is the original vertex index, which also selects the
                                // normal at the same position.
                                int index = fvi[runner];
                                indices.Add(index);
                                runner++;
                            }
                            shadedCacheMesh.Mapper.AddMapping(i + 1, mapId);
                            mapId++;
                            break;
                        }
                    case 4:
                        {
                            indices.Add(fvi[runner]);
                            indices.Add(fvi[runner + 1]);
                            indices.Add(fvi[runner + 2]);
                            indices.Add(fvi[runner + 2]);
                            indices.Add(fvi[runner + 3]);
                            indices.Add(fvi[runner]);
                            runner += 4;

                            shadedCacheMesh.Mapper.AddMapping(i + 1, mapId);
                            mapId++;
                            shadedCacheMesh.Mapper.AddMapping(i + 1, mapId);
                            mapId++;

                            break;
                        }

                    default:
                        {
                            var brep = new IwPolyBrep(1e-6);
                            var polys = new IwTArray<IwPolyFace>();
                            var map = new Dictionary<IwPolyVertex, int>();
                            var polyvs = new IwTArray<IwPolyVertex>();
                            IwPolyFace polygon = null;
                            for (var j = 0; j < nVertices; j++)
                            {
                                int index = fvi[runner];
                                IwVector3f temp = glvertices[index];
                                var v = new IwVector3d(temp.x, temp.y, temp.z);
                                IwPolyVertex vertex = null;
                                brep.MakeStandalonePolyVertex(v, brep.Tolerance, out vertex);
                                // For polygons, map stores the vertex index itself, not its
                                // position, so triangulated corners go into the buffer directly.
                                map.Add(vertex, fvi[runner]);
                                polyvs.Add(vertex);
                                runner++;
                            }

                            var shell = brep.CreateEmptyShell();
                            brep.CreateNGonFromVertices(shell, polyvs, null, null, out polygon);
                            polygon.GetNormal(true);
                            var pEdges = new Dictionary<IwPolyEdge, IwPolyEdge>();

                            bool worked = false;
                            if (!worked)
                            {
                                worked = true;
                                try
                                {
                                    polygon.TriangulatePlanar(polys, pEdges);
                                    polys.Add(polygon);
                                }
                                catch { worked = false; }
                            }
                            if (!worked)
                            {
                                worked = true;
                                try
                                {
                                    polygon.TriangulateNonPlanar(polys);
                                    polys.Add(polygon);
                                }
                                catch { worked = false; }
                            }
                            if (!worked)
                            {
                                Teltazo.SolidsSharp.Core.IwAssert.Warning("Failed to triangulate n-gon; skiping");
                            }
                            else
                            {
                                for (var j = 0; j < polys.Size; j++)
                                {
                                    var pf = polys[j];
                                    var pvs = new IwTArray<IwPolyVertex>();
                                    pf.GetPolyVertices(pvs);
                                    if (pvs.Size == 3)
                                    {
                                        for (var k = 0; k < 3; k++)
                                        {
                                            int counter = map[pvs[k]];
                                            indices.Add(counter);
                                        }

                                        shadedCacheMesh.Mapper.AddMapping(i + 1, mapId);
                                        mapId++;
                                    }
                                }

                                brep.Dispose();
                            }
                            break;
                        }
                }
            }

            // All faces share one index list with no per-material ranges, and no UV array is
            // passed.
            shadedCacheMesh.GenerateMesh(verticesInGCM, normalsInGCM, null, indices);

            ScreenSpaceEdgeGCM screenEdgeGCMx = null;
            ShadedGraphicsCacheMesh shadedCacheMeshx = null;
            // The edge and point caches are created empty, and no cross-section caches are built
            // on this path.
            AssignMeshCollection(hMeshToCreate, shadedCacheMesh, gcmEdges, gcmPoints, screenEdgeGCMx, shadedCacheMeshx);

            LocalBoundingBox = boundingBox;
        }

        /// <summary>
        ///  Delete the inputted mesh.
        /// </summary>
        /// <param name= "hMeshToDelete">The mesh type to delete.</param>
        public void DeleteMesh(MeshTypes hMeshToDelete)
        {
            // Drops the cache collection registered for the given mesh type.
            ClearMeshCollection(hMeshToDelete);
        }
        #endregion

        #endregion
    }
}
