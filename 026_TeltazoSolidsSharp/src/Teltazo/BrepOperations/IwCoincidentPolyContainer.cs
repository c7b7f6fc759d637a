using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;



namespace Teltazo.BrepOperations
{
    
    //This class is used to hold information for a single brep during booleans
    internal class IwCoincidentPolyContainer
    {
        /// <summary>
        /// Holds the per-brep state for one boolean between breps with coincident faces. Reset
        /// clears it for reuse with the same brep.
        /// </summary>
        private IwPolyBrep m_brep;
        //This is a vector of every individual face group. A face group is a collection of coincident faces with the same shell
        internal IwTArray<IwPolyBrep> m_disjointFaceGroups = new();
        internal Dictionary<object, object> brepToBrepMap = new ();//<IwPolyFace, IwPolyFace>
        internal Dictionary<object, object> reversebrepToBrepMap = new();//<IwPolyFace, IwPolyFace>
        internal HashSet<IwPolyFace> faceHashSet = new HashSet<IwPolyFace>();
        private Dictionary<IwPolyEdge, Classification> edgeClassificationMap = new Dictionary<IwPolyEdge, Classification>();

        //A map from the edge to the vertex positions of every vertex that needs to be inserted into this edge.
        private Dictionary<IwPolyEdge,IwTArray<IwVector3d>> edgePointMap = new Dictionary<IwPolyEdge, IwTArray<IwVector3d>>();

        //A map from a vertex of the other containers brep that we're looking for coindicent faces to this brep.
        //The double represents the distance to the nearest point in this brep.
        private Dictionary<IwPolyVertex, double> verticesToDistanceMap = new Dictionary<IwPolyVertex, double>();

        //An array of new vertices created. A new vertex is a vertex created to be inserted into the middle of an edge.
        private IwTArray<IwPolyVertex> newVertexArray = new IwTArray<IwPolyVertex>();

        //The array of points to connect is used to see which vertices need a mapping back to them. Some vertices don't
        //Need a map if they are not attached to any coincdient faces. 
        internal IwTArray<IwPolyVertex> pointsToConnect = new IwTArray<IwPolyVertex>();

        //This is a map from a vertex to whether or not it's inside, outside, or on the boundary of brep.
        internal Dictionary<IwPolyVertex, Classification> vertClassificationMap = new Dictionary<IwPolyVertex, Classification>();
        internal IwCoincidentPolyContainer(IwPolyBrep brep)
        {
            m_brep = brep;
        }

        //In most cases it's easier to map from one brep to another brep, but it is also useful to create a reverse
        //map that map from the second brep back to the first.
        internal Dictionary<object, object> CreateReverseMap(Dictionary<object, object> map)
        {
            Dictionary<object, object> reverseMap = new Dictionary<object, object>();
            foreach (var item in map)
            {
                object key = item.Key;
                object val = item.Value;

                reverseMap.Add(val, key);
            }
            return  reverseMap;
        }
        internal IwPolyBrep GetBrep()
        {
            return m_brep;
        }
        internal Dictionary<IwPolyEdge, Classification> EdgeClassificationMap { get { return edgeClassificationMap; } set { edgeClassificationMap = value; } }

        //A map from the edge to the vertex positions of every vertex that needs to be inserted into this edge.
        internal Dictionary<IwPolyEdge, IwTArray<IwVector3d>> EdgePointMap { get { return edgePointMap; } set { edgePointMap = value; } }

        //A map from a vertex of the other containers brep that we're looking for coindicent faces to this brep.
        //The double represents the distance to the nearest point in this brep.
        internal Dictionary<IwPolyVertex, double> VerticesToDistanceMap { get { return verticesToDistanceMap; } set { verticesToDistanceMap = value; } }

        //An array of new vertices created. A new vertex is a vertex created to be inserted into the middle of an edge.
        internal IwTArray<IwPolyVertex> NewVertexArray { get { return newVertexArray; } set { newVertexArray = value; } }

        /// <summary>
        /// The properties return the same fields unless a setter replaced them, so the repeated
        /// Clear calls clear the replacement object as well. Face groups and both face maps are
        /// kept.
        /// </summary>
        internal void Reset()
        {
            faceHashSet.Clear();
            edgeClassificationMap.Clear();
            EdgeClassificationMap.Clear();
            edgePointMap.Clear();
            EdgePointMap.Clear();
            verticesToDistanceMap.Clear();
            VerticesToDistanceMap.Clear();
            newVertexArray.Clear();
            newVertexArray.Clear();
            pointsToConnect.Clear();
            vertClassificationMap.Clear();
        }

    }
}
