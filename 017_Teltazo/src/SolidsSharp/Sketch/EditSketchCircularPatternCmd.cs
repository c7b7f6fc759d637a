/*
 * Edits the parameters of an existing circular-pattern primitive and pushes them back onto it. The
 * constructor captures the primitive's ID and a snapshot of its data, then copies its Count,
 * Angle, Mirror, ReverseDirection and dependent-curves flag into named command values.
 * UpdateCommandIfInvalid writes those values back onto the primitive, either directly or wrapped
 * by SketchCommandDiagnostics. It then regenerates the curves and, when ExplodeToCurves is set,
 * explodes the primitive. The type name and icon are taken from CreateSketchCircularPatternCmd.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using System;

namespace Teltazo.SolidsSharp.Sketch
{
    // This persisted contract corresponds to the persisted structure of the EditSketchCircularPatternCmd
    [Serializable,PersistedContract("psiw.solidsharp.sketch.editsketchcircularpatterncmd",1)]
    public class EditSketchCircularPatternCmd : AbstractEditSketchCmd
    {
        /// <summary>
        /// Count
        /// </summary>
        [Param(TabOrder = 1, Default = 4, Min = 2, Inc = 1, Title = "Count")]
        [DialogDefaultable]
        public int Count
        {
            // Values are kept in the command's name-keyed store, so nameof keeps each getter and
            // setter on the same key. The attribute gives a default of 4 and a minimum of 2.
            get { return GetValue<int>(nameof(Count)); }
            set { SetValue(nameof(Count), value, true); }
        }
        /// <summary>
        /// Angle
        /// </summary>
        [AngleParam(AngleUnits.Degrees, TabOrder = 1, Default = 360.0, Min = 0.001, Max = 360.0, Inc = 5.0, Title = "Angle")]
        [DialogDefaultable]
        public Angle Angle
        {
            // Limited by the attribute to the range 0.001 to 360 degrees, with a default of a full
            // 360.
            get { return GetValue<Angle>(nameof(Angle)); }
            set { SetValue(nameof(Angle), value, true); }
        }
        /// <summary>
        /// Mirror
        /// </summary>
        [Param(Default = false, Title = "Mirror")]
        [DialogDefaultable]
        public bool Mirror
        {
            // Copied to the primitive's Mirror flag on update.
            get { return GetValue<bool>(nameof(Mirror)); }
            set { SetValue(nameof(Mirror), value, true); }
        }
        /// <summary>
        /// ReverseDirection
        /// </summary>
        [Param(Default = false, Title = "Reverse Direction")]
        [DialogDefaultable]
        public bool ReverseDirection
        {
            // Copied to the primitive's ReverseDirection on update.
            get { return GetValue<bool>(nameof(ReverseDirection)); }
            set { SetValue(nameof(ReverseDirection), value, true); }
        }
        // Create independent dependent object rather than curves
        /// <summary>
        /// CreateDependentCurves
        /// </summary>
        [Param(Default = false, Title = "CreateDependentCurves")]
        [DialogDefaultable]
        public override bool CreateDependentCurves
        {
            // Overrides the base flag so that it is stored in the same named store as the other
            // parameters.
            get { return GetValue<bool>(nameof(CreateDependentCurves)); }
            set { SetValue(nameof(CreateDependentCurves), value, true); }
        }
        /// <summary>
        /// ExplodeToCurves
        /// </summary>
        [Param(Default = false, Title = "ExplodeToCurves")]
        [DialogDefaultable]
        public override bool ExplodeToCurves
        {
            // When true, every update ends by exploding the primitive through ExplodeToCurvesNow.
            get { return GetValue<bool>(nameof(ExplodeToCurves)); }
            set { SetValue(nameof(ExplodeToCurves), value, true); }
        }
        /// <summary>
        /// Creates a new EditSketchCircularPatternCmd.
        /// </summary>
        public EditSketchCircularPatternCmd(SketchExecutive executive) : base(executive,null)
        {
        }
        /// <summary>
        /// Creates a new EditSketchCircularPatternCmd.
        /// </summary>
        public EditSketchCircularPatternCmd(SketchExecutive executive,IwCircularPatternPrimitive prim) : base(executive)
        {
            // A null primitive leaves the command with its defaults and without a PrimitiveID, so
            // later updates find nothing to change.
            if (prim == null)
            {
                return;
            }

            PrimitiveID = prim.UniqueId;

            // Keeps a copy of the primitive's data as it was when the command was made, before any
            // edited value is written back.
            SavedPrimitiveValues = new IwDataBaseObject();
            SavedPrimitiveValues.CopyDataFrom(prim);

            CreateDependentCurves = prim.CreateDependentCurves;

            ReverseDirection = prim.ReverseDirection;
            Count = prim.Count;
            // The primitive's angle is read as a plain degree number and wrapped. For example, 90
            // becomes Angle(Degrees, 90), and InDegrees in the update gives 90 back.
            Angle = new Angle(AngleUnits.Degrees, prim.Angle);
            Mirror = prim.Mirror;
        }
        /// <summary>
        /// GetTypeName method.
        /// </summary>
        public override string GetTypeName()
        {
            // Shares its display name with the create command, so create and edit show the same
            // label.
            return CreateSketchCircularPatternCmd.GetCommandName();
        }
        /// <summary>
        /// GetIcon method.
        /// </summary>
        public override Uri GetURI()
        {
            return new Uri(CreateSketchCircularPatternCmd.GetURI24Resource());
        }
        /// <summary>
        /// UpdateCommandIfInvalid method.
        /// </summary>
        public override void UpdateCommandIfInvalid()
        {
            // With no BeginOperation hook set, the diagnostics wrapper is skipped entirely.
            if (SketchCommandDiagnostics.BeginOperation == null)
            {
                // No diagnostic actions are to be performed, so update the command directly
                this.UpdateRecordedSketchCommand();
            }
            else
            {
                // Optionally perform any diagnostic actions before and after the command update
                SketchCommandDiagnostics.Update(this, UpdateRecordedSketchCommand);
            }
        }        

        /// <summary>
        /// Re-resolves the primitive by ID on each call. A missing primitive, or one that is not
        /// circular, makes the call do nothing.
        /// </summary>
        private void UpdateRecordedSketchCommand()
        {
            var prim = SketchExec.Sketch.GetPrimitiveFromID(PrimitiveID) as IwCircularPatternPrimitive;
            if (prim != null)
            {
                // All values are assigned before UpdateCurves, so the curves are regenerated once
                // from the full set.
                prim.Count = Count;
                prim.Mirror = Mirror;
                prim.Angle = Angle.InDegrees();
                prim.ReverseDirection = ReverseDirection;
                prim.CreateDependentCurves = CreateDependentCurves;
                prim.UpdateCurves();
                if(ExplodeToCurves)
                {
                    // The exploded edges are collected into a local list that nothing reads
                    // afterwards.
                    var edgesCreated = new IwTArray<IwSketchEdge>();
                    ExplodeToCurvesNow(prim, edgesCreated);
                }
            }
        }

        /// <summary>
        /// ExecuteInternal method.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Adds nothing to the base execution.
            return base.ExecuteInternal();
        }
    }
}
