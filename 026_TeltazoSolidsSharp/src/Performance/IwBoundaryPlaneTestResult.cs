namespace Teltazo.SolidsSharp.Performance
{
    //  These return values of a special grazing test for a curve.
    [PersistedEnum("psiw.solidsharp.performance.iwboundaryplanetestresult")]
    public enum IwBoundaryPlaneTestResult
    {
        /// <summary>
        /// Graze is 0, so a default result reads as a graze, not Unknown.
        /// </summary>
        Graze,
        Disjoint,
        Unknown
    };
}
