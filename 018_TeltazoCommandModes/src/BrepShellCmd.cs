/*
 * Defines the history command that hollows a solid Brep into a shell of a given wall thickness,
 * leaving the selected faces open. The operand constructor sets up the result object and the face
 * selection from the picked Brep. Dialog parameters are read and written through the base class's
 * named value store, and every property change invalidates the geometry and, in preview mode,
 * reruns the command at once. ExecuteInternal shells a copy of the input Brep by way of
 * DoShelling, then puts the result on the result object and hides the original.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Applications;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Of the members shown, only SelectionList0's backing field carries a PersistedField number
    /// (1); the other parameters are kept in the GetValue/SetValue store under their property
    /// names.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.commandmodes.brepshellcmd", 1)]
    public class BrepShellCmd : AbstractTopLevelBrepCommand
    {
        public BrepShellCmd(PartHistoryContainer parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Use this constructor when a Brep operand is already known; the parent-only constructor
        /// leaves the result object and the external selection unset.
        /// </summary>
        public BrepShellCmd(PartHistoryContainer parent, AbsGeometricObject brepObj)
            : base(parent)
        {
            // The result object has to exist before ExecuteInternal runs, because ExecuteInternal
            // reports an error when ResultingPartBrep or OriginalBrepObject is null.
            BrepOperandTools.InitializeResult(this, brepObj, true);
            ExternalSelection = new ExternalSelectionsList();
            // The face picks for the single "Faces To Shell" list are collected in the one
            // selection group built from the operand Brep.
            ExternalSelection.SelectionGroups.Add(BrepOperandTools.CreateSelectionGroup(brepObj, true));
            UpdateAllCommandSelectionLists();
        }

        /// <summary>
        /// These fields are NonSerialized, so they are not part of the saved command and start out
        /// null after loading.
        /// </summary>
        [NonSerialized] private Object m_editingFeature;
        [NonSerialized] private IwBrep m_facesBrep;
        [NonSerialized] private IwBrep m_bodyBrep;
        public static string GetToolTip()
        {
            return "Create a hollow shell from a solid removing selected faces";
        }
        public static string GetCommandName() { return "Shell"; }
        public static string GetURI24Resource() { return "avares://PowerSurfacingStudio/Resources/Brep/Shell_24.png"; }
        public static string GetURI32Resource() { return "avares://PowerSurfacingStudio/Resources/Brep/Shell_32.png"; }
        public override Uri GetURI() { return new Uri(GetURI24Resource()); }
        public override string GetTypeName() { return GetCommandName(); }
        [SolidsSharp.Core.Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.SelectionList0)]
        [DialogDefaultable]
        [field: PersistedField(1)]
        public bool SelectionList0 { get; set; }
        /// <summary>
        /// The value is a magnitude; DoShelling gives it a sign from ShellOutward before the
        /// shelling call.
        /// </summary>
        [DistanceParam(DistanceUnits.Relative, Title = "Shell Distance", Default = 1.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance ShellDistance { get { return GetValue<Distance>("ShellDistance"); } set { SetValue("ShellDistance", value, true); } }
        [SolidsSharp.Core.Param(Title = "Shell Outward", Default = false)]
        [DialogDefaultable]
        public bool ShellOutward { get { return GetValue<bool>("ShellOutward"); } set { SetValue("ShellOutward", value, true); } }
        [SolidsSharp.Core.Param(Title = "Extend Surfaces", Default = false)]
        [DialogDefaultable]
        public bool ExtendSurfaces { get { return GetValue<bool>("ExtendSurfaces"); } set { SetValue("ExtendSurfaces", value, true); } }
        [SolidsSharp.Core.Param(Title = "Ignore Shell Faces", Default = false)]
        [DialogDefaultable]
        public bool IgnoreShellFaces { get { return GetValue<bool>("IgnoreShellFaces"); } set { SetValue("IgnoreShellFaces", value, true); } }
        [SolidsSharp.Core.Param(Title = "Preview Command", Default = false)]
        [DialogDefaultable]
        public override bool PreviewCommand
        {
            get { return GetValue<bool>("PreviewCommand"); }
            set
            {
                // Only a real change turns preview on or off, so assigning the current value again
                // does not start or stop a preview.
                if (PreviewCommand != value)
                {
                    SetValue("PreviewCommand", value, true);
                    if (PreviewCommand == true)
                        this.PreviewCommandOn();
                    else
                        this.PreviewCommandOff();
                }
            }
        }
        #region CodeUsedInExecuteInternal
        public Object EditingFeature
        {
            get { return m_editingFeature; }
            set { m_editingFeature = value; }
        }
        public IwBrep FacesBrep
        {
            get { return m_facesBrep; }
            set
            {
                // The command owns the Brep it holds: assigning a new one disposes the old one
                // first.
                if (m_facesBrep != null) m_facesBrep.Dispose();
                m_facesBrep = value;
            }
        }
        public IwBrep BodyBrep
        {
            get { return m_bodyBrep; }
            set
            {
                if (m_bodyBrep != null) m_bodyBrep.Dispose();
                m_bodyBrep = value;
            }
        }
        #endregion
        #region OverridesNeeded
        public override IwTArray<string> GetSelectionListNames()
        {
            var names = new IwTArray<string>() { "Faces To Shell" };
            return names;
        }
        /// <summary>
        /// Only real Brep objects can be imported, and within them only faces can be picked; the
        /// filter list goes back to the caller through the out parameter.
        /// </summary>
        public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
        {
            var objectTypes = new IwTArray<Type>();
            objectTypes.Add(typeof(VPGARealBrepObject));
            subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
            IwSubObjectFilterType faceFilter = IwSubObjectFilterType.Face;
            subObjectFilterTypes.Add(faceFilter);
            return objectTypes;
        }
        public override void OnPropertyChange(Object sender, PropertyChangedEventArgs e)
        {
            // The geometry is marked stale on every change, but the result is rebuilt here only in
            // preview mode; otherwise the rebuild happens when the command executes.
            Invalidate(ValidationTypes.Geometry);
            if (PreviewCommand == true)
            {
                PublicExecuteInternal();
                SetPreview(true);
            }
            Global.RepaintAllViews();
        }
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed == false)
            {
                base.Dispose(disposing);
            }
        }
	    #endregion
		#region BackgroundThreadCode
        public class BrepShellArguments : BackgroundWorker
        {
            public string originalBrep;
            public string shellFaces;
            public string resultBrep;
            public double shellDistance;
            public bool thicken;
        }
        public IwBrep DoShelling(IwBrep copyBrep, IwTArray<IwFace> facesToShell)
        {
            VPGARealBrepObject pInputObject = GetSingleInputObjectOfType<VPGARealBrepObject>();
            if (pInputObject == null)
            {
                IwAssert.Fails();
                return null;
            }
            IwBrep pInputBrep = pInputObject.Brep;
            // Example: a ShellDistance of 2.0 with ShellOutward false passes -2.0 to ShellBrep,
            // and with ShellOutward true passes +2.0.
            double shellDistance = ShellDistance.DistanceInUnits;
            if (ShellOutward == false)
                shellDistance = -shellDistance;
            try
            {
                IwBrep pResult;
                // The Brep passed in is shelled with its own tolerance, and the listed faces must
                // belong to that same Brep for ShellBrep to remove them.
                IwOffsetExecutive.ShellBrep(copyBrep, shellDistance, ExtendSurfaces, true, false, false, facesToShell, copyBrep.Tolerance, out pResult);
                return pResult;
            }
            catch
            {
            }
            // Reached only when ShellBrep threw; the caller turns this null into an Error result.
            return null;
        }
		#endregion BackgroundThreadCode
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (IsValid(ValidationTypes.Geometry) == true)
                return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.None | GeomOperationTypes.Error);
            VPGARealBrepObject pRealBrepObject = GetSingleInputObjectOfType<VPGARealBrepObject>();
            // The input is copied, so the faces found below belong to the Brep that is shelled and
            // the displayed input stays unchanged.
            IwBrep pBrep = new IwBrep(pRealBrepObject.Brep);
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            foreach (IwSelectionGroup pGroup in ExternalSelection.SelectionGroups)
            {
                foreach (IwSelectionTag pTag in pGroup.SelectionTags)
                {
                    // A tag with no matching face in the copy is skipped, so a stale pick narrows
                    // the face list and raises no error.
                    IwFace pFace = pBrep.FindFaceMatchingSelectionTag(pTag);
                    if (pFace != null)
                        faces.Add(pFace);
                }
            }
            // For a Brep that is not a manifold solid, the normals are unified starting from the
            // first selected face, and then the face list is cleared, so the shell is made with no
            // faces removed.
            if (pBrep.IsManifoldSolid() == false)
            {
                IwSew pSew = new IwSew(new IwSewCallBack(), pBrep.Tolerance, false, false);
                IwTArray<IwFace> secondFaces = new IwTArray<IwFace>();
                pSew.UnifyNormals(pBrep, faces.FirstElement, 10, secondFaces);
                faces.ReSet();
            }
            // With IgnoreShellFaces set, the selection is discarded and an empty face list is
            // passed to DoShelling.
            if (IgnoreShellFaces == true)
                faces.ReSet();
            IwBrep pResult = DoShelling(pBrep, faces);
            if (pResult == null)
                return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.None | GeomOperationTypes.Error);
            VPGARealBrepObject pResultObject = this.ResultingPartBrep;
            VPGARealBrepObject pOriginalBrepObject = this.OriginalBrepObject as VPGARealBrepObject;
            if (pResultObject == null || pOriginalBrepObject == null)
            {
                IwAssert.Fails();
                return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.None | GeomOperationTypes.Error);
            }
            try
            {
                // The new Brep gets fresh IDs, the original node is hidden and the result node is
                // shown and invalidated for geometry and mesh graphics so that both are rebuilt.
                pResult.IDMappersGenerateUniqueIDs();
                OriginalBrepObject.IsNodeVisible = false;
                pResultObject.BrepExec.Brep = pResult;
                pResultObject.IsNodeVisible = true;
                pResultObject.Validate(ValidationTypes.None);
                pResultObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.MeshGraphics | ValidationTypes.Geometry);
                pResultObject.Invalidate(ValidationTypes.None);
            }
            catch
            {
            }
            // Because the catch above swallows exceptions, this success result is returned even
            // when installing the result Brep failed.
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.None | GeomOperationTypes.None);
        }
    }
}
