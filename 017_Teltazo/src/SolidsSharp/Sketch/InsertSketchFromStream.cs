/*
 * Replaces the contents of the executive's sketch with a sketch read from a persisted memory
 * stream. The current sketch is saved to the undo stream before the swap, and the temporary sketch
 * read from the stream is disposed afterwards.
 */
using System;
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch;

[Serializable]
[PersistedContract("psiw.solidsharp.sketch.insertsketchfromstream", 1)]
public class InsertSketchFromStream : AbstractNonInteractiveSketchingCmd
{
    [field: PersistedField(1)] MemoryStream SketchInStream { get; set; }

    public InsertSketchFromStream(SketchExecutive executive) : base(executive)
    {
    }


    public InsertSketchFromStream(SketchExecutive executive, MemoryStream stream) : base(executive)
    {
	SketchInStream = stream;
    }

    #region Overrides of AbstractCommand

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
	IwSketch sk = SketchExec.Sketch;

	//First save and write to the Undo stream	
	WriteSketchToUndoStream(sk);
	
	// Rewinding before the read makes it start at the beginning whatever the stream's last
	// position was. Rewinding again after the read leaves the persisted stream ready for the next
	// execution.
	SketchInStream.Position = 0;
	IwSketch.ReadSketchFromMemoryStream(SketchInStream, out IwSketch tmpSk);
	SketchInStream.Position = 0;


	SketchExec.Sketch.SwapSubObjects(tmpSk, false);	
	tmpSk.Dispose();
	return new GeomCommandExecutionResult(GeomOperationTypes.Geometry);

    }

    #endregion
}
