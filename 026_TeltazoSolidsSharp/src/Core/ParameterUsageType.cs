/*
 * Whether a parameter is used as input, output, or both.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.parameterusagetype")]
public enum ParameterUsageType
{
    Input,
    Output,
    InputAndOutput
}
