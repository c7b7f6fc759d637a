/*
 * Pairs vertices with soft-selection weights for poly, mesh and sketch topology. Each soft
 * selection class takes a base selection and a weighting functor. The functor computes a
 * vertex-to-weight dictionary once, in the constructor. On request, that dictionary becomes an
 * array of weighted-vertex records. The poly and sketch classes also have constructors that attach
 * an existing dictionary to a new base selection without running a functor.
 */
using System;
using System.Collections.Generic;

using Wpf = System.Windows;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Immutable pairing of a sketch vertex with its weight; both are fixed at construction.
    /// </summary>
    public class WeightedSketchVertex
    {
        public IwSketchVertex Vertex { get; private set; }

        public double Weight { get; private set; }

        public WeightedSketchVertex(IwSketchVertex v, double w)
        {
            this.Vertex = v;
            this.Weight = w;
        }
    }

    [Serializable]
    public class SoftVertexSelection
    {

        /// <summary>
        /// Weight per vertex as the functor returned it. It is filled in the constructor and only
        /// read afterwards.
        /// </summary>
        private Dictionary<IwPolyVertex, double> m_weights;
        private AbstractPolySelection m_baseSelection;

        public SoftVertexSelection(AbstractPolySelection baseSelection, IVertexWeightingFunctor weightingFunctor)
        {
            // Both arguments are checked first, so a null never reaches ComputeVertexWeights.
            if (baseSelection == null)
            {
                throw new ArgumentNullException("baseSelection");
            }

            if (weightingFunctor == null)
            {
                throw new ArgumentNullException("weightingFunctor");
            }

            this.m_baseSelection = baseSelection;
            this.m_weights = weightingFunctor.ComputeVertexWeights(this.m_baseSelection);
        }

        /// <summary>
        /// Builds a soft selection for a new base by reusing the weights of other instead of
        /// running a functor again.
        /// </summary>
        public SoftVertexSelection(AbstractPolySelection newBase, SoftVertexSelection other)
        {
            if (newBase == null)
            {
                throw new ArgumentNullException("newBase");
            }

            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // After this, both objects refer to one dictionary; only the base selection differs.
            this.m_baseSelection = newBase;

            // Shallow copy is ok.
            this.m_weights = other.m_weights;
        }

        /// <summary>
        /// Builds a new array on each call, with one record per dictionary entry in enumeration
        /// order. With no weights it returns an empty array.
        /// </summary>
        public IwTArray<WeightedPolyVertex> GetWeightedVertices()
        {
            IwTArray<WeightedPolyVertex> ret = new IwTArray<WeightedPolyVertex>();

            foreach (KeyValuePair<IwPolyVertex, double> kvp in this.m_weights)
            {
                ret.Add(new WeightedPolyVertex(kvp.Key, kvp.Value));
            }
            return ret;
        }
    }

    /// <summary>
    /// Mesh counterpart of SoftVertexSelection. It has no copying constructor, so every instance
    /// runs its functor.
    /// </summary>
    [Serializable]
    public class MeshSoftVertexSelection
    {

        private Dictionary<IwMeshVertex, double> m_weights;
        private AbstractMeshSelection m_baseSelection;

        public MeshSoftVertexSelection(AbstractMeshSelection baseSelection, IMeshVertexWeightingFunctor weightingFunctor)
        {
            if (baseSelection == null)
            {
                throw new ArgumentNullException("baseSelection");
            }

            if (weightingFunctor == null)
            {
                throw new ArgumentNullException("weightingFunctor");
            }

            this.m_baseSelection = baseSelection;
            this.m_weights = weightingFunctor.ComputeVertexWeights(this.m_baseSelection);
        }

        public IwTArray<WeightedMeshVertex> GetWeightedVertices()
        {
            IwTArray<WeightedMeshVertex> ret = new IwTArray<WeightedMeshVertex>();

            foreach (KeyValuePair<IwMeshVertex, double> kvp in this.m_weights)
            {
                ret.Add(new WeightedMeshVertex(kvp.Key, kvp.Value));
            }
            return ret;
        }
    }

    [Serializable]
    public class SoftSketchVertexSelection
    {

        private Dictionary<IwSketchVertex, double> m_weights;
        private AbstractSketchSelection m_baseSelection;

        /// <summary>
        /// Uses the same functor interface as the poly class but passes a sketch selection to
        /// ComputeVertexWeights.
        /// </summary>
        public SoftSketchVertexSelection(AbstractSketchSelection baseSelection, IVertexWeightingFunctor weightingFunctor)
        {
            if (baseSelection == null)
            {
                throw new ArgumentNullException("baseSelection");
            }

            if (weightingFunctor == null)
            {
                throw new ArgumentNullException("weightingFunctor");
            }

            this.m_baseSelection = baseSelection;
            this.m_weights = weightingFunctor.ComputeVertexWeights(this.m_baseSelection);
        }

        public SoftSketchVertexSelection(AbstractSketchSelection newBase, SoftSketchVertexSelection other)
        {
            if (newBase == null)
            {
                throw new ArgumentNullException("newBase");
            }

            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            this.m_baseSelection = newBase;

            // Shallow copy is ok.
            this.m_weights = other.m_weights;
        }

        public IwTArray<WeightedSketchVertex> GetWeightedVertices()
        {
            IwTArray<WeightedSketchVertex> ret = new IwTArray<WeightedSketchVertex>();

            foreach (KeyValuePair<IwSketchVertex, double> kvp in this.m_weights)
            {
                ret.Add(new WeightedSketchVertex(kvp.Key, kvp.Value));
            }
            return ret;
        }
    }
}
