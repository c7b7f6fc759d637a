namespace Teltazo.SolidsSharp.Core;

//  "Error codes for the various physical representation classes.";
[Serializable]
[PersistedEnum("psiw.solidsharp.core.iwmodelererrorcodes")]
public enum IwModelerErrorCodes
{
    /// <summary>
    /// Success is 0, so a default value reads as success.
    /// </summary>
    Success,
    UnknownError
}
