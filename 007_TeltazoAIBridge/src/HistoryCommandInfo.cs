using System;

namespace Teltazo.AIBridge
{
    /// <summary>
    /// One top-level command of the active part's history, as listed in a document snapshot.
    /// </summary>
    public sealed class HistoryCommandInfo
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string TypeName { get; set; }

        public string DisplayName { get; set; }

        public bool IsEditing { get; set; }

        /// <summary>
        /// Catalog id of the command, or null when its type is not registered.
        /// </summary>
        public string CommandId { get; set; }
    }
}
