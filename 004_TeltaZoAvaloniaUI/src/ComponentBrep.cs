/*
 * Provides the brep modeling component: construction registers two command modes and attaches a
 * UIComponentBrep, and CreateTLCommandMode turns an active top-level command node into a matching
 * command mode object. The dispatch is a chain of type tests in which the first match wins and
 * returns a new mode wrapping the command. A node that matches no test yields null, so callers
 * must handle that result.
 */
using Teltazo.CommandModes;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public class ComponentBrep : AbstractComponent
    {
        public ComponentBrep()
        {
            // The modes are registered before the UI component is added, so both are in place by
            // the time the constructor returns.
            CreateCommandModes();
            UIComponents.Add(new UIComponentBrep());
        }

        public void CreateCommandModes()
        {
            // These two modes are registered up front rather than built from a command node, and
            // neither type appears in CreateTLCommandMode below.
            RegisterCommandMode(new EdgeAnalyzeCmdMode());
            RegisterCommandMode(new ShowOpenEdgesCmdMode());
        }

        /// <summary>
        /// This method instantiates the appropriate CommandMode class
        /// for the active Top Level Command.  Intended for use in the
        /// AbstractUIComponent factory methods.
        /// </summary>
        public override AbstractTopAndBottomLevelCommandMode CreateTLCommandMode(SolidsSharp.Core.GraphNode cmd)
        {
            // Each test checks and casts in one step through a pattern variable and returns at
            // once, so later tests run only when every earlier one failed.
            if (cmd is TextureMappingCmd cm) return new TextureMappingCmdMode(cm);

            // Face deletion and face extraction pass false as their second argument, as do the
            // three pattern modes further down.
            if (cmd is DeleteFacesOfBrepCmd deleteFacesCmd)
                return new DeleteFacesOfBrepCmdMode(deleteFacesCmd, false);

            if (cmd is ExtractFacesOfBrepCmd extractFacesCmd)
                return new ExtractFacesOfBrepCmdMode(extractFacesCmd, false);

            if (cmd is ExtractBrepCurvesCmd extractCurvesCmd)
                return new ExtractBrepCurvesCmdMode(extractCurvesCmd);

            if (cmd is EditableConstructionPlaneCmd editableCPlaneCommand)
                return new ConstructionPlaneCmdMode(editableCPlaneCommand);

            // From here most tests use is followed by as; because the is test has already
            // succeeded, the as cast cannot give null. Many of these modes take null as their
            // first constructor argument and the command as their second.
            if (cmd is BrepBooleanCmd) return new BooleanCmdMode(null, cmd as BrepBooleanCmd);
            if (cmd is ExtrudeSketchCmd) return new VPGAExtrudeSketchCmdMode(null, cmd as ExtrudeSketchCmd);
            if (cmd is ExtrudeCutCmd) return new VPGAExtrudeCutCmdMode(null, cmd as ExtrudeCutCmd);
            if (cmd is LoftCurvesCmd) return new VPGALoftCurvesCmdMode(cmd as LoftCurvesCmd);
            if (cmd is CreateBrepSphereCmd) return new VPGASphereCmdMode(cmd as CreateBrepSphereCmd);
            if (cmd is CreateConstructionLineCmd createConstructionLineCommand)
                return new ConstructionLineCmdMode(createConstructionLineCommand);
            if (cmd is RotationalPatternCmd rotationalPatternCmd)
                return new RotationalPatternCmdMode(rotationalPatternCmd, false);
            if (cmd is CurvePatternCmd curvePatternCmd)
                return new CurvePatternCmdMode(curvePatternCmd, false);
            if (cmd is LinearPatternCmd linearPatternCmd)
                return new LinearPatternCmdMode(linearPatternCmd, false);
            if (cmd is CreateBrepBoxCmd) return new VPGABoxCmdMode(cmd as CreateBrepBoxCmd);
            if (cmd is CreateBrepConeCmd) return new VPGAConeCmdMode(cmd as CreateBrepConeCmd);
            if (cmd is CreateBrepCylinderCmd) return new VPGACylinderCmdMode(cmd as CreateBrepCylinderCmd);
            if (cmd is CreateBrepTorusCmd) return new VPGATorusCmdMode(cmd as CreateBrepTorusCmd);
            if (cmd is RevolveSketchCmd) return new VPGARevolveSketchCmdMode(null, cmd as RevolveSketchCmd);
            if (cmd is BrepFilletCmd) return new FilletCmdMode(null, cmd as BrepFilletCmd);
            if (cmd is SubDToBrepCmd) return new SubDToBrepCmdMode(null, cmd as SubDToBrepCmd);

            if (cmd is BrepCutterCmd) return new CutterCmdMode(null, cmd as BrepCutterCmd);

            if (cmd is BrepTrimAndSewCmd) return new TrimAndSewCmdMode(null, cmd as BrepTrimAndSewCmd);
            if (cmd is BrepToMeshCmd) return new BrepToMeshCmdMode(null, cmd as BrepToMeshCmd);
            if (cmd is BrepToSubDCmd) return new BrepToSubDCmdMode(null, cmd as BrepToSubDCmd);

            if (cmd is BrepShellCmd) return new BrepShellCmdMode(null, cmd as BrepShellCmd);
            if (cmd is BrepThickenCmd) return new BrepThickenCmdMode(null, cmd as BrepThickenCmd);
            if (cmd is PowerShellCmd) return new PowerShellCmdMode(null, cmd as PowerShellCmd);
            if (cmd is PowerThickenCmd) return new PowerThickenCmdMode(null, cmd as PowerThickenCmd);

            // Reached when no type test matched, for example a command type this component does
            // not handle or a null cmd, since is is false for null.
            return null;
        }


    }
}
