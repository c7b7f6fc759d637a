using System;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// This is equivalent to IwTN_Ref in the original IwTree code
    /// </summary>
    public struct IwTreeNodeRef<TYPE>
    {
        // the tree that holds this node
        public IwTreeRef<TYPE> m_pTree;

        // parent node
        public int m_lParent;

        // first child node
        public int m_lChild1;

        // second child node
        public int m_lChild2;

        // bounding box
        public IwExtent3d m_sBBox;

        // centroid of bounding sphere.
        public IwVector3d m_sSphereCenter;

        // radius of bounding sphere.
        public double m_dSphereRadius;

        // this indicates what type of data is stored with the node.
        public IwAuxDataType m_eAuxDataType;

        // what is stored in the data union
        public IwNodeGeometryType m_eGeometryType;

        // reference to node data
        public TYPE m_pData;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pTree"> what tree this node belongs to</param>
        public IwTreeNodeRef(IwTreeRef<TYPE> pTree, TYPE nodeData)
        {
            // -1 marks a missing parent or child link; the tree refers to nodes by integer index,
            // not by reference.
            m_lParent = -1;
            m_lChild1 = -1;
            m_lChild2 = -1;
            m_sBBox = new IwExtent3d();
            m_eAuxDataType = IwAuxDataType.None;
            m_eGeometryType = IwNodeGeometryType.Unknown;
            m_pTree = pTree;
            m_pData = nodeData;
            m_sSphereCenter = new IwVector3d(0, 0, 0);
            m_dSphereRadius = 0.0;

        }

        /// <summary>
        /// Resets links, bounds and data kinds so the node can be reused, but leaves the tree,
        /// data, sphere center and radius as they are.
        /// </summary>
        public void Init()
        {
            // invalidate
            m_lParent = -1;
            m_lChild1 = -1;
            m_lChild2 = -1;

            // reset values
            m_sBBox = new IwExtent3d();
            m_eAuxDataType = IwAuxDataType.None;
            m_eGeometryType = IwNodeGeometryType.Unknown;
        }

        public override string ToString()
        {
            return String.Format("{0} Parent: {1} Child1:{2} Child2:{3} DataType{4}",
                                 GetType().ToString(), this.m_lParent, this.m_lChild1,
                                 this.m_lChild2, this.m_eAuxDataType);
        }

        /// <summary>
        /// True only for the three aux data kinds that hold a surface or aux data; None and any
        /// other kind give false.
        /// </summary>
        public bool HasPatchRef()
        {
            if (this.m_eAuxDataType == IwAuxDataType.BezierSurface ||
                this.m_eAuxDataType == IwAuxDataType.AnalyticSurface ||
                this.m_eAuxDataType == IwAuxDataType.AuxData)
            {
                return true;
            }

            return false;
        }
    }
}
