/*
 * Creates Sub-D primitives without interaction. CreateParameterTarget checks that the container is
 * a SubDContainerCmd with a Sub-D object, applies fixed display settings to that object, and
 * returns a builder command bound to its executive. The caller later passes that same builder to
 * Send, which casts it back to the concrete command type and sends it. Each subclass only picks
 * the builder type, the display mode and whether the subdivision level is set.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AIBridge
{
    /// <summary>Prepares a Sub-D primitive's display settings and creates its non-interactive builder command.</summary>
    internal abstract class AbstractSubDPrimitiveAdapter : ISubDPrimitiveAdapter
    {
        /// <summary>
        /// Every subclass shown here returns SubDMesh.
        /// </summary>
        protected abstract SubDDisplayMode DisplayMode { get; }
        /// <summary>
        /// Defaults to true; the plane adapter overrides it to false and leaves the object's
        /// existing level as it is.
        /// </summary>
        protected virtual bool SetsSubdivisionLevel => true;

        public CommandWithParameters CreateParameterTarget(VPGATopLevelObjects.AbstractTopLevelCommand container)
        {
            // Any other container type throws rather than being configured.
            if (container is not SubDContainerCmd subDContainer)
            {
                throw new InvalidOperationException("Expected a SubDContainerCmd container for a Sub-D primitive.");
            }

            var subDObject = subDContainer.SubDObject
                ?? throw new InvalidOperationException("SubDContainerCmd did not create a Sub-D object.");
            subDObject.DisplayMode = DisplayMode;
            // Level 3 is set only when SetsSubdivisionLevel is true, while mesh highlighting is
            // always turned off and edges are always shown.
            if (SetsSubdivisionLevel) subDObject.SubdivisionLevel = 3;
            subDObject.HighlightSubDMesh = false;
            subDObject.HideEdges = false;
            // The returned builder is tied to this Sub-D object's executive.
            return CreateBuilder(subDObject.SubDExec);
        }

        protected abstract CommandWithParameters CreateBuilder(SubDExecutive executive);
        /// <summary>
        /// The target must be the one this same adapter created; a builder of another type fails
        /// the cast in Send with InvalidCastException.
        /// </summary>
        public abstract void Send(CommandWithParameters parameterTarget);
    }

    internal sealed class SubDBoxAdapter : AbstractSubDPrimitiveAdapter
    {
        protected override SubDDisplayMode DisplayMode => SubDDisplayMode.SubDMesh;
        /// <summary>
        /// Each builder is created with InteractiveCreation off and a new IwAxis2Placement(false)
        /// placement.
        /// </summary>
        protected override CommandWithParameters CreateBuilder(SubDExecutive executive) => new CreateBoxCmd(executive) { InteractiveCreation = false, Placement = new IwAxis2Placement(false) };
        public override void Send(CommandWithParameters parameterTarget) => ((CreateBoxCmd)parameterTarget).Send();
    }

    internal sealed class SubDCylinderAdapter : AbstractSubDPrimitiveAdapter
    {
        protected override SubDDisplayMode DisplayMode => SubDDisplayMode.SubDMesh;
        protected override CommandWithParameters CreateBuilder(SubDExecutive executive) => new CreateCylinderCmd(executive) { InteractiveCreation = false, Placement = new IwAxis2Placement(false) };
        public override void Send(CommandWithParameters parameterTarget) => ((CreateCylinderCmd)parameterTarget).Send();
    }

    internal sealed class SubDPlaneAdapter : AbstractSubDPrimitiveAdapter
    {
        protected override SubDDisplayMode DisplayMode => SubDDisplayMode.SubDMesh;
        /// <summary>
        /// The plane is the only adapter here that skips setting the subdivision level.
        /// </summary>
        protected override bool SetsSubdivisionLevel => false;
        protected override CommandWithParameters CreateBuilder(SubDExecutive executive) => new CreateRectangleCmd(executive) { InteractiveCreation = false, Placement = new IwAxis2Placement(false) };
        public override void Send(CommandWithParameters parameterTarget) => ((CreateRectangleCmd)parameterTarget).Send();
    }

    internal sealed class SubDConeAdapter : AbstractSubDPrimitiveAdapter
    {
        protected override SubDDisplayMode DisplayMode => SubDDisplayMode.SubDMesh;
        protected override CommandWithParameters CreateBuilder(SubDExecutive executive) => new CreateConeCmd(executive) { InteractiveCreation = false, Placement = new IwAxis2Placement(false) };
        public override void Send(CommandWithParameters parameterTarget) => ((CreateConeCmd)parameterTarget).Send();
    }

    internal sealed class SubDTorusAdapter : AbstractSubDPrimitiveAdapter
    {
        protected override SubDDisplayMode DisplayMode => SubDDisplayMode.SubDMesh;
        protected override CommandWithParameters CreateBuilder(SubDExecutive executive) => new CreateSubDTorusCmd(executive) { InteractiveCreation = false, Placement = new IwAxis2Placement(false) };
        public override void Send(CommandWithParameters parameterTarget) => ((CreateSubDTorusCmd)parameterTarget).Send();
    }
}
