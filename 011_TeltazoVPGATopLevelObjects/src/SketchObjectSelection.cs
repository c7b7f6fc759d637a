/*
 * Builds a sketch selection from the currently selected sketch objects, adding the sketch being
 * edited when there is one.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Graphic object selection list
	/// </summary>
	public class SketchObjectSelection : GraphicObjectSelection
	{
		/// <summary>
		/// Private, so instances come only through Create.
		/// </summary>
		SketchObjectSelection(IwTArray<VPGASketchObject> sketches)
			: base()
		{
		}

		public static SketchObjectSelection Create()
		{
			IwTArray<VPGASketchObject> allSketches = null;

			// Without an object executor, an empty list is used.
			if (Global.OpenContext.ObjectExec == null)
			{
				allSketches = new IwTArray<VPGASketchObject>();
			}
			else
			{
				allSketches = Global.OpenContext.ObjectExec.GetSingleTypeSelection<VPGASketchObject>(false);

				// The edited sketch is appended even when it is not part of the selection.
				VPGASketchObject editSketch = Global.OpenContext.GraphicObjContainer.EditObject as VPGASketchObject;
				if (editSketch != null)
					allSketches.Add(editSketch);
			}

			return new SketchObjectSelection(allSketches);
		}
	}
}
