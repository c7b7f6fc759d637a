using Teltazo.Graphics.SolidsSharp.Tessellation;
using Teltazo.Graphics.VulkanSharp;
using Teltazo.Graphics.VulkanSharp.Rendering;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Events;
using Teltazo.SolidsSharp.Core.Messaging;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.FeatureFiltering;
using Teltazo.SolidsSharp.ModelingKernel;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

using SubCommands;

using VPGAGraphics.CommonObjects;
using VPGAGraphics.ObjectLevel.TessellationContext;
using VPGAGraphics.TopologyConfigurations;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel
{
    /// <summary>
    /// Adds no members of its own; it exists as a separate type for collections held in part
    /// history.
    /// </summary>
    public class CollectionContainer : PartHistoryContainer
    {
        #region Constructors

        /// <summary>
        /// The parent is only passed on to the base container.
        /// </summary>
        public CollectionContainer(GraphNode parent)
            : base(parent)
        {
        }
        #endregion Constructors
    }
}
