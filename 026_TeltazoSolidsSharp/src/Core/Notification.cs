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
        InvalidateWireframe,
        /// <summary>
        /// The node's data was accepted and changed; later nodes update from it.
        /// </summary>
        UpdateData

    }
}
