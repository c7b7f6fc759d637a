namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.texturewrapmode")]
public enum TextureWrapMode
{
    /// <summary>
    /// Repeat is 0 and the default.
    /// </summary>
    Repeat,
    MirroredRepeat,
    ClampToEdge,
    ClampToBorder,

    /// <summary>
    ///     glTF MIRROR_CLAMP_TO_EDGE uses a core GL_EXT enum outside this Khronos sampler range.
    /// </summary>
    MirrorClampToEdge
}
