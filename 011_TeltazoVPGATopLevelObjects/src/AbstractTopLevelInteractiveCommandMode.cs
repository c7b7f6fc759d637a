/*
 * Marks a top-level command mode as interactive by overriding IsInteractiveCommand to return true.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;
public abstract class AbstractTopLevelInteractiveCommandMode : AbstractTopLevelCommandMode
{
    public override bool IsInteractiveCommand { get { return true; } }

    #region Constructors
    public AbstractTopLevelInteractiveCommandMode(AbstractTopLevelCommand command = null)
        : base(command)
    {
    }
    #endregion
}
