namespace Teltazo.SolidsSharp.Performance;

// monostate enumeration of various tesselation performance modes.
[PersistedEnum("psiw.solidsharp.performance.iwtessperformancetype")]
public enum IwTessPerformanceType
{
    /// <summary>
    ///     Most aggressive at time performance.
    /// </summary>
    FastestTessellation,
    /// <summary>
    /// Values run from fastest (0) to fewer polygons.
    /// </summary>
    FasterTessellation,
    FewerPolygons,
    /// <summary>
    /// Quality first: face caches start fast subdivision at a smaller angle (IwTess.CreateFaceTessCache).
    /// </summary>
    Quality,
    /// <summary>
    /// The original default mode; grid points take the approximate normal evaluator (IwTess.6).
    /// </summary>
    Normal
}
