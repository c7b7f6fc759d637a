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
    FewerPolygons
}
