/*
 * Notification events: selection change, after deserialization, and before serialization.
 */
namespace Teltazo.SolidsSharp.Core
{
    [PersistedEnum("psiw.solidsharp.core.notificationevent")]
    public enum NotificationEvent
    {
        SelectionChanged,
        PostDeserialize,
        PreSeralize
    }
}
