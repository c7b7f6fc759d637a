/*
 * Holds one face boundary: a loop reference plus an orientation that defaults to forward.
 * SetReferences stores the raw loop id, and ResolveReferences swaps it for the Loop from the
 * entity map, leaving Bound null if the id is missing or is not a loop. The outer and inner
 * subclasses differ only in their EntityType text.
 */
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{  
    internal class FaceBound : TopologicalRepresentationItem
    {
        protected int m_boundId;
        
        internal Loop Bound { get; set; }
        internal bool Orientation { get; set; } = true;

        internal FaceBound(long id) : base(id, "FACE_BOUND") { }

        internal void SetReferences(int boundId)
        {
            m_boundId = boundId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(m_boundId, out var entity) && entity is Loop loop)
            {
                Bound = loop;
            }
        }
        
        internal override string ToDisplayString()
        {
            return $"#'{Id}' {EntityType} '{Name}' {(Orientation ? "forward" : "reversed")}";
        }
    }

    internal class FaceOuterBound : FaceBound
    {
        internal FaceOuterBound(long id) : base(id) 
        {
            EntityType = "FACE_OUTER_BOUND";
        }
    }

    internal class FaceInnerBound : FaceBound
    {
        internal FaceInnerBound(long id) : base(id) 
        {
            EntityType = "FACE_BOUND";
        }
    }
}
