/*
 * Serializable counterpart of the glTF material alpha modes: opaque, mask and blend.
 */
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedEnum("psiw.solidsharp.core.iwgltfalphamode")]
public enum IwGltfAlphaMode
{
    Opaque,
    Mask,
    Blend
}
