using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.GeometricApplications;

/// <summary>
/// Different types of distance metrics to evaluate so that a cluster can be visualized
/// </summary>
[PersistedEnum("psiw.geometricapplications.iwclusteringmetric")]
enum IwClusteringMetric
{
    /// <summary>
    /// the L2 metric
    /// </summary>
    L2Metric,           
    /// <summary>
    /// l1 + l2
    /// </summary>
    L12Metric,
    /// <summary>
    /// normals binned by the faces of an icosahedron
    /// </summary>
    IcosahedronNormal,
}
