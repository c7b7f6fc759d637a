/*
 * Edits the parameters of an existing linear-pattern primitive and can explode it into plain
 * edges. The constructor records the primitive's ID and a snapshot of its data, and copies its
 * width, height, counts, mirror flags and alternating-offset settings into named command values.
 * UpdateCommandIfInvalid writes those values back, either directly or through
 * SketchCommandDiagnostics, and regenerates the curves. When ExplodeToCurves is set, it then calls
 * ExplodeToCurvesNow. That method collects every output edge from index 2 onward, unlinks each one
 * and disposes the primitive. CreateSketchLinearPatternCmd derives from this class and reuses the
 * same parameters and the same explode method.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using System;

namespace Teltazo.SolidsSharp.Sketch
{
    // This persisted contract corresponds to the persisted structure of the EditSketchLinearPatternCmd
    [Serializable,PersistedContract("psiw.solidsharp.sketch.editsketchlinearpatterncmd",1)]
    public class EditSketchLinearPatternCmd : AbstractEditSketchCmd
    {
        /// <summary>
        /// Width
        /// </summary>
        [DistanceParam(DistanceUnits.Universal, TabOrder = 1, Default = 10.0, Inc = 1.0, Title = "Width")]
        [DialogDefaultable]
        public Distance Width
        {
            // A Distance in universal units with a default of 10. The create path passes it
            // through InUniversal, and the update path passes it through DistanceInUnits.
            get { return GetValue<Distance>(nameof(Width)); }
            set { SetValue(nameof(Width), value, true); }
        }
        /// <summary>
        /// Height
        /// </summary>
        [DistanceParam(DistanceUnits.Universal, TabOrder = 1, Default = 10.0, Inc = 1.0, Title = "Height")]
        [DialogDefaultable]
        public Distance Height
        {
            // Same units and default as Width, and converted the same way on create and on update.
            get { return GetValue<Distance>(nameof(Height)); }
            set { SetValue(nameof(Height), value, true); }
        }
        /// <summary>
        /// Width Count
        /// </summary>
        [Param(TabOrder = 1, Default = 2, Min = 1, Inc = 1, Title = "Width Count")]
        [DialogDefaultable]
        public int WidthCount
        {
            // Number of pattern elements along the width. The default is 2 and the minimum is 1.
            get { return GetValue<int>(nameof(WidthCount)); }
            set { SetValue(nameof(WidthCount), value, true); }
        }
        /// <summary>
        /// Height Count
        /// </summary>
        [Param(TabOrder = 1, Default = 1, Min = 1, Inc = 1, Title = "Height Count")]
        [DialogDefaultable]
        public int HeightCount
        {
            // Number along the height. The default is 1 and the minimum is 1, so by default the
            // pattern is a single row.
            get { return GetValue<int>(nameof(HeightCount)); }
            set { SetValue(nameof(HeightCount), value, true); }
        }
        /// <summary>
        /// Mirror Width
        /// </summary>
        [Param(Default = true, Title = "Mirror Width")]
        [DialogDefaultable]
        public bool MirrorWidth
        {
            // Copied to the primitive's MirrorWidth on update. The default is true.
            get { return GetValue<bool>(nameof(MirrorWidth)); }
            set { SetValue(nameof(MirrorWidth), value, true); }
        }
        /// <summary>
        /// Mirror Height
        /// </summary>
        [Param(Default = true, Title = "Mirror Height")]
        [DialogDefaultable]
        public bool MirrorHeight
        {
            // Copied to the primitive's MirrorHeight on update. The default is true.
            get { return GetValue<bool>(nameof(MirrorHeight)); }
            set { SetValue(nameof(MirrorHeight), value, true); }
        }
        // alternate rows and columns shift
        /// <summary>
        /// Offset
        /// </summary>
        [PercentParam(Default = 0.0, Min = 0, Max = 100, Inc = 1, Title = "Offset")]
        [DialogDefaultable]
        public Percent AlternatingOffsetPercent
        {
            // Limited to 0 to 100 percent. It is sent to the primitive's
            // AlternatingRowOffsetPercent as the raw PercentValue.
            get { return GetValue<Percent>(nameof(AlternatingOffsetPercent)); }
            set { SetValue(nameof(AlternatingOffsetPercent), value, true); }
        }
        /// <summary>
        /// Skip Last Offset Element
        /// </summary>
        [Param(Default = true, Title = "Skip Last Offset Element")]
        [DialogDefaultable]
        public bool SkipLastOffsetElement
        {
            // Maps onto the primitive's SkipLastAlternate, which uses a different name for the
            // same setting.
            get { return GetValue<bool>(nameof(SkipLastOffsetElement)); }
            set { SetValue(nameof(SkipLastOffsetElement), value, true); }
        }
        // dependent curves for update
        /// <summary>
        /// CreateDependentCurves
        /// </summary>
        [Param(Default = false, Title = "CreateDependentCurves")]
        [DialogDefaultable]
        public override bool CreateDependentCurves
        {
            // Stored under its own name, like the other values, and written to the primitive
            // before its curves are rebuilt.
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
        /// Creates a new EditSketchLinearPatternCmd.
        /// </summary>
        public EditSketchLinearPatternCmd(SketchExecutive executive) : base(executive)
        {
        }
        /// <summary>
        /// Creates a new EditSketchLinearPatternCmd.
        /// </summary>
        public EditSketchLinearPatternCmd(SketchExecutive executive,IwLinearPatternPrimitive prim) : base(executive)
        {
            // A null primitive leaves the defaults and no PrimitiveID, so later updates find
            // nothing to change.
            if (prim == null)
            {
                return;
            }

            PrimitiveID = prim.UniqueId;

            // Copy of the primitive's data taken before any edit is pushed back.
            SavedPrimitiveValues = new IwDataBaseObject();
            SavedPrimitiveValues.CopyDataFrom(prim);

            CreateDependentCurves = prim.CreateDependentCurves;
            
            // The raw width is wrapped in a Distance. The update reads it back through
            // DistanceInUnits.
            Width = new Distance(prim.Width);
            Height = new Distance(prim.Height);
            WidthCount = prim.WidthCount;
            HeightCount = prim.HeightCount;
            // Names differ between the two sides: SkipLastAlternate becomes SkipLastOffsetElement,
            // and AlternatingRowOffsetPercent becomes AlternatingOffsetPercent.
            SkipLastOffsetElement = prim.SkipLastAlternate;
            AlternatingOffsetPercent = new Percent(prim.AlternatingRowOffsetPercent);
            MirrorHeight = prim.MirrorHeight;
            MirrorWidth = prim.MirrorWidth;
            CreateDependentCurves = prim.CreateDependentCurves;
        }
        /// <summary>
        /// GetTypeName method.
        /// </summary>
        public override string GetTypeName()
        {
            // Shares its label with the create command.
            return CreateSketchLinearPatternCmd.GetCommandName();
        }
        /// <summary>
        /// GetIcon method.
        /// </summary>
        public override Uri GetURI()
        {
            // Builds the icon from the create command's resource path.
            return new Uri(CreateSketchLinearPatternCmd.GetURI24Resource());
        }
        /// <summary>
        /// UpdateCommandIfInvalid method.
        /// </summary>
        public override void UpdateCommandIfInvalid()
        {
            // With no BeginOperation hook, the update runs straight away without the diagnostics
            // wrapper.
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

        private void UpdateRecordedSketchCommand()
        {
            // The lookup by ID runs on each call. A missing primitive, or one that is not a linear
            // pattern, makes the update a no-op.
            var prim = SketchExec.Sketch.GetPrimitiveFromID(PrimitiveID) as IwLinearPatternPrimitive;
            if(prim != null)
            {
                // All nine values are assigned before UpdateCurves, so regeneration sees the full
                // edited set.
                prim.MirrorHeight = MirrorHeight;
                prim.MirrorWidth = MirrorWidth;
                prim.Width = Width.DistanceInUnits;
                prim.Height = Height.DistanceInUnits;
                prim.WidthCount = WidthCount;
                prim.HeightCount = HeightCount;
                prim.SkipLastAlternate = SkipLastOffsetElement;
                prim.AlternatingRowOffsetPercent = AlternatingOffsetPercent.PercentValue;
                prim.CreateDependentCurves = CreateDependentCurves;
                prim.UpdateCurves();
                if (ExplodeToCurves)
                {
                    var edgesCreated = new IwTArray<IwSketchEdge>();
                    // Binds to the linear overload below. The collected edges stay in a local list
                    // that nothing reads afterwards.
                    ExplodeToCurvesNow(prim, edgesCreated);
                }
            }
        }
        /// <summary>
        /// ExplodeToCurvesNow method.
        /// </summary>
        public void ExplodeToCurvesNow(IwLinearPatternPrimitive prim, IwTArray<IwSketchEdge> edgesCreated)
        {
            // Clears the caller's list, so it ends up holding only this call's edges.
            edgesCreated.ReSet();
            // Forced on so that UpdateCurves produces the output-dependent edges gathered below,
            // whatever the command's setting.
            prim.CreateDependentCurves = true;
            prim.UpdateCurves();


            var edges = prim.OutputDependentEdges;
            // With no output edges, nothing is unlinked and the primitive is not disposed. With 1
            // or 2 edges, nothing is collected but the primitive is still disposed.
            if (edges.Size > 0)
            {
                // element 0-1 are the primitive itself
                for (int n = 2; n < edges.Size; n++)
                {
                    // For example, with 5 output edges the edges at indices 2, 3 and 4 are moved,
                    // so 3 edges reach edgesCreated.
                    var edge = edges[n];
                    // Each edge is unlinked before the primitive is disposed, so the collected
                    // edges are no longer tied to it.
                    prim.UnlinkObjects(edge, IwObjectRelationType.OutputDependent);

                    edgesCreated.Add(edge);
                }
                // Disposed only after the loop, once every collected edge has been unlinked.
                prim.Dispose();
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
