/*
 * Builds a solid by extruding the curves of a single input sketch along ExtrudeDirection, with a
 * distance, a drafting angle and optional end caps. ExtrudeDistance, CapEnds and DraftingAngle are
 * stored through SetValue and GetValue under their own names. Evaluate calls Update, which
 * disposes the current brep and calls ExecuteInternal to rebuild it, then notifies the mesh.
 * ExecuteInternal creates the output object on its first run and afterwards reuses it with a fresh
 * brep. SkipUpdates and ResumeUpdates toggle a flag that makes Update do nothing.
 */
using Teltazo.BrepModeler;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;
using System;
using System.Linq;

namespace Teltazo.CoreBrep
{
	using Teltazo.VPGATopLevelObjects;
	using Teltazo.VPGASubObjectCommands;

	[Serializable]
	public class ExtrudeSketchCmd : AbstractBrepFromConversion
	{
		/// <summary>
		/// Not serialized, so a deserialized command starts with updates enabled; while it is true,
		/// Update returns without rebuilding.
		/// </summary>
		[NonSerialized]
		private bool m_skipUpdate = false;

		private IwExtrudeSketchNMO m_extrudeSketchOperation = null;

		[ParamAttribute]
		public double ExtrudeDistance
		{
			set { SetValue("ExtrudeDistance", value); }
			get { return GetValue<double>("ExtrudeDistance"); }
		}

		[ParamAttribute]
		public bool CapEnds
		{
			set { SetValue("CapEnds", value); }
			get { return GetValue<Boolean>("CapEnds"); }
		}

		[ParamAttribute]
		public double DraftingAngle
		{
			set { SetValue("DraftingAngle", value); }
			get { return GetValue<double>("DraftingAngle"); }
		}

		public void SkipUpdates()
		{
			m_skipUpdate = true;
		}

		/// <summary>
		/// This only clears the flag; the geometry is rebuilt on the next Evaluate or Update call.
		/// </summary>
		public void ResumeUpdates()
		{
			m_skipUpdate = false;
		}

		public override string GetName()
		{
			return "ExtrudeSketch";
		}

		/// <summary>
		/// A plain property that is not stored through SetValue; it is passed unchanged as the
		/// extrusion direction.
		/// </summary>
		public IwVector3d ExtrudeDirection { set; get; }

		public override void Evaluate()
		{
			Update();
		}

		public void Update()
		{
			if (m_skipUpdate)
			{
				return;
			}

			// The old brep is disposed and cleared before ExecuteInternal runs, so a rebuild never
			// works on leftover geometry.
			BrepExecutive thisExec = ResultingBrepObject.BrepExec;

			if (thisExec != null)
			{
				if (ResultingBrepObject.BrepExec.Brep != null)
				{
					ResultingBrepObject.BrepExec.Brep.Dispose();
					ResultingBrepObject.BrepExec.Brep = null;
				}

				//Function execution
				ExecuteInternal();

				//The tessellation needs to be affected as well
				thisExec.OnMeshModified(GeomOperationTypes.GeomModification);
			}

		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// On the first run, the output object is created, placed like the input sketch, and
			// registered as output. Without a single sketch input, it fails before anything is
			// created. Later runs only swap in an empty brep.
			if (ResultingBrepObject == null)
			{
				IwBrep brep = new IwBrep();
				VPGASketchObject inputSketch = GetSingleSketchInput();
				if (inputSketch == null)
				{
					return new GeomCommandExecutionResult(
						GeomOperationTypes.BadInputData
						| GeomOperationTypes.ExecutionFailed);
				}
                ResultingBrepObject = new VPGABrepObject(Global.OpenContext.GraphicObjContainer, brep);
				ResultingBrepObject.NodePlacement = inputSketch.NodePlacement;
				ResultingBrepObject.ObjectColor = Global.PlatformSettings.BrepDefaultColor;
				ResultingBrepObject.IsVisible = true;
				AddOutput(ResultingBrepObject);
			}
			else
			{
				ResultingBrepObject.BrepExec.Brep = new IwBrep();
			}

			IwSketch sketch = GetSingleSketchInput().Sketch;
			IwBrep skeBrep = ResultingBrepObject.BrepExec.Brep;

			//Calculate a tolerance from the size of the sketch
			IwExtent3d extent = new IwExtent3d();
			sketch.CalculateBoundingBox(ref extent);
			// The tolerance scales with the sketch size: a bounding-box diagonal of 100 gives
			// 1E-06 * 100 = 1E-04.
			skeBrep.SetTolerance(1E-06 * extent.DiagonalVector.Length());

			m_extrudeSketchOperation =
				new IwExtrudeSketchNMO(sketch.GetCurves(), 
					ExtrudeDirection, ExtrudeDistance, DraftingAngle, CapEnds);

			m_extrudeSketchOperation.ExecuteCommand(skeBrep);
			skeBrep.PopulateIDMappers();
			return new GeomCommandExecutionResult(GeomOperationTypes.GeomModification);
		}
	}
}
