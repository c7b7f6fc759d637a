using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.ParameterSpace;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// This class contains methods for the visualization triangulation from Breps.
    /// It supports the triangulation of faces with multiple loops.
    /// Basic triangulation methods are supported for smaller distributions.
    /// </summary>
    public class IwBrepToPolyBrepConversion
    {
        #region Constructors

        /// <summary>
        /// The constructor for the IwBrepToPolyBrepConversion class.
        /// </summary>
        public IwBrepToPolyBrepConversion()
        {
        }
        #endregion

        #region Helper Classes
        /// <summary>
        /// This class sorts an array of IwFaces by PolyEdge Count - Helper, uses IComparer
        /// </summary>
        public class SortByOrigFaceCountDecendingHelper : System.Collections.IComparer
        {
            #region Local Variables
            private Dictionary<IwFace, int> m_DictFacesByEdgeCount;
            #endregion
            #region Constructor
            /// <summary>
            /// Constructor for sorting based on number of poly edges per face.
            /// </summary>
            /// <param name="countsToSortBy">A Dictionary object containing counts to sort.</param>
            public SortByOrigFaceCountDecendingHelper(System.Collections.Generic.Dictionary<IwFace, int>
                    countsToSortBy)
            {
                m_DictFacesByEdgeCount = countsToSortBy;
            }
            #endregion
            /// <summary>
            /// Sorts by descending edge count. For counts 3 and 5 it returns 1, so the 5-edge face
            /// goes first. A face that is not in the dictionary throws KeyNotFoundException.
            /// </summary>
            int System.Collections.IComparer.Compare(object a, object b)
            {
                IwFace face1 = (IwFace)a;
                IwFace face2 = (IwFace)b;

                int order1 = m_DictFacesByEdgeCount[face1];
                int order2 = m_DictFacesByEdgeCount[face2];
                // Ties return 0, and Array.Sort is not stable, so faces with equal counts may
                // change order.
                if (order1 < order2) return 1;
                if (order1 > order2) return -1;

                // if we get here they are equal
                return 0;
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Sorts faces in place. Each face's UserIndex1 must be a valid index into polyFaces. The
        /// array is trimmed to Size first so Array.Sort sees no unused slots, which would not be in
        /// the dictionary.
        /// </summary>
        public static void SortArrayOfFacesByPolyEdgeCount(IwTArray<IwFace>
             faces, IwTArray<IwPolyFace> polyFaces)
        {
            // Return if nothing to sort...
            if (faces.Size == 0) return;

            // Create dictionary for sorting order values...
            Dictionary<IwFace, int> faceToSortOrder = new Dictionary<IwFace, int>();

            // Loop through and add all faces to dictionary with their poly edge count as order
            foreach (IwFace face in faces)
            {
                IwPolyFace polyFace = polyFaces[face.UserIndex1];

                // Dictionary.Add throws ArgumentException if the same face appears twice in faces.
                faceToSortOrder.Add(face, polyFace.GetNumberOfPolyEdges());
            }

            // create faces helper to give to array sort function...
            SortByOrigFaceCountDecendingHelper helper =
                new SortByOrigFaceCountDecendingHelper(faceToSortOrder);

            // Make sure the data array size matches the number of faces before sorting...
            faces.SetDataSize(faces.Size);
            // Use the built in Array.Sort and our helper IComparer to sort the array...
            Array.Sort(faces.DataArray, helper);
        }
        #endregion
    } // End class - IwBrepToPolyBrepConversion.cs
} // End namespace - Teltazo.SolidsApplications

namespace Adjacency
{
    internal sealed class MechanicalMeshSettings : Teltazo.SolidsApplications.IwMeshToNurbs
    {
    }
}
