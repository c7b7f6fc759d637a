using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Sketch;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Structure containing a vertex and its weight for soft vertex selection.
    /// </summary>
    public class WeightedPolyVertex
    {
        /// <summary>
        /// Gets the poly vertex.
        /// </summary>
        /// <value>
        /// The vertex.
        /// </value>
        public IwPolyVertex Vertex { get; private set; }
        /// <summary>
        /// Gets the weight.
        /// </summary>
        /// <value>
        /// The weight.
        /// </value>
        public double Weight { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WeightedPolyVertex"/> class.
        /// </summary>
        /// <param name="v">The vertex.</param>
        /// <param name="w">The weight.</param>
        public WeightedPolyVertex(IwPolyVertex v, double w)
        {
            // Stores the pair as given; the weight is not range-checked here.
            Vertex = v;
            Weight = w;
        }
    }
    /// <summary>
    /// Structure containing a vertex and its weight for soft vertex selection.
    /// </summary>
    public class WeightedSketchVertex
    {
        /// <summary>
        /// Gets the vertex.
        /// </summary>
        /// <value>
        /// The vertex.
        /// </value>
        public IwSketchVertex Vertex { get; private set; }
        /// <summary>
        /// Gets the weight.
        /// </summary>
        /// <value>
        /// The weight.
        /// </value>
        public double Weight { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WeightedSketchVertex"/> class.
        /// </summary>
        /// <param name="v">The v.</param>
        /// <param name="w">The w.</param>
        public WeightedSketchVertex(IwSketchVertex v, double w)
        {
            Vertex = v;
            Weight = w;
        }
    }

    /// <summary>
    /// Implements a soft vertex selection on a poly solid.
    /// </summary>
    [Serializable]
    public class SoftVertexSelection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SoftVertexSelection"/> class.
        /// </summary>
        /// <param name="baseSelection">The base vertex selection that accompanies this selection.</param>
        /// <param name="weightingFunctor">The weighting functor.</param>
        public SoftVertexSelection(AbstractPolySelection baseSelection, IVertexWeightingFunctor weightingFunctor)
        {
            if (baseSelection == null)
            {
                throw new ArgumentNullException(nameof(baseSelection));
            }
            if (weightingFunctor == null)
            {
                throw new ArgumentNullException(nameof(weightingFunctor));
            }

            this.m_baseSelection = baseSelection;
            // Weights are computed once here; later changes to the base selection are not
            // reflected until a new instance is built.
            this.m_weights = weightingFunctor.ComputeVertexWeights(this.m_baseSelection);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftVertexSelection"/> class.
        /// </summary>
        /// <param name="newBase">The new base selection.</param>
        /// <param name="other">The other.</param>
        public SoftVertexSelection(AbstractPolySelection newBase, SoftVertexSelection other)
        {
            if (newBase == null)
            {
                throw new ArgumentNullException(nameof(newBase));
            }
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            this.m_baseSelection = newBase;
            // The weight dictionary is shared with the other selection, not copied, so both
            // selections see any change made to it later.
            this.m_weights = other.m_weights;
        }

        /// <summary>
        /// Gets the weighted vertices.
        /// </summary>
        /// <returns></returns>
        public IwTArray<WeightedPolyVertex> GetWeightedVertices()
        {
            IwTArray<WeightedPolyVertex> returnValue = new IwTArray<WeightedPolyVertex>();
            // Output order follows dictionary enumeration order, so callers should not rely on any
            // particular vertex order.
            foreach (KeyValuePair<IwPolyVertex, double> pair in m_weights)
            {
                returnValue.Add(new WeightedPolyVertex(pair.Key, pair.Value));
            }
            return returnValue;
        }

        private Dictionary<IwPolyVertex, double> m_weights;
        private AbstractPolySelection m_baseSelection;
    }

    /// <summary>
    /// Structure containing a vertex and its weight for soft vertex selection.
    /// </summary>
    public class WeightedMeshVertex
    {
        /// <summary>
        /// Gets the vertex.
        /// </summary>
        /// <value>
        /// The vertex.
        /// </value>
        public IwMeshVertex Vertex { get; private set; }
        /// <summary>
        /// Gets the weight.
        /// </summary>
        /// <value>
        /// The weight.
        /// </value>
        public double Weight { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WeightedMeshVertex"/> class.
        /// </summary>
        /// <param name="v">The v.</param>
        /// <param name="w">The w.</param>
        public WeightedMeshVertex(IwMeshVertex v, double w)
        {
            // Stores the pair as given; the weight is not range-checked here.
            Vertex = v;
            Weight = w;
        }
    }

    /// <summary>
    /// Implements a soft vertex selection on a mesh.
    /// </summary>
    [Serializable]
    public class MeshSoftVertexSelection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MeshSoftVertexSelection"/> class.
        /// </summary>
        /// <param name="baseSelection">The base vertex selection that accompanies this selection.</param>
        /// <param name="weightingFunctor">The weighting functor.</param>
        public MeshSoftVertexSelection(AbstractMeshSelection baseSelection, IMeshVertexWeightingFunctor weightingFunctor)
        {
            if (baseSelection == null)
            {
                throw new ArgumentNullException(nameof(baseSelection));
            }
            if (weightingFunctor == null)
            {
                throw new ArgumentNullException(nameof(weightingFunctor));
            }

            this.m_baseSelection = baseSelection;
            // Weights are computed once at construction and held for the lifetime of this object.
            this.m_weights = weightingFunctor.ComputeVertexWeights(this.m_baseSelection);
        }

        /// <summary>
        /// Gets the weighted vertices.
        /// </summary>
        /// <returns></returns>
        public IwTArray<WeightedMeshVertex> GetWeightedVertices()
        {
            IwTArray<WeightedMeshVertex> returnValue = new IwTArray<WeightedMeshVertex>();
            // One entry per weighted vertex, in dictionary enumeration order; an empty weight map
            // gives an empty array.
            foreach (KeyValuePair<IwMeshVertex, double> pair in m_weights)
            {
                returnValue.Add(new WeightedMeshVertex(pair.Key, pair.Value));
            }
            return returnValue;
        }

        private Dictionary<IwMeshVertex, double> m_weights;
        private AbstractMeshSelection m_baseSelection;
    }
}
