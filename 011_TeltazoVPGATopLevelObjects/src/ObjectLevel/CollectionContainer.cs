/*
 * Declares a container node that adds nothing to PartHistoryContainer; its only constructor hands
 * the parent graph node to the base.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;



namespace Teltazo.VPGATopLevelObjects.ObjectLevel
{
    public class CollectionContainer : PartHistoryContainer
    {
        #region Constructors

        public CollectionContainer(GraphNode parent)
            : base(parent)
        {
        }
        #endregion Constructors
    }
}
