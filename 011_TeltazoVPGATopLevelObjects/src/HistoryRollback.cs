using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Reads and moves the rollback marker of a part history for any node inside a history entry.
    /// Entries are the children of a PartHistoryContainer other than its rollback markers; the
    /// entries after the marker are rolled back.
    /// </summary>
    public static class HistoryRollback
    {
        /// <summary>
        /// The history entry that holds node (node itself when it is one), or null when node is not
        /// inside a part history.
        /// </summary>
        public static GraphNode Entry(GraphNode node)
        {
            for (GraphNode current = node; current != null; current = current.Parent)
            {
                if (current.Parent is PartHistoryContainer && current is not RollbackCommand)
                {
                    return current;
                }
            }
            return null;
        }

        /// <summary>
        /// True when node's history entry comes after its part's rollback marker.
        /// </summary>
        public static bool IsRolledBack(GraphNode node)
        {
            GraphNode entry = Entry(node);
            if (entry?.Parent is not PartHistoryContainer part || part.RollbackNode is not { } marker)
            {
                return false;
            }
            return part.GetChildren().TakeWhile(child => child != entry).Contains(marker);
        }

        /// <summary>
        /// Puts the rollback marker just above entry when suppressEntry is true (entry and what
        /// follows are rolled back), otherwise just below it.
        /// </summary>
        public static void SetPosition(GraphNode entry, bool suppressEntry)
        {
            if (Entry(entry) is not { Parent: PartHistoryContainer part } historyEntry)
            {
                return;
            }
            if (suppressEntry)
            {
                part.SetRollbackAboveNode(historyEntry);
            }
            else
            {
                part.SetRollbackBelowNode(historyEntry);
            }
        }
    }
}
