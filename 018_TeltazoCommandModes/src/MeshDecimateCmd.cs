/*
 * A persisted history command for mesh decimation. It keeps its parameters, the reduction
 * percentage and the preview flag, in the base's named-value store, and it supplies a name,
 * tooltip and icon for the UI. ExecuteInternal displays an error message and returns a result with
 * GeomOperationTypes.None.
 */
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.Global;
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// The contract key and version number identify this command type in persisted history data.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.commandmodes.meshdecimatecmd", 1)]
    public class MeshDecimateCmd : MeshContainerCmd
    {
        public class DecimateMeshArguments
        {
            public double ReductionPercentage;
            public IwMesh m_origMesh;
            public IwMesh m_resultMesh;
        }
        ;

        public static bool IsAvailable => false;

        /// <summary>
        /// The range is 0.1 to 100 in steps of 5, with a default of 50. The getter and setter must
        /// use the same key string, or reads will not see written values.
        /// </summary>
        [PercentParam(Title = "Reduction", Default = 50.0, Min = 0.1, Max = 100, Inc = 5)]
        [DialogDefaultable]
        public Percent ReductionPercentage
        {
            get { return GetValue<Percent>("ReductionPercentage"); }
            set { SetValue("ReductionPercentage", value); }
        }

        [Param(Title = "Preview Command", Default = false)]
        [DialogDefaultable]
        public override bool PreviewCommand
        {
            get { return GetValue<bool>("PreviewCommand"); }
            set
            {
                // The equality check means assigning the current value again does not re-run
                // PreviewCommandOn or PreviewCommandOff. The value is stored first, so the branch
                // reads the new state.
                if (PreviewCommand != value)
                {
                    SetValue("PreviewCommand", value, true);
                    if (PreviewCommand)
                        PreviewCommandOn();
                    else
                        PreviewCommandOff();
                }
            }
        }

        #region Public Methods

        public static string GetToolTip()
        {
            return "Reduce the number of edges and vertices by a given percent using quadric decimation.";
        }

        public static string GetCommandName()
        {
            return "Decimate Mesh";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Decimate_Mesh_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Decimate_Mesh_32.png";

        }

        /// <summary>
        /// Both the 24 and 32 resource getters return the same _32 image, so GetURI shows the
        /// 32-pixel icon.
        /// </summary>
        public override Uri GetURI() { return new Uri(GetURI24Resource()); }

        public override string GetTypeName() { return GetCommandName(); }
        #endregion

        public MeshDecimateCmd(PartHistoryContainer container) : base(container, null)
        {
        }

        public MeshDecimateCmd(PartHistoryContainer container, VPGAMeshObject originalMesh) : base(container, originalMesh)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // The guard makes a repeated Dispose call do nothing, so base.Dispose runs at most
            // once through this override.
            if (!IsDisposed)
            {
                base.Dispose(disposing);
            }
        }

        public IwMesh DoDecimate()
        {
            return null;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            GlobalCore.UICallback.DisplayError("Mesh decimation has been removed (VCGLib/MeshLab).");
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }
    }
}
