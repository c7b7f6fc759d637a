using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.BrepOperations
{
    /// <summary>
    /// Holds the working state for one coincident-face pass over a single brep; Reset clears the
    /// collected data so the container can be reused for another pass.
    /// </summary>
    public class IwCoincidentPolyContainer
    {
        public IwCoincidentPolyContainer(IwPolyBrep brep)
        {
            m_brep = brep;
        }

        public IwTArray<IwPolyBrep> m_disjointFaceGroups = new IwTArray<IwPolyBrep>();
        public Dictionary<object, object> brepToBrepMap = new Dictionary<object, object>();
        public Dictionary<object, object> reversebrepToBrepMap = new Dictionary<object, object>();

       
        /// <summary>
        /// Builds the inverse of a map by swapping keys and values. Two keys sharing a value make
        /// Add throw, so the input must be one-to-one; a null value also throws, since it cannot be
        /// a key.
        /// </summary>
        public Dictionary<Object, Object> CreateReverseMap(Dictionary<Object, Object> map)
        {
            Dictionary<Object, Object> retMap = new Dictionary<object, object>();

            foreach(KeyValuePair<Object, Object> kvp in map)
            {
                retMap.Add(kvp.Value, kvp.Key);
            }

            return retMap;
        }

        IwPolyBrep m_brep;
        public IwPolyBrep GetBrep()
        {
            return m_brep;
        }

        public HashSet<IwPolyFace> faceHashSet = new HashSet<IwPolyFace>();



        Dictionary<IwPolyEdge, Classification> m_edgeClassificationMap = new Dictionary<IwPolyEdge, Classification>();
        public Dictionary<IwPolyEdge, Classification> EdgeClassificationMap { get { return m_edgeClassificationMap; } set { m_edgeClassificationMap = value; } }

        // This record will contain for each edge that we find intersection points, the UV for that point as well as 
        // some part information.
        // Note that EDGE is the key, not EDGE-ATTRIBUTE
        Dictionary<IwPolyEdge, IwTArray<IwVector3d>> m_edgePointMap = new Dictionary<IwPolyEdge, IwTArray<IwVector3d>>();
        public Dictionary<IwPolyEdge, IwTArray<IwVector3d>> EdgePointMap { get { return m_edgePointMap; } set { m_edgePointMap = value; } }


        // For each vertex that is intsecting edge or surface of our brep, the closest distance to edge or surface
        Dictionary<IwPolyVertex, double> m_distMap = new Dictionary<IwPolyVertex, double>();
        public Dictionary<IwPolyVertex, double> VerticesToDistanceMap { get { return m_distMap; } set { m_distMap = value; } }

        // These are the vertices that will be used to create our final topology
        IwTArray<IwPolyVertex> m_vertArray = new IwTArray<IwPolyVertex>();
        public IwTArray<IwPolyVertex> NewVertexArray { get { return m_vertArray; } set { m_vertArray = value; } }

        // Once we identify the vertices that we need, we go build the new Faces out.
        public IwTArray<IwPolyVertex> pointsToConnect = new IwTArray<IwPolyVertex>();

        public Dictionary<IwPolyVertex, Classification> vertClassificationMap = new Dictionary<IwPolyVertex, Classification>();

        /// <summary>
        /// The brep, the face groups, the brep maps and the vertex classification map are left
        /// untouched here, so they carry over into the next pass.
        /// </summary>
        public void Reset()
        {
            faceHashSet.Clear();
            m_edgeClassificationMap.Clear();
            // Clears the field above through its property, which is a no-op unless a setter has
            // swapped in another dictionary.
            EdgeClassificationMap.Clear();
            m_edgePointMap.Clear();
            EdgePointMap.Clear();
            m_distMap.Clear();
            VerticesToDistanceMap.Clear();
            m_vertArray.Clear();
            NewVertexArray.Clear();
            pointsToConnect.Clear();
        }

    }
}
