/*
 * Builds a lofted brep through the profile curves picked in selection list 0, with degree and end
 * capping taken from dialog parameters. Evaluate regenerates only when geometry validation is
 * stale, and ExecuteInternal stores the result in ResultingPartBrep and refreshes its graphics.
 * The geometry path is GetBrepAfterOperationsInWorldSpace, then GetBrepAfterFillets, then
 * GetLoftBrep, which reads curves through GetCurvesFromExternalSelection. Those curves are already
 * in world space and the operand transform is identity, so the local-space and world-space results
 * differ only by the post-creation and boolean operations.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.loftcurvescmd", version: 2, MinimumReaderVersion = 2)]
    [PersistedRetiredFields(2)]
    public class LoftCurvesCmd : SketchBasedCommands
    {
        /// <summary>
        /// Profiles are read in world space, so the identity transform makes local space and world
        /// space the same for boolean operands.
        /// </summary>
        public override IwMatrix BooleanOperandToWorldTransform
        {
            get
            {
                return AssemblyTransforms.Identity;
            }
        }

        /// <summary>
        /// With an identity operand transform, the local-space result is the filleted loft with no
        /// further transform.
        /// </summary>
        public override IwBrep GetBrepAfterMirrorAndFIlletInLocalSpace()
        {
            return GetBrepAfterFillets();
        }

        /// <summary>
        /// Hidden flag stored as persisted field 1; it has no dialog control.
        /// </summary>
        [DialogDefaultable]
        [Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.NotInUserInterface)]
        [field: PersistedField(1)]
        public bool SelectionList0 { get; set; }

        /// <summary>
        /// Passed to IwLoftCurvesNMO; the setter skips SetValue when the value is unchanged.
        /// </summary>
        [DialogDefaultable]
        [Param(Title = "Cap Ends (E)", Default = true)]
        public bool CapEnds    // cap it option
        {
            get
            {
                return GetValue<bool>("CapEnds");
            }
            set
            {
                if (CapEnds != value)
                    SetValue("CapEnds", value);
            }
        }

        /// <summary>
        /// Passed to the loft as its degree, limited to 1 through 7 by the parameter range.
        /// </summary>
        [DialogDefaultable]
        [Param(Title = "Degree", Default = 3, Min = 1, Inc = 1, Max = 7, ToolTip = "What is degree of the lofting direction of the loft")]
        public int Degree
        {
            get
            {
                return GetValue<int>("Degree");
            }
            set
            {
                SetValue("Degree", value);
            }
        }

        public static string GetToolTip() => "Offset the mesh a given screenSpaceDistance using a specified accruacy.";

        public static string GetCommandName() => "Loft Curves";

        public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Brep/Curve_Loft_24.png";

        public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Brep/Curve_Loft_32.png";

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        /// <summary>
        /// One list at index 0, the same index that GetCurvesFromExternalSelection reads.
        /// </summary>
        public override IwTArray<string> GetSelectionListNames()
        {
            IwTArray<string> selectionNames = new IwTArray<string>();
            selectionNames.Add("Lofting Profiles");
            return selectionNames;
        }

        /// <summary>
        /// Edge is added once for each of the two importable types, so both lists have the same
        /// length.
        /// </summary>
        public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
        {
            IwTArray<Type> typesToImport = new IwTArray<Type>();
            typesToImport.Add(typeof(VPGARealBrepObject));
            typesToImport.Add(typeof(VPGASketchObject));
            subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
            IwSubObjectFilterType edgeCurveFilter = IwSubObjectFilterType.Edge;
            subObjectFilterTypes.Add(edgeCurveFilter);
            subObjectFilterTypes.Add(edgeCurveFilter);

            return typesToImport;
        }

        public LoftCurvesCmd(GraphNode parent)
            : base(parent, null)
        {
        }

        /// <summary>
        /// Unlike the parent-only constructor, this one also creates a visible result brep object,
        /// passing this command, before any geometry exists.
        /// </summary>
        public LoftCurvesCmd(GraphNode parent, VPGASketchObject inputSketch)
            : base(parent, inputSketch)
        {
            VPGARealBrepObject resultBrep = new VPGARealBrepObject(this);
            resultBrep.IsNodeVisible = true;
        }

        public override void Evaluate()
        {
            UpdateCommandIfInvalid();
        }

        /// <summary>
        /// When DisableCommandUpdateMethod is set, the command stays invalid, so a later call can
        /// still regenerate it. Validate after execution makes repeated Evaluate calls do nothing
        /// until the geometry is invalidated again.
        /// </summary>
        public override void UpdateCommandIfInvalid()
        {
            if (!IsValid(ValidationTypes.Geometry))
            {
                if (DisableCommandUpdateMethod)
                {
                    return;
                }

                PublicExecuteInternal();
                Validate(ValidationTypes.Geometry);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            VPGABrepObject prevBrepObj;
            // prevBrepObj is required by the signature but is not used here.
            IwBrep resultingBrep = GetBrepAfterOperationsInWorldSpace(out prevBrepObj);
            ResultingPartBrep.Brep = resultingBrep;
            // The brep is assigned first, then graphics are invalidated and the cache rebuilt, so
            // the display is redrawn from the new geometry.
            ResultingPartBrep.Validate(ValidationTypes.None);
            ResultingPartBrep.Invalidate(ValidationTypes.AllGraphics);
            ResultingPartBrep.UpdateGraphicCache();
            GeomCommandExecutionResult successResult = new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology);
            return successResult;
        }

        /// <summary>
        /// With fewer than two curves, the loft is skipped and an empty brep is returned that still
        /// carries the tolerance and the creator tag.
        /// </summary>
        public IwBrep GetLoftBrep() //create the loft brep
        {
            IwExtent3d extentBeforeTransform = new IwExtent3d();
            extentBeforeTransform.Init();
            IwTArray<IwCurve> inputCurves = GetCurvesFromExternalSelection();

            foreach (IwCurve crv in inputCurves) //get extent of the profiles
            {
                IwExtent3d crvExtent = new IwExtent3d();
                crv.CalculateBoundingBox(ref crvExtent);
                extentBeforeTransform.AddExtent3d(crvExtent);
            }

            IwBrep resultBrep = new IwBrep(); //build brep and build the loft            

            // Tolerance scales with model size. For example, profiles whose combined box diagonal
            // is 100 units give a tolerance of 1e-4.
            resultBrep.SetTolerance(1.0e-6 * extentBeforeTransform.DiagonalVector.Length(), false);
            // Tags the brep with this node's GUID so its origin node can be identified.
            IwTagAttribute createedInNodeGuidAttribute = new IwTagAttribute(40, this.UniqueGUID);
            resultBrep.AddAttribute(createedInNodeGuidAttribute);

            if (inputCurves.Size > 1)
            {
                // The using block disposes the loft command even when ExecuteCommand throws.
                using (IwLoftCurvesNMO loftCurves = new IwLoftCurvesNMO(inputCurves, Degree, CapEnds))
                {
                    loftCurves.ExecuteCommand(resultBrep);
                }
            }

            // Editing is switched on before the topology cleanup and is left on in the returned
            // brep.
            resultBrep.EditingEnabled = true;
            resultBrep.RemoveTopologicalEdgesAndVertices();
            return resultBrep;
        }

        /// <summary>
        /// Only the curves from list 0 are kept; face and vertex selections are discarded. The loft
        /// receives the curves in the order they appear in resultCurveList.
        /// </summary>
        public IwTArray<IwCurve> GetCurvesFromExternalSelection()
        {
            IwTArray<Tuple<IwFace, IwSelectionAuxData, Guid>> curveReferenceSelection;
            IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>> resultCurveList;
            IwTArray<Tuple<IwVector3d, IwSelectionAuxData, Guid>> vertexSelecion;
            GetWorldSpaceCurvesAndPointsFromExternalsSelection(0, out curveReferenceSelection, out resultCurveList, out vertexSelecion);

            IwTArray<IwCurve> returnCurveArray = new IwTArray<IwCurve>();

            foreach (Tuple<IwCurve, IwSelectionAuxData, Guid> crv in resultCurveList)
            {
                returnCurveArray.Add(crv.Item1);
            }

            return returnCurveArray;
        }

        /// <summary>
        /// ID mappers are populated before PostProcessSweepFillets modifies the same brep in place.
        /// </summary>
        public IwBrep GetBrepAfterFillets()
        {
            IwBrep resultingBrep = GetLoftBrep();   // logic for loft
            resultingBrep.PopulateIDMappers(true, true, true);
            PostProcessSweepFillets(resultingBrep);
            return resultingBrep;
        }

        public override IwBrep GetBrepAfterOperationsInWorldSpace(out VPGABrepObject prevBrepObj)
        {
            IwBrep resultingBrep = GetBrepAfterFillets();

            // DoPostCreationAndBooleanOperations may return null, which the null-conditional call
            // below tolerates.
            IwBrep finalResultBrep = DoPostCreationAndBooleanOperations(resultingBrep, out prevBrepObj);
            finalResultBrep?.IDMappersGenerateUniqueIDs();
            return finalResultBrep;
        }
    }
}
