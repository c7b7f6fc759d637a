/*
 * Edits the parameters of an existing curve-pattern primitive. The constructor captures the
 * primitive's ID and a snapshot of its data, and copies its values into named command parameters.
 * UpdateCommandIfInvalid pushes Count, CurveUsed, CurvePatternType, ReverseCurveDirection and the
 * dependent-curves flag back onto the primitive, either directly or inside
 * SketchCommandDiagnostics.Update. It then regenerates the primitive's curves and, when
 * ExplodeToCurves is set, explodes them. CreateSketchCurvePatternCmd derives from this class, so
 * these parameters also drive primitive creation.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using System;

namespace Teltazo.SolidsSharp.Sketch
{
    // This persisted contract corresponds to the persisted structure of the EditSketchCurvePatternCmd
    [Serializable,PersistedContract("psiw.solidsharp.sketch.editsketchcurvepatterncmd",1)]
    public class EditSketchCurvePatternCmd : AbstractEditSketchCmd
    {
        /// <summary>
        /// Count
        /// </summary>
        [Param(TabOrder = 1, Default = 3, Min = 2, Inc = 1, Title = "Count")]
        [DialogDefaultable]
        public int Count
        {
            // Kept in the name-keyed value store. The attribute gives a default of 3 and a minimum
            // of 2.
            get { return GetValue<int>(nameof(Count)); }
            set { SetValue(nameof(Count), value, true); }
        }
        /// <summary>
        /// CurveUsed
        /// </summary>
        [PercentParam(TabOrder = 1, Default = 100.0, Min = 0.001, Inc = 5.0, Title = "Curve Used")]
        [DialogDefaultable]
        public Percent CurveUsed
        {
            // A Percent whose PercentValue is passed raw to the primitive. The attribute gives a
            // default of 100 and a minimum of 0.001.
            get { return GetValue<Percent>(nameof(CurveUsed)); }
            set { SetValue(nameof(CurveUsed), value, true); }
        }
        /// <summary>
        /// Reverse Orientation
        /// </summary>
        [Param(Default = false, Title = "Reverse Orientation")]
        [DialogDefaultable]
        public bool ReverseCurveDirection
        {
            // Written to the primitive's ReverseCurveDirection, and passed to the primitive's
            // constructor by the create command.
            get { return GetValue<bool>(nameof(ReverseCurveDirection)); }
            set { SetValue(nameof(ReverseCurveDirection), value, true); }
        }
        /// <summary>
        /// Curve Pattern Type
        /// </summary>
        [Param(Default = IwCurvePatternCreationType.TranslateOnly, Title = "Curve Pattern Type:")]
        [DialogDefaultable]
        public IwCurvePatternCreationType CurvePatternType
        {
            get { return GetValue<IwCurvePatternCreationType>(nameof(CurvePatternType)); }
            set
            {
                // Assigning the value already stored makes no SetValue call. For example, setting
                // TranslateOnly while TranslateOnly is held leaves the store untouched.
                if (CurvePatternType != value)
                {
                    SetValue(nameof(CurvePatternType), value, true);
                }
            }
        }
        // Create independent dependent object rather than curves
        /// <summary>
        /// CreateDependentCurves
        /// </summary>
        [Param(Default = false, Title = "CreateDependentCurves")]
        [DialogDefaultable]
        public override bool CreateDependentCurves
        {
            // Stored under its own name, like the other parameters, and copied to the primitive on
            // each update.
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
            // When true, each update ends by exploding the primitive.
            get { return GetValue<bool>(nameof(ExplodeToCurves)); }
            set { SetValue(nameof(ExplodeToCurves), value, true); }
        }
        /// <summary>
        /// Creates a new EditSketchCurvePatternCmd.
        /// </summary>
        public EditSketchCurvePatternCmd(SketchExecutive executive) : base(executive)
        {
        }
        /// <summary>
        /// Creates a new EditSketchCurvePatternCmd.
        /// </summary>
        public EditSketchCurvePatternCmd(SketchExecutive executive,IwCurvePatternPrimitive prim) : base(executive)
        {
            // A null primitive leaves defaults in place and no PrimitiveID, so
            // UpdateRecordedSketchCommand later finds no primitive.
            if (prim == null)
            {
                return;
            }

            PrimitiveID = prim.UniqueId;

            // Snapshot of the primitive's data taken before any edited values reach it.
            SavedPrimitiveValues = new IwDataBaseObject();
            SavedPrimitiveValues.CopyDataFrom(prim);

            CreateDependentCurves = prim.CreateDependentCurves;

            Count = prim.Count;
            // Wraps the primitive's raw CurveUsed number. The update unwraps it again through
            // PercentValue, so 100 goes out and comes back as 100.
            CurveUsed = new Percent(prim.CurveUsed);
            ReverseCurveDirection = prim.ReverseCurveDirection;
            CurvePatternType = prim.CurvePatternType;
        }
        /// <summary>
        /// GetTypeName method.
        /// </summary>
        public override string GetTypeName()
        {
            // Uses the create command's name, so create and edit share one label.
            return CreateSketchCurvePatternCmd.GetCommandName();
        }
        /// <summary>
        /// GetIcon method.
        /// </summary>
        public override Uri GetURI()
        {
            // Builds the icon from the create command's resource path.
            return new Uri(CreateSketchCurvePatternCmd.GetURI24Resource());
        }
        /// <summary>
        /// UpdateCommandIfInvalid method.
        /// </summary>
        public override void UpdateCommandIfInvalid()
        {
            // Without a BeginOperation hook the update runs directly. Otherwise it is passed to
            // the diagnostics as a callback.
            if(SketchCommandDiagnostics.BeginOperation == null)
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

        private void UpdateRecordedSketchCommand()
        {
            // The lookup by ID runs on each call. No matching curve-pattern primitive means no
            // change.
            var prim = SketchExec.Sketch.GetPrimitiveFromID(PrimitiveID) as IwCurvePatternPrimitive;
            if (prim != null)
            {
                prim.Count = Count;
                prim.ReverseCurveDirection = ReverseCurveDirection;
                prim.CreateDependentCurves = CreateDependentCurves;
                prim.CurvePatternType = CurvePatternType;
                prim.CurveUsed = CurveUsed.PercentValue;
                // Runs after every value is set, so the curves are rebuilt once from the complete
                // set.
                prim.UpdateCurves();
                if(ExplodeToCurves)
                {
                    var edgesCreated = new IwTArray<IwSketchEdge>();
                    // Dispatches to ExplodeToCurvesNow, which CreateSketchCurvePatternCmd
                    // overrides. The collected edges are left unused here.
                    ExplodeToCurvesNow(prim, edgesCreated);
                }
            }
        }

        /// <summary>
        /// ExecuteInternal method.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Execution is entirely the base class's.
            return base.ExecuteInternal();
        }
    }
}
