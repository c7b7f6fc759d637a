/*
 * A graph node that groups material instances; it names itself and tells the viewer to show its
 * children.
 */
using System;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.core.iwmaterialinstancecontainer", 1)]
    public class IwMaterialInstanceContainer : GraphNode
    {
        public IwMaterialInstanceContainer(GraphNode parent) : base(parent)
        {
            this.Name = "IwMaterialInstanceContainer";
        }

        public override bool ShouldShowChildrenInViewer()
        {
            return true;
        }

    }
}
