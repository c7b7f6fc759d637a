using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;


namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// A flat list of the children VPGABrepObjects, this makes things easier because graphNode doesnt know about a
    /// generic mesh class since its abstract
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.vpgaassemblydefinitioncontainer", 1)]
    public sealed class VPGAAssemblyDefinitionContainer : GraphNode
    {
        public VPGAAssemblyDefinitionContainer(GraphNode parent)
            : base(parent)
        {
            // The same fixed text is used for the node name and its type name.
            Name = "Assembly definitions";
            
        }

        /// <summary>
        /// Children are hidden in the viewer, so this one node stands for all the bodies under it.
        /// </summary>
        public override bool ShouldShowChildrenInViewer()
        {
            return false;
        }
        public override string GetTypeName()
        {
            return "Assembly definitions";
        }

        /// <summary>
        /// Evaluated on each access and walks the whole subtree, so bodies nested at any depth are
        /// included.
        /// </summary>
        public IEnumerable<VPGABrepObject> Bodies => GetChildrenRecursive<VPGABrepObject>();
    }
}
