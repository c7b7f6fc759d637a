/*
 * Computes skinned vertex positions for a polygon mesh from a list of deformers, and declares the
 * persisted deformer, link-mode and relformer types. ComputeDeformations takes the link mode from
 * the first cluster of the first skin and sets up one 4x4 accumulator matrix and one weight total
 * per vertex UniqueId. For each Linear or Rigged skin, it folds each linked cluster's weighted
 * deformation into the accumulators of that cluster's control points. A last pass transforms each
 * weighted vertex by its accumulator, then divides by the total weight or blends with the rest
 * position, depending on the mode.
 */
using System;
using System.Linq;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.Kinematics
{
    [Serializable]
    [PersistedEnum ("psiw.kinematics.iwdeformertype")]
    public enum IwDeformerType
    {
        Unknown,
        Skin,
        BlendShape,
        VertexCache
    };

    [Serializable]
    [PersistedContract("psiw.kinematics.iwdeformer", 1)]
    public class IwDeformer : GraphNode
    {
        [field: PersistedField(1)]
        public IwDeformerType DeformerType { get; set; }

        public IwDeformer () : base ()
        {
        }

        /// <summary>
        /// Returns null when there are no deformers or the first skin has no clusters. Otherwise it
        /// returns one transformed point per vertex whose accumulated weight is non-zero, so the
        /// result can hold fewer entries than the mesh has vertices.
        /// </summary>
        public static IwTArray<IwVector3d> ComputeDeformations (IwTArray<IwDeformer> deformations, IwPolyBrep polyBrepToDeform)
        {
            if (deformations.Size < 1)
                return null;

            IwSkin skin = deformations[0] as IwSkin;
            if (skin.Clusters.Size < 1)
                return null;

            // This single mode chooses how accumulators start and how the final pass treats
            // totals, while each cluster's own LinkMode chooses how its matrix is folded in.
            IwLinkMode mode = skin.Clusters[0].LinkMode;

            IwTArray<IwVector3d> positions = new IwTArray<IwVector3d> ();
            IwTArray<IwMatrix> sums = new IwTArray<IwMatrix> ();
            IwTArray<double> totals = new IwTArray<double> ();
            IwTArray<IwPolyVertex> polyVertices = polyBrepToDeform.GetPolyVertices ();

            int maxId = 0;
            for (int i = 0; i < polyVertices.Size; ++i)
                maxId = Math.Max (maxId, polyVertices[i].UniqueId);

            // The arrays are indexed by UniqueId rather than by position in polyVertices, so they
            // need maxId + 1 slots. Each control point ID must fall within 0..maxId.
            sums.SetSize (maxId + 1);
            totals.SetSize (maxId + 1);

            for (int i = 0; i < polyVertices.Size; ++i)
            {
                totals[polyVertices[0].UniqueId] = 0.0;

                IwMatrix sum = new IwMatrix (4, 4);
                // Additive accumulators start at identity because cluster matrices are multiplied
                // onto them. In the other modes, weighted matrices are added to the matrix as
                // IwMatrix(4,4) builds it.
                if (mode == IwLinkMode.Additive)
                {
                    sum.MakeIdentity ();
                }

                sums[polyVertices[i].UniqueId] = sum;
            }

            // loop over all the deformers
            foreach (IwDeformer deformer in deformations)
            {
                IwSkin aKinematicSkin = deformer as IwSkin;

                if (aKinematicSkin == null)
                    continue;

                IwMatrix globalPosition = aKinematicSkin.GlobalPosition;

                // Only Linear and Rigged skins are handled; any other skinning type raises an
                // assertion and the skin is skipped.
                if (aKinematicSkin.SkinningType != IwSkinningType.Linear && aKinematicSkin.SkinningType != IwSkinningType.Rigged)
                {
                    IwAssert.Fails ();
                    continue;
                }
                // loop over all the clusters of this skin
                foreach (IwCluster cluster in aKinematicSkin.Clusters)
                {
                    if (cluster.Link == null)
                        continue;

                    // The deformation is TransformMatrix times inverse TransformLinkMatrix, times
                    // the link's scaled placement, times inverse globalPosition.
                    IwMatrix deformation = cluster.ComputeDeformation (globalPosition);

                    int count = cluster.ControlPointIDs.Size;
                    // loop over all the control points of this cluster
                    for (int i = 0; i < count; ++i)
                    {
                        int Index = cluster.ControlPointIDs[i];
                        // Weights are read at the same index as the IDs, so both arrays must be
                        // the same length.
                        double weight = cluster.ControlPointWeights[i];

                        if (weight != 0.0)
                        {
                            IwMatrix temp = new IwMatrix (deformation);
                            temp.MultiplyAllElementsByValue (weight);

                            if (cluster.LinkMode == IwLinkMode.Additive)
                            {
                                // This gives w·D plus (1−w) on the diagonal. For example, with w =
                                // 0.25 and D = identity, temp is 0.25·I + 0.75·I = I, leaving the
                                // point unchanged.
                                temp.AddValueToDiagonal (1.0 - weight);

                                IwMatrix out_ = new IwMatrix (4, 4);
                                temp.Multiply (sums[Index], out_);

                                sums[Index] = out_;
                                // In Additive mode the product already carries the blend, so the
                                // total is only marked non-zero.
                                totals[Index] = 1.0;
                            }
                            else
                            {
                                IwMatrix out_ = sums[Index].CreateAdd (temp);

                                sums[Index] = out_;
                                // For example, weights 0.3 and 0.5 from two clusters give a total
                                // of 0.8. Normalize mode then divides the transformed point by
                                // 0.8.
                                totals[Index] += weight;
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < polyVertices.Size; ++i)
            {
                IwVector3d point = polyVertices[i].Point;
                int id = polyVertices[i].UniqueId;
                double accWeight = totals[id];

                if (accWeight != 0.0)
                {
                    IwVector3d pp = sums[id].TransformPoint (point);

                    if (mode == IwLinkMode.Normalize)
                    {
                        pp /= accWeight;
                    }
                    else if (mode == IwLinkMode.TotalOne)
                    {
                        // In TotalOne mode, whatever weight the clusters leave is filled with the
                        // rest position. For example, a total of 0.6 adds 0.4 × the original
                        // point.
                        point *= (1.0 - accWeight);
                        pp += point;
                    }

                    positions.Add (pp);
                }
            }

            sums.Dispose ();
            totals.Dispose ();

            return positions;
        }
    }

    /// <summary>
    /// Selects how cluster matrices are combined: weighted sum divided by total weight, chained
    /// product, or weighted sum topped up with the rest position.
    /// </summary>
    [Serializable]
    [PersistedEnum ("psiw.kinematics.iwlinkmode")]
    public enum IwLinkMode
    {
        Normalize,
        Additive,
        TotalOne
    };

    /// <summary>
    /// Base class of IwCluster. Its MultiLayer flag is persisted but not read by
    /// ComputeDeformations.
    /// </summary>
    [Serializable]
    [PersistedContract ("psiw.kinematics.dalvirelformer", 1)]
    public class DalviRelformer : GraphNode
    {
        [field: PersistedField (1)]
        public bool MultiLayer { get; set; }

        public DalviRelformer ()
        {
        }
    }
}
