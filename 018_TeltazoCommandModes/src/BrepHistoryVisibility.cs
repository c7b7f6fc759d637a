/*
 * Records the visibility and transparency settings of the geometric children of the commands
 * returned by PartHistoryContainer.GetCommandsBelowMe, so that Restore can write them back later.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    /// <summary>
    ///     Snapshot of the visibility and transparency of the history objects below a command,
    ///     down to the part's rollback node, so that they can be restored later.
    /// </summary>
    internal sealed class BrepHistoryVisibility
    {
        private readonly List<(AbsGeometricObject obj, bool visible, bool transparent, double transparency)>
            objects = new();

        internal BrepHistoryVisibility(AbstractTopLevelCommand command)
        {
            foreach (var prior in PartHistoryContainer.GetCommandsBelowMe(command))
            {
                if (prior.Children != null)
                {
                    foreach (var child in prior.Children)
                    {
                        if (child is AbsGeometricObject geometric)
                        {
                            objects.Add((geometric, geometric.IsNodeVisible, geometric.UseTransparency, geometric.Transparency));
                        }
                    }
                }

                // The break comes after the rollback node's children are captured, so that node is
                // included. If it is never met, every command in the sequence is recorded.
                if (prior == command.OwningPart.RollbackNode) break;
            }
        }

        internal void Restore()
        {
            foreach (var t in objects)
            {
                // Objects disposed since the snapshot was taken are skipped, so Restore never
                // touches them.
                if (t.obj.IsDisposed) continue;
                t.obj.IsNodeVisible = t.visible;
                t.obj.UseTransparency = t.transparent;
                t.obj.Transparency = t.transparency;
            }
        }
    }
}
