/*
 * Turns one input sketch into a cutting brep and passes it on for fillet and boolean work. The
 * dialog parameters live in the base-class value store under string keys, and the cut depth is
 * snapped each time it is set. GetCutBrep builds the result in one of two ways. For CutThroughAll
 * it extrudes the profile curves into a standalone brep; for any other option it runs a
 * subtractive feature against a copy of the post-creation target. Later methods add ID mapping,
 * sweep fillets and a framed boolean on top of that result, then refresh the object viewer.
 */
using Avalonia;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using System;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core.Serialization;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Wire;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.extrudecutcmd", 2, MinimumReaderVersion = 2)]
    [PersistedRetiredFields(3)]
    public class ExtrudeCutCmd : SketchBasedCommands
    {
        /// <summary>
        /// Hidden parameter persisted directly as field 1, unlike the parameters below, which are
        /// read and written through GetValue/SetValue.
        /// </summary>
        [ParamAttribute(Title = "SelectionList0", Default = false, ControlFlags = (ParameterControlTypes.HideControl))]
        [DialogDefaultable]
        [field: PersistedField(1)]
        public bool SelectionList0 { get; set; }

        [ParamAttribute( Title = "Cutting Option:", Default = IwExtrudeCutOption.CutThroughAll)]
        [DialogDefaultable]
        public IwExtrudeCutOption CuttingOption
        {
            // The getter and setter must use the same key string, or the stored value is never
            // read back.
            get => base.GetValue<IwExtrudeCutOption>("CuttingOption");

            set
            {
                base.SetValue("CuttingOption", value);
            }
        }

        [DistanceParamAttribute(DistanceUnits.DU_mm,TabOrder = 1,Title = "Cut Depth", Default = 10.0, Inc=1.0 )]
        [DialogDefaultable]
        public Distance CutDepth
        {
            get => base.GetValue<Distance>("CutDepth");

            set
            {
                // The value is snapped and truncated before storage, so reading CutDepth can
                // return a different number than was assigned.
                base.SetValue("CutDepth", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)));
            }
        }

        [ParamAttribute(Title = "Flip Side (F)" , Default = false) ]
        [DialogDefaultable]
        public bool FlipSide
        {
            get => base.GetValue<bool>("FlipSide");

            set {
                // Writes only on a real change; the other setters always call SetValue.
                if( FlipSide != value)
                    base.SetValue("FlipSide", value);
            }
        }

        public static string GetToolTip()
        {
            return "Cut a hole in an existing brep by extruding a sketch.";
        }

        public static string GetCommandName()
        {
            return "Extrude Cut";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Extrude_Cut_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Extrude_Cut_32.png";
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        /// <summary>
        /// Get the URI associated with this command.
        /// </summary>
        public override Uri GetURI()
        {
            // Only the 24-pixel resource is used for the command URI.
            return new Uri(GetURI24Resource());
        }

        /// <summary>
        /// Get the selection list names.
        /// </summary>
        /// <returns>The set of selection list names.</returns>
        public override IwTArray<string> GetSelectionListNames()
        {
            // A single list, matching GetCutBrep, which expects exactly one sketch input.
            return new IwTArray<string>() { "Cut Profile" };
        }


        /// <summary>
        /// Persisted as field 2. Both branches of GetCutBrep extrude along this vector, negated
        /// when FlipSide is set. It is not normalised here.
        /// </summary>
        [field: PersistedField(2)]
        public IwVector3d ExtrudeDirection { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="parent">the parent object</param>
        public ExtrudeCutCmd(PartHistoryContainer parent) : base(parent)
        {
            // Both constructors capture the post-creation target so that the non-through cut can
            // copy it later.
            CaptureVisiblePostCreationTarget();
        }

        public ExtrudeCutCmd(PartHistoryContainer parent, VPGASketchObject inputSketch): base(parent, inputSketch)
        {
   
            CaptureVisiblePostCreationTarget();
        }

        /// <summary>
        /// Invalidate the specified flags.
        /// </summary>
        /// <param name="flagsToInvalidate">Flags to invalidate.</param>
        public override void Invalidate(ValidationTypes flagsToInvalidate)
        {
            base.Invalidate(flagsToInvalidate);
        }

        /// <summary>
        /// Validate specified flags.
        /// </summary>
        /// <param name="flagsToValidate">Flags to validate.</param>
        public override void Validate(ValidationTypes flagsToValidate)
        {
            base.Validate(flagsToValidate);
        }

        /// <summary>
        /// Test if specified flags are valid.
        /// </summary>
        /// <param name="flagsToTest">The flags to test.</param>
        public override bool IsValid(ValidationTypes flagsToTest)
        {
            return base.IsValid(flagsToTest);
        }

        /// <summary>
        /// Create and return the cut brep from the stored sketch offset/inset.
        /// </summary>
        /// <returns>new extruded brep. Returns null if this is not possible.</returns>
        public IwBrep GetCutBrep()
        {
            // With no sketch input there is nothing to cut, so null is returned.
            VPGASketchObject inputSketchObject = GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;

            if (inputSketchObject is null)
            {
                return null;
            }

            IwSketch inputSketch = inputSketchObject.Sketch;

            IwBrep brep = new IwBrep();
            IwExtent3d bbox = new IwExtent3d();
            // The sketch bounding box scales the tolerance to 1E-06 × diagonal × 10. For example,
            // a diagonal of 200 gives a tolerance of 0.002.
            inputSketch.CalculateBoundingBox(ref bbox, false);

            double brepMinSize = bbox.DiagonalVector.Length();
            brep.SetTolerance((double)1E-06 * bbox.DiagonalVector.Length() * 10, false);

            // The tag carries this command's GUID. Only the through-all result and the
            // early-return brep keep it, because the other branch replaces brep.
            IwTagAttribute ownerAttribute = new IwTagAttribute((int)IwTagType.IW_TA_BREP_COMPUTED_REGION, base.UniqueGUID, 0);
            brep.AddAttribute(ownerAttribute);

            double cutDepth = CutDepth.DistanceInUnits;
            // Negative depths are made positive, for example -5 becomes 5. Side is chosen by
            // FlipSide alone.
            if (cutDepth < 0)
            {
                cutDepth = -cutDepth;
            }

            // Both offset arguments are zero.
            var sketchCurves = ProcessProfileWithOffsetInset(0,0);

            var extrudeDirection = ExtrudeDirection;

            if (FlipSide)
            {
                extrudeDirection = -ExtrudeDirection;
            }

            if (CuttingOption == IwExtrudeCutOption.CutThroughAll)
            {
                // The extrusion writes into brep and is disposed as soon as it has run.
                using (IwNurbsModelerOperation ext = new IwExtrudeSketchNMO(sketchCurves, extrudeDirection, cutDepth, 0))
                {
                    ext.ExecuteCommand(brep);
                }

                // Editing is switched on before the edge and vertex removal is done.
                brep.EditingEnabled = true;
                brep.RemoveTopologicalEdgesAndVertices();
            }
            else
            {

                // If no target copy exists, the brep returned here has tolerance and tag set but
                // no geometry.
                var brepCopy = CopyPostCreationTarget(out _, out _, inputSketchObject);

                if (brepCopy is null)
                {
                    return brep;
                }

                // The subtractive shape lies on the sketch plane along extrudeDirection. cutDepth
                // is not passed on this path.
                IwFeatureShapeSet shapeSet = new IwFeatureShapeSet(sketchCurves, inputSketch.SketchPlane,
                    IwShapeSweepType.SST_Subtractive, extrudeDirection, 0, 0, true, true, IwOrientationType.Default, true, false, true, 3.0, 0, false);

                shapeSet.m_eFeatureOperation = IwFeatureOperationType.IW_FO_SUBTRACT;

                IwFeatureExecutive subtractiveFeature = new IwFeatureExecutive(brepCopy, Guid.NewGuid());
                subtractiveFeature.AddShapeSet(shapeSet);
                // The feature result replaces brep, so the owner tag added above is not carried
                // over.
                subtractiveFeature.CreateFeatureGeometry(shapeSet, out IwBrep finalBrep);
                
                brep = finalBrep;

            }

        

            return brep;
        }


        public IwBrep GetBrepAfterFillets()
        {
            // Null from GetCutBrep is passed straight through.
            var localBrep = GetCutBrep();

            if (localBrep is null)
            {
                return null;
            }

            // ID mappers are populated before the fillets are applied to the brep.
            localBrep.PopulateIDMappers(true, true, true);

            PostProcessSweepFillets(localBrep);

            return localBrep;
        }

        public IwBrep GetBrepAfterMirrorAndFIlletInLocalSpace()
        {
            var localBrep = GetBrepAfterFillets();

            // Populated a second time after the fillets; the null-conditional keeps a missing brep
            // as null.
            localBrep?.PopulateIDMappers(true, true, true);

            return localBrep;
        }


        /// <summary>
        /// The dynamic preview uses the raw cut, with no fillets or boolean.
        /// </summary>
        public override IwBrep GetDynamicBrepInLocalSpace()
        {
            return GetCutBrep();
        }

        public override IwBrep GetBrepAfterOperationsInWorldSpace(out VPGABrepObject prevBrepObj)
        {
            prevBrepObj = null;

            // The cut and fillets are computed before the sketch check, so that work is done even
            // when null is returned below.
            var localBrep = GetBrepAfterMirrorAndFIlletInLocalSpace();

            VPGASketchObject inputSketchObject = GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;
            if(inputSketchObject is null)
            {
                return null;
            }

            // Passing the sketch object frames the boolean; prevBrepObj comes back from this call.
            var frameBrep = DoPostCreationBooleanInFrame(localBrep, IwPostCreationOperation.boolean, inputSketchObject,
                out prevBrepObj);

            GlobalCore.UICallback.RefreshObjectViewer();


            // Unique IDs are generated only after the boolean, and only for a non-null result.
            frameBrep?.IDMappersGenerateUniqueIDs();

            return frameBrep;
        }

        public override IwBrep DoPostCreationAndBooleanOperations(IwBrep brep, out VPGABrepObject previousBrepObj)
        {

            // Unlike the world-space method, no sketch object is passed, and the caller supplies
            // the brep.
            var frameBrep = DoPostCreationBooleanInFrame(brep, IwPostCreationOperation.boolean, null, out previousBrepObj);

            GlobalCore.UICallback.RefreshObjectViewer();
            return frameBrep;
        }


    }
}
