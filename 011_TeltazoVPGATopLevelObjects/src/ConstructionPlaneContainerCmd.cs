using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    [PersistedContract("psiw.vpgatoplevelobjects.constructionplanecontainercmd", 1)]
    [Serializable]
    public class ConstructionPlaneContainerCmd : AbstractInteractiveBrepCommand
    {
        public ConstructionPlaneContainerCmd(GraphNode parent) : base(parent)
        {
        }

        public override string GetTypeName()
        {
            return "Plane Commmand";
        }

        /// <summary>
        /// The construction plane held by this command
        /// </summary>
        public VPGAConstructionPlane ConstructionPlaneObject
        {
            get { return GeometryObject as VPGAConstructionPlane; }
        }

        /// <summary>
        /// The workhorse for running the construction plane container command.
        /// </summary>
        /// <returns>
        /// The result describing the kind of operation performed
        /// </returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            GeomCommandExecutionResult returnCode;

            // Flags report a modifier that creates geometry, has children and opens expanded in
            // the tree. No geometry is computed here.
            returnCode = new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.None | GeomOperationTypes.None);

            return returnCode;
        }

        /// <summary>
        /// Called when the node needs to be updated/Rendered.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            // Child sketches are drawn first, then the plane, all with the inherited rendering
            // transform, so the plane draws over its sketches.
            foreach (var c in GetChildren<SketchContainerCmd>())
            {
                c.Render(viewport, EffectiveRenderingParentTransform);
            }

            // GeometryObject may not be a VPGAConstructionPlane, in which case nothing more is
            // drawn.
            ConstructionPlaneObject?.Render(viewport, EffectiveRenderingParentTransform);
        }

    }
}
