/*
 * Declares an internal, serializable graph node with no state of its own; its constructor only
 * hands the given container to the Node base.
 */
using System;
using System.Windows;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    class View : Node
    {
        #region members

        #endregion members

        #region constructors

        public View(NodeContainer container)
            : base(container)
        {
        }

        #endregion constructors

        #region private methods

        #endregion private methods

 
    }
}
