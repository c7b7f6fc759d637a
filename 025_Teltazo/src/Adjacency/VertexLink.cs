using System;
using System.Text;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Core;

namespace Adjacency
{
    /// <summary>
    /// A tuple that combines an adjacent vertice with its distance.
    /// </summary>
    internal struct VertexLink
    {
        /// <summary>
        /// Index of the neighbouring vertex within the mesh's vertex array.
        /// </summary>
        internal int VertexIndex;
        internal short CodeA;
        internal short CodeB;
        internal short CodeC;
        internal short CodeD;
        internal short CodeE;
        internal short CodeF;
        /// <summary>
        /// Edge length to the neighbour when built from a mesh; the one-argument constructor sets
        /// it to 1.
        /// </summary>
        internal float Weight;

        /// <summary>
        /// Basic constructor.
        /// </summary>
        /// <param name="vertIndex"></param>
        internal VertexLink(int vertIndex)
        {
            // Both constructors set every field, as a struct constructor must before it returns,
            // and both give the codes the same values.
            VertexIndex = vertIndex;
            Weight = 1f;
            CodeA = 2;
            CodeD = 2;
            CodeB = 7;
            CodeC = 7;
            CodeE = 7;
            CodeF = 7;
        }
        /// <summary>
        /// Allows you to set your Weight while you're at it.
        /// </summary>
        /// <param name="vertIndex"></param>
        /// <param name="weight"></param>
        internal VertexLink(int vertIndex, float weight)
        {
            VertexIndex = vertIndex;
            Weight = weight;
            CodeA = 2;
            CodeD = 2;
            CodeB = 7;
            CodeC = 7;
            CodeE = 7;
            CodeF = 7;
        }

        /// <summary>
        /// Formats the link as text.
        /// </summary>
        /// <returns>A string containing the vert index, the vert distance and the codes.</returns>
        public override string ToString()
        {
            StringBuilder vertLinkStrings = new StringBuilder();
            // The codes are printed as p1 to p6 in the field order A to F.
            vertLinkStrings.AppendFormat("Index:{0}, Dist:{1}, p1:{2} p2:{3} p3:{4} p4:{5} p5:{6} p6:{7}", VertexIndex, Weight, CodeA, CodeB, CodeC, CodeD, CodeE, CodeF);           
            return vertLinkStrings.ToString();
        }
    }
}
