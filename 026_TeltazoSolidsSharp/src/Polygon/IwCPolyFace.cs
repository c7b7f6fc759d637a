using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Polygon
{
	/// <summary>
	/// A composite face that groups mesh faces. Each member's m_pCFace points back to this
	/// composite; the back link is set on add and cleared on dispose.
	/// </summary>
	[Serializable]
	public class IwCPolyFace : IwPolyFace
	{
        private IwTArray<IwPolyFace> m_vFaces = new IwTArray<IwPolyFace>();

        #region Constructors

        public IwCPolyFace(IwPolyFace pPolyFace)
        {
            // Tolerance, normal and deviation are copied from the seed face. The composite then
            // registers itself in the brep's composite face list.
            m_pCFace = this;
            m_pFace = pPolyFace.m_pFace;
            m_dTolerance = pPolyFace.m_dTolerance;
            m_vNormal = pPolyFace.m_vNormal;
            m_dMaxDeviation = pPolyFace.m_dMaxDeviation;

            AddPolyFace(pPolyFace);

            pPolyFace.PolyBrep.CFaceListHead.PostInsert(this);
        }

        #endregion Constructors

        #region Dispose Implementation
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    using (IEnumerator<IwPolyFace> enumerator = m_vFaces.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            IwPolyFace item = enumerator.Current;
                            // Members' back links are cleared so they no longer refer to a
                            // disposed composite.
                            item.m_pCFace = null;
                        }
                    }
                    m_vFaces.Dispose();
                    m_vFaces = null;
                
                
                    base.Dispose(disposing); 

                }
            }
            
        }

        #endregion Dispose Implementation

        /// <summary>
        /// Adds the input face to the composite.
        /// </summary>
        /// <param name="pFaceToAdd">the face to add</param>
        public void AddPolyFace(IwPolyFace pFaceToAdd)
        {
            // Adding a face that is already a member leaves the list unchanged, but its back link
            // is still set.
            bool bAdded = m_vFaces.AddUnique(pFaceToAdd);
            pFaceToAdd.m_pCFace = this;
        }



        /// <summary>
        /// Returns the Brep the composite face or first face belongs to
        /// </summary>
        /// <value></value>
        public override IwPolyBrep PolyBrep
        {
            get
            {
                if (m_vFaces.Size > 0)
                    return m_vFaces[0].PolyBrep;
                IwAssert.Fails();
                return null;
            }
        }

        /// <summary>
        /// Removes the input face from the composite.
        /// The input should represent an existing face from this composite.
        /// </summary>
        /// <param name="pPolyFace">the face to remove</param>
        public void RemovePolyFace(IwPolyFace pPolyFace)
        {
            int iIndex;
            bool bFound = m_vFaces.FindElement(pPolyFace, out iIndex);
            // The face must be a member. The result of the search is not checked before the index
            // is used.
            m_vFaces.RemoveAt(iIndex, 1);
        }

        public override void CalculateBoundingBox(ref IwExtent3d rFaceBBox)
        {
            IwExtent3d rOutBoundingBox = new IwExtent3d();
            IwExtent3d rTempExtent = new IwExtent3d();
            for (int i = 0; i < m_vFaces.Size; i++)
            {
                m_vFaces[i].CalculateBoundingBox(ref rTempExtent);
                // The combined box is the union of every member's box; with no members it stays a
                // default-constructed extent.
                rOutBoundingBox.Union(rTempExtent, ref rOutBoundingBox);
            }
            rFaceBBox = rOutBoundingBox;
        }

        public override IwCPolyFace CPolyFace
        {
            get { return this; }
        }

        public override void GetFacesOfComposite(IwTArray<IwPolyFace> rFaces)
        {
            rFaces.ReSet();
            int dummy = rFaces.Append(m_vFaces);
        }

        public override IwVector3d GetPoint(bool bForceRecompute)
        {
            if (m_vFaces.Size == 0)
                return new IwVector3d(0.0, 0.0, 0.0);
            return m_vFaces[0].GetPoint(bForceRecompute);
        }

        public override void GetPolyEdges(IwTArray<IwPolyEdge> rPolyEdges)
        {
            rPolyEdges.ReSet();
            // This scratch array is borrowed from a shared bin and always returned in the finally
            // block, even if collecting edges throws.
            IwTArray<IwPolyEdge> pTempPolyEdges = IwPolyEdge.Bin.RecycleArray();
            try
            {
                if (m_vFaces.Size > 0)
                    m_vFaces[0].GetPolyEdges(rPolyEdges);
                for (int i = 1; i < m_vFaces.Size; i++)
                {
                    m_vFaces[i].GetPolyEdges(pTempPolyEdges);
                    int dummy = rPolyEdges.Append(pTempPolyEdges);
                }
            }
            finally
            {
                IwPolyEdge.Bin.RecycleArray(pTempPolyEdges);
            }
        }

        /// <summary>
        /// Returns the normal to the Poly Face.
        /// </summary>
        /// <param name="bForceRecompute">Force the calculation of the actual face
        /// normal on the Polygon Face's underlying surface. The normal from indivisual PolyFaces 
        /// is retrieved from the cache if there is one.</param>
        /// <param name="bOptUpdateTolerances">Specifies whether the user wishes for IwPolyFace.m_dTolerance 
        /// and IwPolyFace.m_dMaxDeviation to be updated as necessary when recomputing the normal. 
        /// The default value is false</param>
        /// <param name="faceNormal">Out, The normal of the Polygon Face</param>
        /// <param name="degenerateFace">Out, False when the composite face represents a valid surface.
        /// True for instance; when part of a closed surface.
        /// Degeneracy is a hint that a PolyFace edge or vertex is iso-linear with a surface boundary.</param>
        public override void GetNormal(bool bForceRecompute, bool bOptUpdateTolerances,
            out IwVector3d faceNormal, out bool degenerateFace)
        {
            // The normal is the unitised sum of member normals. The face counts as degenerate if
            // any member is degenerate.
            degenerateFace = false;
            IwVector3d vNormal, vAccumNormal = new IwVector3d();
            bool bTempDegenFace;
            for (int i = 0; i < m_vFaces.Size; i++)
            {
                m_vFaces[i].GetNormal(bForceRecompute, bOptUpdateTolerances,
                    out vNormal, out bTempDegenFace);
                vAccumNormal += vNormal;
                if (bTempDegenFace)
                    degenerateFace = true;
            }
            vAccumNormal.Unitize();
            faceNormal = vAccumNormal;
        }

        public override void Draw()
        {
            foreach (IwPolyFace item in m_vFaces)
            {
                item.Draw();
            }
        }

	}
}
