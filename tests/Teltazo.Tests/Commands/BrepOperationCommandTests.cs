using System.Linq;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Commands
{
	/// <summary>
	/// The brep operations of the ribbon in the main window (MainWindowSession): each is started by
	/// its button on the selected bodies and accepted, as End Editing accepts a top-level mode. The
	/// bodies are made in the kernel and added to a new document as the program's import adds a
	/// brep it has read (PlatformContext.AddBrep), in a new document.
	/// </summary>
	[Collection("Main window")]
	public class BrepOperationCommandTests(MainWindowSession app)
	{
		// A 10 x 10 x h box standing at height z, less the faces the test picks (by their corners'
		// heights), in the document's scene.
		private static VPGARealBrepObject OpenBox(double z, double h, System.Func<double, double, bool> removed)
		{
			IwBrep box = new IwBrep();
			box.SetTolerance(1e-4, false);
			new IwPrimitiveCreation(box.InfiniteRegion).CreateBox(10, 10, h, new IwAxis2Placement(new IwVector3d(0, 0, z)));
			var faces = new IwTArray<IwFace>();
			foreach (IwFace face in box.GetFaces())
			{
				var corners = new IwTArray<IwVertex>();
				face.GetVertices(corners);
				if (removed(corners.Min(v => v.Point.z), corners.Max(v => v.Point.z)))
					faces.Add(face);
			}
			box.EditingEnabled = true;
			box.DeleteFacesAndSurroundingWireEdgesVertices(faces, false, true);
			box.IDMappersGenerateUniqueIDs();
			return Global.OpenContext.AddBrep(box, new DisplayParameters { m_angleTolDeg = 25, m_chordHeightPercent = 0.005 }, null);
		}

		private static double Volume(IwBrep brep)
		{
			brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
				new IwTArray<IwVector3d>());
			return dVolume;
		}

		[Fact]
		public void TrimAndSewOfTwoOverlappingOpenBoxes_IsOneClosedSolid()
		{
			var (faces, closed, volume) = app.RunInNewDocument(() =>
			{
				// A box open at its top (z 0..10) and one open at its bottom (z 5..15): their walls
				// lie on each other from 5 to 10, the overlap the trim takes away.
				VPGARealBrepObject lower = OpenBox(0, 10, (low, high) => low > 9.99);
				VPGARealBrepObject upper = OpenBox(5, 10, (low, high) => high < 5.01);
				Global.OpenContext.ObjectExec.Select(lower, SelectAction.ClearSelectionListFirst);
				Global.OpenContext.ObjectExec.Select(upper, SelectAction.AddToSelectionList);
				UIBrepModelingCommands.BrepTrimAndSewCommand.Execute(null);
				var mode = (TrimAndSewCmdMode)Global.CommandModeController.CurrentCommandMode;
				BrepTrimAndSewCmd command = mode.BrepTrimAndSew;
				mode.AcceptAndPopCommandMode();
				IwBrep sewn = command.ResultingPartBrep.Brep;
				return (sewn.GetFaces().Size, sewn.IsManifoldSolid(), Volume(sewn));
			});

			// The four lower walls, the four upper ones, the bottom and the top.
			Assert.Equal(10, faces);
			Assert.True(closed);
			Assert.Equal(1500.0, volume, 6);
		}

		[Fact]
		public void DeleteFacesOfABox_LeavesItsOtherFiveFaces()
		{
			int faces = app.RunInNewDocument(() =>
			{
				VPGARealBrepObject box = OpenBox(0, 10, (low, high) => false);
				Global.OpenContext.ObjectExec.Select(box, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.BrepDeleteFacesCommand.Execute(null);
				var mode = (DeleteFacesOfBrepCmdMode)Global.CommandModeController.CurrentCommandMode;
				DeleteFacesOfBrepCmd command = mode.DeleteCommand;
				// The face the user clicks on the preview, as the mode hands it on.
				command.AddFacesToDelete(new[] { command.ResultingPartBrep.Brep.GetFaces()[0] });
				mode.AcceptAndPopCommandMode();
				return command.ResultingPartBrep.Brep.GetFaces().Size;
			});

			Assert.Equal(5, faces);
		}

		[Fact]
		public void ThickenOfASheet_KeepsTheSheetAndItsOffsetByTheDistance()
		{
			var (kept, heights) = app.RunInNewDocument(() =>
			{
				// A 10 x 10 sheet at z = 0: the bottom face of a flat box.
				VPGARealBrepObject sheet = OpenBox(0, 1, (low, high) => high > 0.5);
				Global.OpenContext.ObjectExec.Select(sheet, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.BrepThickenCommand.Execute(null);
				var mode = (BrepThickenCmdMode)Global.CommandModeController.CurrentCommandMode;
				BrepThickenCmd command = mode.BrepCommand;
				// Thicken Distance 1 by default.
				mode.AcceptAndPopCommandMode();
				// The height of each face's surface at the middle of its domain.
				double[] middles = command.IsDisposed ? new double[0] : command.ResultingPartBrep.Brep.GetFaces().Select(face =>
				{
					face.Surface.EvaluatePoint(face.Surface.NaturalUVDomain.Evaluate(0.5, 0.5), out IwVector3d middle);
					return System.Math.Round(middle.z, 6);
				}).ToArray();
				return (!command.IsDisposed, middles);
			});

			// Accepted with a result: the sheet, and the sheet offset by 1 to its other side.
			Assert.True(kept);
			Assert.Contains(0.0, heights);
			Assert.Contains(1.0, heights);
		}
	}
}
