namespace Teltazo.SolidsSharp.Core
{
    [PersistedEnum("psiw.solidsharp.core.notification")]
    public enum Notification
    {
        /// <summary>
        /// InvalidateAll is 0 and the default.
        /// </summary>
        InvalidateAll,
        InvalidateMesh,
        InvalidateWireframe

    }
}
