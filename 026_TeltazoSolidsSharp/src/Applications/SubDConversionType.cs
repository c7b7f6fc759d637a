using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Type of SubD conversion to be performed
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.subdconversiontype")]
public enum SubDConversionType
{
    /// <summary>
    /// Standard NURBS
    /// </summary>
    StandardNurbs = 0,
    /// <summary>
    /// One to one planar 
    /// </summary>
    OneToOnePlanar = 1,
    /// <summary>
    /// One to one NURBS
    /// </summary>
    OneToOneNurbs = 2,
    /// <summary>
    /// Proxy object
    /// </summary>
    Proxy = 3
};
