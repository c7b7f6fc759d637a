namespace Teltazo.SolidsSharp.Core;

//  "Monostate enumeration that specifies the validity of a parameter value
//   with respect to the current object.  This should be the only error
//   that occurs at evaluation time.";
[PersistedEnum("psiw.solidsharp.core.iwparameterstatus")]
public enum IwParameterStatus
{
    /// <summary>
    /// Success is 0; CircularDependency is reported for a cycle among parameters.
    /// </summary>
    Success,
    UnknownError,
    CircularDependency
}
