/*
 * Holds a per-vertex weight map for a sketch selection and returns it as WeightedSketchVertex
 * entries. The first constructor fills the map from the base selection's vertices, and the second
 * reuses another instance's map.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
namespace Teltazo.SubCommands
{

    [Serializable]
    public class SoftSketchVertexSelection
    {
        Dictionary<IwSketchVertex, double> m_weights;
        AbstractSketchSelection m_baseSelection;
        public SoftSketchVertexSelection(AbstractSketchSelection baseSelection, IVertexWeightingFunctor weightingFunctor)
        {         
            // Both arguments are required; a null throws ArgumentNullException before any state is
            // set.
            if(baseSelection == null)
            {
                throw new ArgumentNullException(nameof(baseSelection));
            }
            if(weightingFunctor == null)
            {
                throw new ArgumentNullException(nameof(weightingFunctor));
            }
            m_baseSelection = baseSelection;
            // The functor weighs polygon vertices only, so each vertex of the sketch selection
            // gets the full weight 1.0.
            m_weights = new Dictionary<IwSketchVertex, double>();
            // Dictionary keys are unique, so a vertex listed twice still gets one entry.
            foreach (IwSketchVertex vertex in baseSelection.GetSketchVerticesFromSelection())
            {
                m_weights[vertex] = 1.0;
            }
        }

        public SoftSketchVertexSelection(AbstractSketchSelection newBase, SoftSketchVertexSelection other)
        {
            if (newBase == null)
            {
                throw new ArgumentNullException(nameof(newBase));
            }
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }
            m_baseSelection = newBase;
            // The same dictionary object is assigned, so both instances see any change to the
            // weights.
            m_weights = other.m_weights;
        }

        public IwTArray<WeightedSketchVertex> GetWeightedVertices()
        {
            IwTArray<WeightedSketchVertex> weightedVertices = new IwTArray<WeightedSketchVertex>();
            // Entries come out in the dictionary's enumeration order, not necessarily the base
            // selection's order.
            foreach(var kvp in m_weights)
            {
                weightedVertices.Add(new WeightedSketchVertex(kvp.Key, kvp.Value));
            }
            return weightedVertices;
        }


    }


}
