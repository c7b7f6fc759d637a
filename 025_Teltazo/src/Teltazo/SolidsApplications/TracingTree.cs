/*
 * Groups the branches traced from one originating vertex and registers the group with the
 * executive. The constructor adds the tree to Exec.Trees, and each TracingBranch built with this
 * tree adds itself to Branches. CanMoveDownBranch reads the end conditions of those branches.
 */
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{

    public class TracingTree : IwAObject
    {
        /// <summary>
        /// Static and shared by all trees, so node numbers start at 1 and never repeat within the
        /// process.
        /// </summary>
        private static int m_instanceCounter;

        public TracingOriginType OriginType { get; set; }

        public IwQuadWrapTracerExec Exec { get;  set; }

        public IwPolyVertex OriginatingVertex { get; set; }

        public IwTArray<TracingBranch> Branches { get; set; } = new IwTArray<TracingBranch>();

        public TracingTree(IwQuadWrapTracerExec executive, IwPolyVertex originatingVertex, TracingOriginType type)
        {
            m_instanceCounter++;
            NodeNumber = m_instanceCounter;

            Exec = executive;
            Exec.Trees.Add(this);
            OriginatingVertex = originatingVertex;
            OriginType = type;
        }

        /// <summary>
        /// Returns false if any branch other than the given one ended at a valence vertex or an
        /// I-junction. The given branch's own end condition is ignored. With no branches, or only
        /// the given one, the result is true.
        /// </summary>
        public bool CanMoveDownBranch(TracingBranch branchToMoveDown)
        {
            foreach (TracingBranch branch in Branches)
            {
                if (branch != branchToMoveDown)
                {
                    if (branch.EndCondition == BranchEndCondition.ValenceVertex || branch.EndCondition == BranchEndCondition.IJunction)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override string ToString()
        {
            StringBuilder out_buffer = new StringBuilder();

            out_buffer.AppendFormat("Tree = {0}, Type= {1}  Branches= {2}", 
                NodeNumber, OriginType, Branches.Size);

            return out_buffer.ToString();
        }
    }
}
