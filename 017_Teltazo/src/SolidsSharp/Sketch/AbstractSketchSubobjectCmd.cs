/*
 * Gives sketch sub-object commands a snapshot-based undo. WriteSketchToUndoStream copies the
 * executive's current selection and serializes the whole sketch into a rewound MemoryStream.
 * UpdateSketchFromUndoStream reads that stream back into the same sketch and puts the saved
 * selection back. A command must take the snapshot before it edits the sketch. Taking a snapshot
 * is skipped when UndoDisabled is true, and restoring is skipped when no stream exists.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System.IO;

namespace Teltazo.SolidsSharp.Sketch
{
  [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.abstractsketchsubobjectcmd", 1)]
  public abstract class AbstractSketchSubObjectCmd : Teltazo.SubCommands.AbstractSubObjectCommand
  {
    [field: Core.Persistence.PersistedFieldAttribute(1)]
    public bool UndoDisabled { get; set; }

    [field: Core.Persistence.PersistedFieldAttribute(2)]
    protected internal MemoryStream UndoMemStream { get; set; }

    public Teltazo.SubCommands.SketchExecutive SketchExec
    {
      get
      {
        // The as-cast yields null when the executive passed to the base is not a SketchExecutive.
        return (AbsExec as Teltazo.SubCommands.SketchExecutive);
      }
    }

    [PersistedFieldAttribute(3)]
    public Teltazo.SubCommands.AbstractTopologySelection savedSel;

    public AbstractSketchSubObjectCmd(Teltazo.SubCommands.SketchExecutive executive)
      : base(executive)
    {
    }
    public IwModelerErrorCodes WriteSketchToUndoStream(IwSketch sketch)
    {
      if (UndoDisabled == false)
      {
        // Cleared first, so a selection saved by an earlier snapshot is not restored when nothing
        // is selected now.
        savedSel = null;
        if(SketchExec.CurrentSelection != null)
        {
          savedSel = SketchExec.CurrentSelection.Copy();
        }

        var finalStream = new MemoryStream();
        IwSketch.WriteSketchToMemoryStream(sketch, finalStream);
        finalStream.Flush();
        finalStream.Position = 0;
        UndoMemStream = finalStream;
      }

      return IwModelerErrorCodes.Success;
    }

    public IwModelerErrorCodes UpdateSketchFromUndoStream(IwSketch sketch)
    {
      if (UndoMemStream != null)
      {
        // The position is reset before each read, so the same snapshot can be read again.
        UndoMemStream.Position = 0;
        IwSketch.ReadIntoSketchFromMemoryStream(sketch, UndoMemStream);
        SketchExec.CurrentSelection = savedSel;
        // Cleared after use, so a second restore from the same stream sets the current selection
        // to null.
        savedSel = null;
      }
      return IwModelerErrorCodes.Success;
    }
  }
}
