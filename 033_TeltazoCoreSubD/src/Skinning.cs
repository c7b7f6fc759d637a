/*
 * Deforms a subdivision object by skinning and provides the interactive mode that edits and
 * previews that deformation. SkinDeformerCmd copies the object when it is constructed. On
 * execution it computes new positions for the original control-mesh vertices from the deformers,
 * writes them into the copy's cage vertices matched by unique id, and hides the original.
 * FilletCmdMode wraps such a command: it puts the command into editing on construction and, when
 * preview is turned on, executes it, flags it as a preview and repaints all views.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.Kinematics;

namespace Teltazo.CoreSubD
{
    /// <summary>
    /// Keeps the original object, the deformers and the bones, with the result held in a separate
    /// copy so execution never moves the original's points.
    /// </summary>
    [Serializable]
    public class SkinDeformerCmd : AbstractTopLevelCommand
    {
        public IwTArray<IwDeformer> SkinDeformers { get; set; }

        public IwTArray<IwSkeleton> Bones { get; set; }

        public IwTArray<int> VertexIDs { get; set; }

        public SkinDeformerCmd(VPGASubDObject subdObject, IwTArray<IwDeformer> deformers, IwTArray<IwSkeleton> bones)
        {
            OriginalSubDObject = subdObject;
            Bones = bones;
            SkinDeformers = deformers;

            // The copy is made here, so ExecuteInternal edits only this object; the as cast gives
            // null if Copy returns a different type.
            VPGASubDObject result = subdObject.Copy() as VPGASubDObject;
            ResultingSubDObject = result;
        }

        public override Uri GetURI()
        {
            return new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_Fillet_24.png");
        }

        /// <summary>
        /// Only the deformer array and its contents are released; Bones is left alone, and once
        /// disposed is set a second call skips everything, including the base call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (SkinDeformers != null)
                    {
                        SkinDeformers.DisposeContents();
                        SkinDeformers.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (OriginalSubDObject != null)
            {
                IwPolyBrep cage = ResultingSubDObject.SubDExec.ControlMesh;
                IwTArray<IwPolyVertex> origVertices = OriginalSubDObject.SubDExec.ControlMesh.GetPolyVertices();
                // The deformations are computed from the original control mesh, so each run starts
                // from the undeformed points rather than from the copy's already moved ones.
                IwTArray<IwVector3d> resultLocations = IwDeformer.ComputeDeformations(SkinDeformers, OriginalSubDObject.SubDExec.ControlMesh);
                IwTArray<IwPolyVertex> newVertices = ResultingSubDObject.SubDExec.ControlMesh.GetPolyVertices();

                if (resultLocations != null)
                {
                    // Result i belongs to original vertex i, so the counts must agree; with 8
                    // vertices and 7 locations the command returns Unspecified and no vertex is
                    // moved.
                    if (origVertices.Size != resultLocations.Size || newVertices.Size != resultLocations.Size)
                    {
                        IwAssert.Fails();
                        return new GeomCommandExecutionResult(GeomOperationTypes.Unspecified);
                    }

                    for (int i = 0; i < newVertices.Size; i++)
                    {
                        IwVector3d resultLocation = resultLocations[i];

                        // The cage vertex is found by the original vertex's unique id rather than
                        // taken as newVertices[i], so the copy's vertex order does not matter and
                        // newVertices only sets the loop count.
                        IwPolyVertex newVertex = cage.IDMappersGetPolyVertex(origVertices[i].UniqueId);
                        newVertex.Point = resultLocation;
                    }
                }
                // The original is hidden even when no locations were computed, leaving only the
                // copy visible.
                OriginalSubDObject.IsVisible = false;
            }

            // Return a binary which decribes what was changed as a result of this operation
            return new GeomCommandExecutionResult(GeomOperationTypes.Modify | GeomOperationTypes.Transform | GeomOperationTypes.VPropChanged);
        }

        public override string ToString()
        {
            return GetName();
        }

        public override string GetName()
        {
            return CommandLabels.SkinDeform;
        }
    }

    public class FilletCmdMode : VPGATopLevelSubObjectSelectionCmdMode
    {
        private bool gizmosInit = false;

        public bool SelectedFilletGroupUpdatingDisabled = false;

        public bool SelectedVariableUpdatingDisabled = false;

        public ObservableCollection<string> ClustersList { get; set; }

        private RadiusGizmo ChangeFilletRadiusGizmo { get; set; }

        private IwTArray<RadiusGizmo> radiiGizmos = new IwTArray<RadiusGizmo>();

        public int m_selectedFilletGroup = -1;

        public int m_selectedVariableRadius = -1;

        public override void CreateGizmos()
        {
            SnapGizmoPlacements();
        }

        public override void SetGizmoVisibility(bool areGizmosVisible)
        {
            ChangeFilletRadiusGizmo.IsVisible = areGizmosVisible;
        }

        public override bool HasGizmos()
        {
            return gizmosInit;
        }

        /// <summary>
        /// Only ChangeFilletRadiusGizmo's selection counts, and before the gizmos are set up this
        /// is always false.
        /// </summary>
        public override bool IsAnyGizmoSelected()
        {
            if (gizmosInit)
            {
                if (ChangeFilletRadiusGizmo.radiusSelected)
                {
                    return true;
                }
                return false;
            }

            return false;
        }

        public override void SetSelectedGizmoValue(double value)
        {
        }

        /// <summary>
        /// The flag is cleared first, so HasGizmos reports false even when no gizmo existed to
        /// dispose.
        /// </summary>
        public override void DeleteGizmos()
        {
            gizmosInit = false;

            if (ChangeFilletRadiusGizmo != null)
            {
                ChangeFilletRadiusGizmo.Dispose();
                ChangeFilletRadiusGizmo = null;
                
            }
        }

        public bool MouseButtonHeld { get; set; }

        /// <summary>
        /// A passed command is put into editing straight away, and preview starts off until
        /// PreviewCommandOn is called.
        /// </summary>
        public FilletCmdMode(AbstractGeomObject geomObj, SkinDeformerCmd optExistingCommand)
            : base(geomObj)
        {
            CurrentCommand = optExistingCommand;
            if (CurrentCommand != null)
            {
                CurrentCommand.StartEditing();
            }
            this.PreviewCommand = false;
            ClustersList = new ObservableCollection<string>();
        }

        /// <summary>
        /// Typed view of AbstractCurrentCommand; the getter returns null when the base holds a
        /// command of another type.
        /// </summary>
        public SkinDeformerCmd CurrentCommand { get { return AbstractCurrentCommand as SkinDeformerCmd; } set { AbstractCurrentCommand = value; } }
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            UpdateCommand();
        }

        public void UpdateCommand()
        {
            Global.RepaintAllViews();
        }

        public void UpdateFilletDialogListBoxes()
        {
        }

        public override void Render(Viewport viewport)
        {
        }

        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        public override void BeginMode()
        {
            if (CurrentCommand == null)
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Execution runs before the preview flag is set, so the copy already holds the deformed
        /// points when the views repaint.
        /// </summary>
        public override void PreviewCommandOn()
        {
            if (CurrentCommand != null)
            {
                CurrentCommand.PublicExecuteInternal();
                CurrentCommand.SetPreview(true);
                Global.RepaintAllViews();
            }
        }

        public override void PreviewCommandOff()
        {
            if (CurrentCommand != null)
            {
                CurrentCommand.SetPreview(false);
            }
        }

        /// <summary>
        /// Returning false keeps the mode active when the user right-clicks.
        /// </summary>
        public override bool RightClickExitsCommandMode()
        {
            return false;
        }

        public override void EndMode(bool cancelCommand = false)
        {
        }

        public override string ToString()
        {
            return "Skin Deformation Command Mode";
        }
    }
}
