/*
 * VPGATMeshObject is a subdivision object whose control mesh is held by a SubDExecutive. One
 * constructor builds the executive from a poly brep, and another adopts an existing executive.
 * Both then create a SubDModelViewManager, set display defaults, compute the local bounding box
 * from the mesh and set up materials. UpdateMeshes reads the view manager's record of
 * modifications and the validation state to decide whether the view manager rebuilds the displayed
 * meshes. Copy duplicates the control mesh through a memory stream before handing it to the open
 * context.
 */
using System;

using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;           // IwPoint3d
using Teltazo.SolidsSharp.Polygon;        // IwPolyNode 
using Teltazo.VPGASubObjectCommands;      // SubDExecutive
using System.Windows;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// A subdivision mesh object applied to the IwPolyNode
    /// </summary>
    [Serializable]
    public class VPGATMeshObject : VPGASubDObject
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="owner">The owner.</param>
        public VPGATMeshObject() : this(null) { }
        /// <summary>
        /// Both short constructors end with a null brep, so no IDs are set up, the bounding box is
        /// not computed and one default material is created.
        /// </summary>
        public VPGATMeshObject(Node owner) : this (owner, null, null){ }

        /// <summary>
        /// Constructor.
        /// </summary>
        public VPGATMeshObject(Node owner, IwPolyBrep startPolyBrep, IwTArray<IwMaterialDefinition> materials = null, bool generateUniqueIDs = true, bool saveInitialStateForRebuild = true) : base (owner)
        {
            if (startPolyBrep != null)
            {
                // The brep's ID mappers either get fresh unique IDs or are populated from what it
                // already holds. This must happen before the executive is built from the brep.
                if (generateUniqueIDs)
                {
                    startPolyBrep.IDMappersGenerateUniqueIDs();
                }
                else
                {
                    startPolyBrep.IDMappersPopulate(false, false, true);
                }
            }
            SubDExec = new SubDExecutive(this, startPolyBrep);

            // This is needed for all objects that could be kept & saved.
            // Make sure that this is done AFTER the initial state has been populated.
            if (saveInitialStateForRebuild)
            {
                bool bRet;
                SubDExec.SaveInitialStateForRebuild(out bRet);
            }

            SubDModelViewManager = new SubDModelViewManager(this);

            // This constructor sets the level on the object, while the executive constructor sets
            // level 1 directly on the view manager.
            SubdivisionLevel = 3;
            DisplayMode = DisplayMode.ControlMesh;
            ObjectColor = Global.PlatformSettings.SubDDefaultColor;
            HighlightSubDMesh = false;

            if (startPolyBrep != null)
            {
                IwExtent3d bbox = new IwExtent3d();
                startPolyBrep.CalculateBoundingBox(ref bbox);
                LocalBoundingBox = bbox;
            }

            // A null or empty material array falls back to a single default material.
            if ((materials == null) || materials.Size == 0)
            {
                SetupMaterials(1, null);
            }
            else
            {
                SetupMaterials(materials); // use "globally" created materials
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public VPGATMeshObject(Node owner, SubDExecutive executive) : base(owner)
        {
            // The adopted executive is used as is: no IDs are assigned and no initial state is
            // saved for rebuild. executive.ControlMesh must be non-null for the bounding box
            // below.
            AbsExecutive = executive;
            SubDModelViewManager = new SubDModelViewManager(this);

            SubDModelViewManager.SubdivisionLevel = 1;
            
            DisplayMode = DisplayMode.ControlMesh;
            ObjectColor = Global.PlatformSettings.SubDDefaultColor;
            HighlightSubDMesh = false;
            // This changes the shared active viewport, not just this object.
            Global.ActiveViewport.DisplayWireframe = true; // display control cage

            IwExtent3d bbox = new IwExtent3d();
            executive.ControlMesh.CalculateBoundingBox(ref bbox);
            LocalBoundingBox = bbox;

            SetupMaterials(1, null);
        }


        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            // The disposed guard makes repeated calls do nothing. The view manager is released
            // only on explicit disposal, but the base class is called in both cases.
            if (!disposed)
            {
                if (disposing && (SubDModelViewManager != null))
                {
                    SubDModelViewManager.Dispose();
                    SubDModelViewManager = null;
                }

                base.Dispose(disposing);
            }
        }


        #endregion

        /// <summary>
        /// Make a copy of this object.
        /// The copy is placed on top of the original.
        /// </summary>
        /// <returns>The copy</returns>
        public override GraphicObject Copy()
        {
            // Make a copy
            System.IO.MemoryStream stream;
            // Writing and then reading back gives the copy its own control mesh with the same
            // tolerance, so edits to the copy leave the original untouched.
            SubDExec.ControlMesh.WritePolyBrepToMemoryStream(out stream);
            IwPolyBrep polys = new IwPolyBrep(SubDExec.ControlMesh.Tolerance);
            polys.ReadPolyBrepFromMemoryStream(stream);

            VPGATMeshObject newMeshObject = Global.OpenContext.AddTMeshObjectFromPolyBrep(polys, Global.OpenContext.GraphicObjContainer, !HideEdges, false, this);

            // Copy the attributes over...
            CopyAttributesTo(newMeshObject);

            return newMeshObject;
        }

        public override string ToString()
        {
            if (Name != null)
            {
                return Name;
            }
            else
                return "TMesh: " + UniqueId;
        }

        public override Uri GetURI()
        {
            return new Uri(@"pack://application:,,,/Cyborg3D;component/Resources/S_CreateBox_32.png");
        }

        public override void ComputeSubdivisionLevels(IwSSExec.SubDQuality subdivisionQuality, out int subdLevels, out int finerSubdivisionLevels)
        {
            // Both outputs are zero for every quality setting.
            subdLevels = 0;
            finerSubdivisionLevels = 0;
        }


        /// <summary>
        /// Update all the meshes associated with this object.
        /// Call this when the control mesh has been changed
        /// such that the other meshes need to be updated.
        /// </summary>
        public override void UpdateMeshes()
        {
            // After Dispose the view manager is null, so the update is skipped.
            if (SubDModelViewManager == null)
                return;

            if (Materials.Size == 0)
                SetupMaterials(1, null);

            SubDModelViewManager.MeshUpdateOptions updateOptions = new SubDModelViewManager.MeshUpdateOptions();
            bool controlTopLogicallyInvalid = !IsValid(ValidationTypes.ControlCageTopology);
            // Invalid subdivision topology forces a join and update. It also triggers the update
            // call below even when nothing was modified.
            updateOptions.ForceJoinAndUpdate = !IsValid(ValidationTypes.SubdTopology);

            // The masked check is true when any one of the listed operation flags is set.
            if ((SubDModelViewManager.MeshModificationTypesSinceLastUpdate & (GeomOperationTypes.OpCreateTMesh |
                                                                                   GeomOperationTypes.OpCloneTMesh |
                                                                                   GeomOperationTypes.OpCloneCustomTMesh |
                                                                                   GeomOperationTypes.OpCurveToTMesh |
                                                                                   GeomOperationTypes.OpSplineToTMesh)) != 0)
            {
                // Creation, clone and conversion operations need a full rebuild of the control
                // meshes.
                updateOptions.ForceFullUpdate = true;
                updateOptions.UpdateControlMeshes = true;
                updateOptions.UpdateSubdivisionMeshes = false;
            }

            // Set unconditionally, so subdivision meshes are never requested here, whichever
            // branch ran above.
            updateOptions.UpdateSubdivisionMeshes = false;


            // Without a control mesh edit or invalid topology, nothing is rebuilt and only the
            // attributes are refreshed below.
            if (SubDModelViewManager.MeshModificationTypesSinceLastUpdate.HasFlag(GeomOperationTypes.OpModifyControlMesh)
                || controlTopLogicallyInvalid
                || updateOptions.ForceJoinAndUpdate)
            {
                try
                {
                    SubDModelViewManager.UpdateMeshes(updateOptions);

                }
                catch
                {
                    // A failed partial update is retried once as a full update. If the first
                    // attempt was already full, the exception is swallowed without a message.
                    if (!updateOptions.ForceFullUpdate)
                    {
                        updateOptions.ForceFullUpdate = true;
                        try
                        {
                            SubDModelViewManager.UpdateMeshes(updateOptions);
                        }
                        catch
                        {
                            IwAssert.Message("Mesh Update Issue");
                        }
                    }
                }
            }

            // Runs after every call that gets past the null check, whether or not the meshes were
            // rebuilt.
            SetAllMeshesAttributes(true);
        }




        public override bool IsPointMeshVisible(MeshTypes meshType)
        {
            // meshType is ignored, so one flag governs every mesh type.
            return !HideVertices;
        }

        public override bool IsWireframeMeshVisible(MeshTypes meshType)
        {
            return IsControlMeshWireframeVisible();
        }
    }
}
