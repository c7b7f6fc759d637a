namespace Teltazo.SolidsSharp.Performance;

/// <summary>
///     Monostate enumeration types for node classifications relative to an object.
///     Initial node classification value for new box points.  Class can not be determined.  Should be 0
///     for IwBufferedArray.
/// </summary>
/// <seealso cref="IwPELnk" />
/// <seealso cref="IwBoundaryPlaneTestResult" />
[PersistedEnum("psiw.solidsharp.performance.iwnodeclasstype")]
public enum IwNodeClassType
{
    /// <summary>
    /// Must stay 0 so buffers filled with zeros begin as Unknown.
    /// </summary>
    Unknown,

    /// <summary>
    ///     Most nodes on interior of object.
    /// </summary>
    Inside,

    /// <summary>
    ///     Points that are visible and off the object.
    /// </summary>
    Outside,

    /// <summary>
    ///     Node near to surface requiring further tesselation.
    /// </summary>
    OnBoundary
}
