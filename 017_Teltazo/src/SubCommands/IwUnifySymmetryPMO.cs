using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Unifies the symmetry of the poly brep across the current symmetry plane.
  /// </summary>
  [Serializable(), PersistedContractAttribute("psiw.subcommands.iwunifysymmetrypmo", 1)]
  public class IwUnifySymmetryPMO : IwPolyModelingOperation
  {
    #region Class Data

    /// <summary>
    /// The current symmetry plane we are marking.
    /// </summary>
    [PersistedFieldAttribute(1)]
    private IwAxis2Placement symmetryPlane;

    /// <summary>
    /// The list of forward pointers we are marking.
    /// </summary>
    [NonSerialized]
    public Dictionary<Object, Object> m_forwardPointers;
    #endregion

    #region Construction

    /// <summary>
    /// Optimized for persistence support
    /// </summary>
    public IwUnifySymmetryPMO()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IwUnifySymmetryPMO"/> class.
    /// </summary>
    /// <param name="currentSymmetryPlane">The current symmetry plane.</param>
    public IwUnifySymmetryPMO(IwAxis2Placement currentSymmetryPlane)
    {
      // The plane is stored and persisted but not read anywhere in this class.
      symmetryPlane = currentSymmetryPlane;
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Executes the command.
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // this is the only important information needed for the undo operation.
      WritePolyBrepToUndoStream(polyBrep);

      return IwModelerErrorCodes.Success;
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Updates the specified poly brep.
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    /// <returns></returns>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Undo operation of this command.
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    /// <returns></returns>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      // Forward pointers are dropped before restoring, since they refer to geometry the restore
      // replaces.
      m_forwardPointers = null;

      return UpdatePolyBrepFromUndoStream(polyBrep);
    }
    #endregion
  }
}
