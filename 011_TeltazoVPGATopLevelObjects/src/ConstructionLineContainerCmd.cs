/*
 * Declares a persistable top-level command node for construction lines; it only hands its parent
 * graph node to the AbstractTopLevelCommand base and reports a fixed type name.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    [PersistedContract("psiw.vpgatoplevelobjects.constructionlinecontainercmd", 1)]
    [Serializable]
    public class ConstructionLineContainerCmd : AbstractTopLevelCommand
    {
        public ConstructionLineContainerCmd(GraphNode parent) : base(parent)
        {
        }

        public override string GetTypeName()
        {
            return "Plane Commmand";
        }
    }
}
