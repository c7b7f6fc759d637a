using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Container node for one VPGARealBrepObject. The geometry object is created as a child of this
    /// node before the container is added to the parent.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.realbrepcontainer", 1)]
    public class RealBrepContainer : AbstractTopLevelCommand
    {
        public RealBrepContainer(GraphNode parent) : base(null)
        {
            (new VPGARealBrepObject(this)).IsNodeVisible = true;
            // Only the container is attached to the parent. The brep object is already a child of
            // the container.
            parent.AddChild(this); /// Only add the container, the object will be added as a child below
        }

        public override string GetTypeName()
        {
            return "Part Brep";
        }

        // Return the VPGARealBrepObject geometry object in the container
        public VPGARealBrepObject PartBrepObject
        {
            get
            {
                // Null when the geometry object is not a VPGARealBrepObject.
                return GeometryObject as VPGARealBrepObject;
            }
        }
        
        public override void Evaluate()
        {
        }

        public override bool ShouldShowChildrenInViewer()
        {
            return true;
        }
    }
}
