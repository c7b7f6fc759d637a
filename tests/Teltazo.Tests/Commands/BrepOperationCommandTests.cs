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
		// An x by y (10 x 10 unless given) by h box standing at height z, less the faces the test
		// picks (by their corners' heights), in the document's scene.
		private static VPGARealBrepObject OpenBox(double z, double h, System.Func<double, double, bool> removed, double x = 10, double y = 10)
		{
			IwBrep box = new IwBrep();
			box.SetTolerance(1e-4, false);
			new IwPrimitiveCreation(box.InfiniteRegion).CreateBox(x, y, h, new IwAxis2Placement(new IwVector3d(0, 0, z)));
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

		// A 10 x 10 x 10 box made by its command in the document's part, selected.
		private static VPGABrepObject SelectedCommandBox()
		{
			var box = new CreateBrepBoxCmd(Global.OpenContext.ActivePart)
			{
				XLength = new Distance(10), YWidth = new Distance(10), ZHeight = new Distance(10),
				DynamicPlacementMode = false, PostCreationOperation = IwPostCreationOperation.NoOperations
			};
			box.PublicExecuteInternal();
			Global.OpenContext.ObjectExec.Select(box.GeometryObject, SelectAction.ClearSelectionListFirst);
			return (VPGABrepObject)box.GeometryObject;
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
		public void ShellOfABoxOpenAtItsTop_IsTheBoxLessItsInnerBox()
		{
			var (faces, closed, volume) = app.RunInNewDocument(() =>
			{
				// A closed 2 x 3 x 4 box whose top face is picked as the face to open.
				VPGARealBrepObject box = OpenBox(0, 4, (low, high) => false, 2, 3);
				Global.OpenContext.ObjectExec.Select(box, SelectAction.ClearSelectionListFirst);
				IwFace top = box.Brep.GetFaces().First(face => face.GetVertices().All(v => v.Point.z > 3.99));
				var faceSelection = box.AbsExecutive.CreateSelection(TopologyType.Face);
				faceSelection.Add(top.UniqueId, null);
				box.AbsExecutive.CurrentSelection = faceSelection;
				UIBrepModelingCommands.BrepShellCommand.Execute(null);
				var mode = (BrepShellCmdMode)Global.CommandModeController.CurrentCommandMode;
				BrepShellCmd command = mode.BrepCommand;
				command.ShellDistance = new Distance(DistanceUnits.Relative, 0.25);
				mode.AcceptAndPopCommandMode();
				IwBrep shell = command.ResultingPartBrep.Brep;
				return (shell.GetFaces().Size, shell.IsManifoldSolid(), Volume(shell));
			});

			// The five outer faces, the five inner ones 0.25 inside them and the four rims.
			Assert.Equal(14, faces);
			Assert.True(closed);
			Assert.Equal(2 * 3 * 4 - 1.5 * 2.5 * 3.75, volume, 6);
		}

		[Fact]
		public void ShellOfACylinderOpenAtItsTop_IsTheCylinderLessItsInnerCylinder()
		{
			var (closed, volume, meshVolume) = app.RunInNewDocument(() =>
			{
				// A cylinder r 5 h 10 placed by the Creation tab's button, its top face picked,
				// shelled 1 thick.
				Teltazo.Tests.Documents.DocumentFileWindowTests.Place<CreateBrepCylinderCmd>(UIBrepModelingCommands.CreateCylinderCommand, cylinder =>
				{
					cylinder.Radius = new Distance(5); cylinder.Height = new Distance(10);
				});
				VPGARealBrepObject body = Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Last();
				Global.OpenContext.ObjectExec.Select(body, SelectAction.ClearSelectionListFirst);
				IwFace top = body.Brep.GetFaces().OrderBy(face => -face.GetVertices().Min(v => v.Point.z)).First();
				var faceSelection = body.AbsExecutive.CreateSelection(TopologyType.Face);
				faceSelection.Add(top.UniqueId, null);
				body.AbsExecutive.CurrentSelection = faceSelection;
				UIBrepModelingCommands.BrepShellCommand.Execute(null);
				var mode = (BrepShellCmdMode)Global.CommandModeController.CurrentCommandMode;
				BrepShellCmd command = mode.BrepCommand;
				command.ShellDistance = new Distance(DistanceUnits.Relative, 1);
				mode.AcceptAndPopCommandMode();
				IwBrep shell = command.ResultingPartBrep.Brep;
				shell.ComputePreciseProperties(0.001, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
					out double _, out double dVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
				return (shell.IsManifoldSolid(), dVolume, Volume(shell));
			});

			// The cylinder less the inner cylinder r 4 h 9 open at its top, precise and tessellated.
			Assert.True(closed);
			Assert.Equal(System.Math.PI * (25 * 10 - 16 * 9), volume, 0.1);
			Assert.Equal(System.Math.PI * (25 * 10 - 16 * 9), meshVolume, 0.1);
		}

		// A cylinder r 5 h 10 placed by the Creation tab's button and selected, the face that comes
		// first by order (of its vertices' heights) picked, shelled by Brep Editing's Shell of the
		// given thickness and accepted.
		private static (VPGARealBrepObject, BrepShellCmd) ShelledCylinder(System.Func<IwFace, double> order, double thickness)
		{
			Teltazo.Tests.Documents.DocumentFileWindowTests.Place<CreateBrepCylinderCmd>(UIBrepModelingCommands.CreateCylinderCommand, cylinder =>
			{
				cylinder.Radius = new Distance(5); cylinder.Height = new Distance(10);
			});
			VPGARealBrepObject body = Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Last();
			Global.OpenContext.ObjectExec.Select(body, SelectAction.ClearSelectionListFirst);
			var faceSelection = body.AbsExecutive.CreateSelection(TopologyType.Face);
			faceSelection.Add(body.Brep.GetFaces().OrderBy(order).First().UniqueId, null);
			body.AbsExecutive.CurrentSelection = faceSelection;
			UIBrepModelingCommands.BrepShellCommand.Execute(null);
			var mode = (BrepShellCmdMode)Global.CommandModeController.CurrentCommandMode;
			BrepShellCmd command = mode.BrepCommand;
			command.ShellDistance = new Distance(DistanceUnits.Relative, thickness);
			mode.AcceptAndPopCommandMode();
			return (body, command);
		}

		[Fact]
		public void ShellOfACylinderOpenAtItsBottom_IsTheCylinderLessItsInnerCylinder()
		{
			var (closed, volume) = app.RunInNewDocument(() =>
			{
				// The bottom face picked, 1 thick.
				IwBrep shell = ShelledCylinder(face => face.GetVertices().Max(v => v.Point.z), 1).Item2.ResultingPartBrep.Brep;
				shell.ComputePreciseProperties(0.001, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
					out double _, out double dVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
				return (shell.IsManifoldSolid(), dVolume);
			});

			// The cylinder less the inner cylinder r 4 h 9 open at its bottom.
			Assert.True(closed);
			Assert.Equal(System.Math.PI * (25 * 10 - 16 * 9), volume, 0.1);
		}

		[Fact]
		public void ShellThatFails_LeavesTheBox()
		{
			var (visible, faces, disposed) = app.RunInNewDocument(() =>
			{
				// The 10 x 10 x 10 box, its top face picked, shelled 5 thick: the inner box has no
				// width left, the shell fails and leaves no result.
				VPGABrepObject box = SelectedCommandBox();
				IwFace top = box.Brep.GetFaces().OrderBy(face => -face.GetVertices().Min(v => v.Point.z)).First();
				var faceSelection = box.AbsExecutive.CreateSelection(TopologyType.Face);
				faceSelection.Add(top.UniqueId, null);
				box.AbsExecutive.CurrentSelection = faceSelection;
				UIBrepModelingCommands.BrepShellCommand.Execute(null);
				var mode = (BrepShellCmdMode)Global.CommandModeController.CurrentCommandMode;
				BrepShellCmd command = mode.BrepCommand;
				command.ShellDistance = new Distance(DistanceUnits.Relative, 5);
				mode.AcceptAndPopCommandMode();
				return (box.IsNodeVisible, box.Brep.GetFaces().Size, command.IsDisposed);
			});

			// Accept discards the new command: the box is shown again with its six faces.
			Assert.Equal((true, 6, true), (visible, faces, disposed));
		}

		[Fact]
		public void ShellThickerThanTheCylindersRadius_LeavesTheCylinder()
		{
			var (visible, faces, disposed) = app.RunInNewDocument(() =>
			{
				// The top face picked, 6 thick: the inner wall would have a radius of 5 - 6 < 0.
				var (body, command) = ShelledCylinder(face => -face.GetVertices().Min(v => v.Point.z), 6);
				return (body.IsNodeVisible, body.Brep.GetFaces().Size, command.IsDisposed);
			});

			// Accept discards the new command: the cylinder is shown again with its three faces.
			Assert.Equal((true, 3, true), (visible, faces, disposed));
		}

		[Fact]
		public void BrepToMeshAndToSubDOfACommandBox_EachTakeTheBox()
		{
			bool[] taken = app.RunInNewDocument(() => new[] { UIBrepModelingCommands.BrepToMeshCommand, UIBrepModelingCommands.BrepToSubDCommand }
				.Select(button =>
				{
					VPGABrepObject box = SelectedCommandBox();
					button.Execute(null);
					var mode = (AbstractConversionCommandMode)Global.CommandModeController.CurrentCommandMode;
					bool boxIsInput = mode.CurrentTopLevelCommand.GetInputGeometryObjects().Contains(box);
					// Accept makes no object here: the OBJ round trip's line formats are hidden
					// strings, so the mesh read back is empty.
					mode.CancelAndPopCommandMode();
					return boxIsInput;
				}).ToArray());

			Assert.Equal(new[] { true, true }, taken);
		}

		[Fact]
		public void LinearPatternOfABox_ThreeCopiesAlongAnEdgeAreThreeBoxes()
		{
			var (boxes, faces, volume) = app.RunInNewDocument(() =>
			{
				SelectedCommandBox();
				UIBrepModelingCommands.LinearPatternCommand.Execute(null);
				var mode = (LinearPatternCmdMode)Global.CommandModeController.CurrentCommandMode;
				LinearPatternCmd command = mode.LinearPattern;
				command.CountDirection1 = 3;
				command.DistanceAxis1 = new Distance(15);
				// The axis: an edge along x of the preview, pressed on and released.
				VPGABrepObject preview = command.ResultingPartBrep;
				Global.HitUnderMouse = new SelectionHit
				{
					hitNode = preview,
					hitSubObject = preview.Brep.GetEdges().First(edge => System.Math.Abs(edge.StartVertex.Point.x - edge.EndVertex.Point.x) > 9)
				};
				mode.MouseDown(null, new IwMouseData(0, 0) { LeftButton = true });
				mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				Global.HitUnderMouse = null;
				mode.AcceptAndPopCommandMode();
				IwBrep brep = command.ResultingPartBrep.Brep;
				// The regions other than the infinite one.
				return (brep.GetRegions().Size - 1, brep.GetFaces().Size, Volume(brep));
			});

			Assert.Equal((3, 18), (boxes, faces));
			Assert.Equal(3000.0, volume, 6);
		}

		[Fact]
		public void LinearPatternOfOverlappingCopiesInOneRow_IsUnitedIntoOneBody()
		{
			double volume = app.RunInNewDocument(() =>
			{
				SelectedCommandBox();
				UIBrepModelingCommands.LinearPatternCommand.Execute(null);
				var mode = (LinearPatternCmdMode)Global.CommandModeController.CurrentCommandMode;
				LinearPatternCmd command = mode.LinearPattern;
				command.ObjectsMayIntersect = true;
				command.CountDirection1 = 1;
				command.CountDirection2 = 3;
				command.DistanceAxis2 = new Distance(5);
				VPGABrepObject preview = command.ResultingPartBrep;
				Global.HitUnderMouse = new SelectionHit
				{
					hitNode = preview,
					hitSubObject = preview.Brep.GetEdges().First(edge => System.Math.Abs(edge.StartVertex.Point.x - edge.EndVertex.Point.x) > 9)
				};
				mode.MouseDown(null, new IwMouseData(0, 0) { LeftButton = true });
				mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				Global.HitUnderMouse = null;
				mode.AcceptAndPopCommandMode();
				return Volume(command.ResultingPartBrep.Brep);
			});

			// Three 10-wide boxes 5 apart overlap; their union is 20 long, not the 3000 of three
			// boxes counted apart.
			Assert.Equal(2000.0, volume, 6);
		}

		[Fact]
		public void LinearPatternWithOPressed_UnitesItsOverlappingCopies()
		{
			double volume = app.RunInNewDocument(() =>
			{
				SelectedCommandBox();
				UIBrepModelingCommands.LinearPatternCommand.Execute(null);
				var mode = (LinearPatternCmdMode)Global.CommandModeController.CurrentCommandMode;
				LinearPatternCmd command = mode.LinearPattern;
				command.CountDirection1 = 1;
				command.CountDirection2 = 3;
				command.DistanceAxis2 = new Distance(5);
				// O, the key the panel gives Objects May Intersect, pressed in the view.
				Global.CommandModeController.KeyDownCMC(null, new Avalonia.Input.KeyEventArgs { Key = Avalonia.Input.Key.O });
				VPGABrepObject preview = command.ResultingPartBrep;
				Global.HitUnderMouse = new SelectionHit
				{
					hitNode = preview,
					hitSubObject = preview.Brep.GetEdges().First(edge => System.Math.Abs(edge.StartVertex.Point.x - edge.EndVertex.Point.x) > 9)
				};
				mode.MouseDown(null, new IwMouseData(0, 0) { LeftButton = true });
				mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				Global.HitUnderMouse = null;
				mode.AcceptAndPopCommandMode();
				return Volume(command.ResultingPartBrep.Brep);
			});

			// The three copies, 5 apart along one row, united: one body 20 long.
			Assert.Equal(2000.0, volume, 6);
		}

		[Fact]
		public void CopyPartWithABoxSelected_LeavesThePartsOneBox()
		{
			int boxes = app.RunInNewDocument(() =>
			{
				// The box selected, not a part, then Copy Part.
				SelectedCommandBox();
				UIPartHistoryCommands.CopyPartCommand.Execute(null);
				return Global.OpenContext.ActivePart.GetChildren().OfType<CreateBrepBoxCmd>().Count();
			});

			Assert.Equal(1, boxes);
		}

		[Fact]
		public void PowerShellWithNoFacePicked_LeavesTheBox()
		{
			var (visible, faces, disposed) = app.RunInNewDocument(() =>
			{
				VPGABrepObject box = SelectedCommandBox();
				UIBrepModelingCommands.PowerShellCommand.Execute(null);
				var mode = (PowerShellCmdMode)Global.CommandModeController.CurrentCommandMode;
				PowerShellCmd command = mode.BrepCommand;
				mode.AcceptAndPopCommandMode();
				return (box.IsNodeVisible, box.Brep.GetFaces().Size, command.IsDisposed);
			});

			Assert.Equal((true, 6, true), (visible, faces, disposed));
		}

		[Fact]
		public void CutThroughAllOfARectangleOnABoxsBottomFace_CutsThroughTheBox()
		{
			var (closed, volume) = app.RunInNewDocument(() =>
			{
				// The box stands on the construction plane, centred on its origin; the 3 x 3
				// rectangle lies on the box's bottom face, and both are selected.
				SelectedCommandBox();
				CreationCommandTests.SelectedRectangleSketch(3, 3, selection: SelectAction.AddToSelectionList);
				UIBrepModelingCommands.ExtrudeCutCommand.Execute(null);
				var mode = (VPGAExtrudeCutCmdMode)Global.CommandModeController.CurrentCommandMode;
				ExtrudeCutCmd command = mode.ExtrudeCutCommand;
				// Cut Through All is the panel's default.
				mode.AcceptAndPopCommandMode();
				IwBrep brep = command.GetSingleChild<VPGABrepObject>().Brep;
				return (brep.IsManifoldSolid(), Volume(brep));
			});

			Assert.True(closed);
			Assert.Equal(1000.0 - 3 * 3 * 10, volume, 6);
		}

		[Fact]
		public void BlindCutOfTheBoxsDepthFromItsBottomFace_CutsThroughTheBox()
		{
			var (closed, volume) = app.RunInNewDocument(() =>
			{
				// As above, but a blind cut 10 deep, flipped into the box: the cut's end faces lie
				// on the box's bottom and top faces.
				SelectedCommandBox();
				CreationCommandTests.SelectedRectangleSketch(3, 3, selection: SelectAction.AddToSelectionList);
				UIBrepModelingCommands.ExtrudeCutCommand.Execute(null);
				var mode = (VPGAExtrudeCutCmdMode)Global.CommandModeController.CurrentCommandMode;
				ExtrudeCutCmd command = mode.ExtrudeCutCommand;
				command.CuttingOption = IwExtrudeCutOption.BlindCut;
				command.CutDepth = new Distance(10);
				command.FlipSide = true;
				mode.AcceptAndPopCommandMode();
				IwBrep brep = command.GetSingleChild<VPGABrepObject>().Brep;
				return (brep.IsManifoldSolid(), Volume(brep));
			});

			Assert.True(closed);
			Assert.Equal(1000.0 - 3 * 3 * 10, volume, 6);
		}

		[Fact]
		public void ThickenOfASheet_IsASolidOfTheSheetTimesTheDistance()
		{
			var (kept, closed, volume) = app.RunInNewDocument(() =>
			{
				// A 10 x 10 sheet at z = 0: the bottom face of a flat box.
				VPGARealBrepObject sheet = OpenBox(0, 1, (low, high) => high > 0.5);
				Global.OpenContext.ObjectExec.Select(sheet, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.BrepThickenCommand.Execute(null);
				var mode = (BrepThickenCmdMode)Global.CommandModeController.CurrentCommandMode;
				BrepThickenCmd command = mode.BrepCommand;
				// Thicken Distance 1 and Thicken Into Solid by default.
				mode.AcceptAndPopCommandMode();
				IwBrep solid = command.IsDisposed ? null : command.ResultingPartBrep.Brep;
				return (solid != null, solid?.IsManifoldSolid() == true, solid == null ? 0.0 : Volume(solid));
			});

			// Accepted with a result: the sheet and its offset by 1 joined by four walls.
			Assert.True(kept);
			Assert.True(closed);
			Assert.Equal(100.0, volume, 6);
		}

		[Fact]
		public void PowerThickenOfASheet_IsASolidAboutOneThick()
		{
			var (kept, closed, volume) = app.RunInNewDocument(() =>
			{
				// A 10 x 10 sheet: the bottom face of a 10 x 10 x 1 box, its other faces deleted.
				VPGARealBrepObject sheet = OpenBox(0, 1, (low, high) => high > 0.5);
				Global.OpenContext.ObjectExec.Select(sheet, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.PowerThickenCommand.Execute(null);
				var mode = (PowerThickenCmdMode)Global.CommandModeController.CurrentCommandMode;
				PowerThickenCmd command = mode.BrepCommand;
				// Distance 1, inward, by default.
				mode.AcceptAndPopCommandMode();
				IwBrep solid = command.IsDisposed ? null : command.ResultingPartBrep.Brep;
				return (solid != null, solid?.IsManifoldSolid() == true, solid == null ? 0.0 : Volume(solid));
			});

			Assert.True(kept);
			Assert.True(closed);
			Assert.InRange(volume, 97.0, 103.0);
		}

		[Fact]
		public void PowerThickenWhoseJobFails_LeavesTheSheet()
		{
			var (visible, faces, disposed) = app.RunInNewDocument(() =>
			{
				VPGARealBrepObject sheet = OpenBox(0, 1, (low, high) => high > 0.5);
				Global.OpenContext.ObjectExec.Select(sheet, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.PowerThickenCommand.Execute(null);
				var mode = (PowerThickenCmdMode)Global.CommandModeController.CurrentCommandMode;
				PowerThickenCmd command = mode.BrepCommand;
				// A distance of 0 leaves the job no offset faces: it throws and writes no result.
				command.ShellDistance = new Distance(DistanceUnits.Relative, 0);
				mode.AcceptAndPopCommandMode();
				return (sheet.IsNodeVisible, sheet.Brep.GetFaces().Size, command.IsDisposed);
			});

			Assert.Equal((true, 1, true), (visible, faces, disposed));
		}

		[Fact]
		public void EditingACutter_KeepsTheRegionsItKeeps()
		{
			var kept = app.RunInNewDocument(() =>
			{
				// A box as the stock and one standing half in it as the cutter, added as a click on
				// it adds it; only the stock outside the cutter is kept.
				VPGARealBrepObject cutter = OpenBox(5, 10, (low, high) => false);
				VPGARealBrepObject stock = OpenBox(0, 10, (low, high) => false);
				Global.OpenContext.ObjectExec.Select(stock, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.BrepCutterCommand.Execute(null);
				var mode = (CutterCmdMode)Global.CommandModeController.CurrentCommandMode;
				BrepCutterCmd command = mode.BrepCutter;
				command.CuttersIds.Add(cutter.UniqueGUID);
				command.AddInput(cutter);
				mode.StockInsideCutter = false;
				mode.AcceptAndPopCommandMode();
				// Opened again for editing, as from the history.
				command.Edit();
				var edit = (CutterCmdMode)Global.CommandModeController.CurrentCommandMode;
				var flags = (command.StockOutsideCutter, command.StockInsideCutter, command.CutterOutsideStock);
				edit.AcceptAndPopCommandMode();
				return flags;
			});

			Assert.Equal((true, false, false), kept);
		}

		[Fact]
		public void EditingAFitOfTwoBoxes_SelectsBothBoxes()
		{
			int selected = app.RunInNewDocument(() =>
			{
				// Two boxes selected and fitted together by Fit Objects To, accepted, then given the
				// mode that edits the command (as Edit makes it): both inputs are selected again.
				VPGABrepObject first = SelectedCommandBox();
				Global.OpenContext.ObjectExec.Select(SelectedCommandBox(), SelectAction.AddToSelectionList);
				Global.OpenContext.ObjectExec.Select(first, SelectAction.AddToSelectionList);
				UIObjectLevelCommands.FitObjectsToRibbonCmd.Execute(null);
				var mode = (FitObjectsCmdMode)Global.CommandModeController.CurrentCommandMode;
				FitObjectsCmd command = mode.FitObjects;
				mode.AcceptAndPopCommandMode();
				var edit = (FitObjectsCmdMode)GlobalCore.UICallback.CreateTLCommandMode(command);
				Global.CommandModeController.PushCommandMode(edit);
				int count = Global.OpenContext.ObjectExec.GetSelectedNodes().Size;
				edit.AcceptAndPopCommandMode();
				return count;
			});

			Assert.Equal(2, selected);
		}

		[Fact]
		public void TransformOfABoxMovedTwentyInX_PutsItsGizmoAtTheMovedBoxsCentre()
		{
			var (expected, gizmo) = app.RunInNewDocument(() =>
			{
				// The 10 x 10 x 10 box's centre from its corners, 20 further in x once moved; X 20
				// typed in Move/Scale/Rotate's panel.
				VPGABrepObject box = SelectedCommandBox();
				IwVector3d[] corners = box.Brep.GetVertices().Select(v => box.NodePlacement.TransformPoint(v.Point)).ToArray();
				var centre = (System.Math.Round((corners.Min(p => p.x) + corners.Max(p => p.x)) / 2 + 20, 6),
					System.Math.Round((corners.Min(p => p.y) + corners.Max(p => p.y)) / 2, 6), System.Math.Round((corners.Min(p => p.z) + corners.Max(p => p.z)) / 2, 6));
				UIObjectLevelCommands.TransformObjectsRibbonCmd.Execute(null);
				var mode = (TransformObjectsCmdMode)Global.CommandModeController.CurrentCommandMode;
				mode.XMove = new Distance(20);
				IwVector3d origin = TransformObjectsCmdMode.TransGizmo.LocalPlacement.Origin;
				mode.AcceptAndPopCommandMode();
				return (centre, (System.Math.Round(origin.x, 6), System.Math.Round(origin.y, 6), System.Math.Round(origin.z, 6)));
			});

			Assert.Equal(expected, gizmo);
		}

		[Fact]
		public void TransformOfTwoBoxesCancelled_LeavesBothBoxesSelected()
		{
			int selected = app.RunInNewDocument(() =>
			{
				// Two boxes selected, Move/Scale/Rotate with X 20 typed, then Cancel.
				VPGABrepObject first = SelectedCommandBox();
				Global.OpenContext.ObjectExec.Select(SelectedCommandBox(), SelectAction.AddToSelectionList);
				Global.OpenContext.ObjectExec.Select(first, SelectAction.AddToSelectionList);
				UIObjectLevelCommands.TransformObjectsRibbonCmd.Execute(null);
				var mode = (TransformObjectsCmdMode)Global.CommandModeController.CurrentCommandMode;
				mode.XMove = new Distance(20);
				mode.CancelAndPopCommandMode();
				return Global.OpenContext.ObjectExec.GetSelectedNodes().Size;
			});

			Assert.Equal(2, selected);
		}

		[Fact]
		public void ShrinkSelectionOfAnEdgeAndTheEdgesAtItsEnds_KeepsThatEdge()
		{
			var (before, after) = app.RunInNewDocument(() =>
			{
				// A top edge of a 10 x 10 x 10 box and the two other edges at each of its ends
				// picked: only that edge has all its neighbours picked.
				VPGARealBrepObject box = OpenBox(0, 10, (low, high) => false);
				Global.OpenContext.ObjectExec.Select(box, SelectAction.ClearSelectionListFirst);
				IwEdge top = box.Brep.GetEdges().First(edge => edge.StartVertex.Point.z > 9.99 && edge.EndVertex.Point.z > 9.99);
				var ends = new[] { top.StartVertex, top.EndVertex };
				var edgeSelection = box.AbsExecutive.CreateSelection(TopologyType.Edge);
				foreach (IwEdge edge in box.Brep.GetEdges().Where(edge => ends.Contains(edge.StartVertex) || ends.Contains(edge.EndVertex)))
					edgeSelection.Add(edge.UniqueId, null);
				box.AbsExecutive.CurrentSelection = edgeSelection;
				int picked = edgeSelection.GetSelectionCount();
				UIObjectLevelCommands.ShrinkSelectionCommand.Execute(null);
				return (picked, ((Teltazo.SubCommands.EdgeSelection)box.AbsExecutive.CurrentSelection).GetSelectedEdges().Select(edge => edge == top).ToArray());
			});

			Assert.Equal(5, before);
			Assert.Equal(new[] { true }, after);
		}
	}
}
