using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Commands
{
	/// <summary>
	/// The Creation tab's commands, started as their ribbon buttons start them (their routed
	/// commands) in the main window built as App builds it.
	/// </summary>
	[Collection("Main window")]
	public sealed class CreationCommandTests(MainWindowSession app)
	{
		// Volume from the tessellation, as the kernel's tests take it.
		private static double Volume(IwBrep brep)
		{
			brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
				new IwTArray<IwVector3d>());
			return dVolume;
		}

		[Fact]
		public void BoxPanel_ShowsItsSizeFields_AndTypedSizesMakeThatBox()
		{
			double volume = app.Run(() =>
			{
				UIBrepModelingCommands.CreateBoxCommand.Execute(null);
				Dispatcher.UIThread.RunJobs();
				var box = (CreateBrepBoxCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				var panel = (Control)box.AttachedUIComponent;
				// The user types each size into its field and presses Enter.
				foreach (var (name, text) in new[] { ("XLength", "10"), ("YWidth", "20"), ("ZHeight", "30") })
				{
					var field = panel.GetLogicalDescendants().OfType<WpfParsedUnitNumberBox>().Single(f => f.Name == name);
					field.MyTextBox.Focus();
					field.MyTextBox.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = text });
					field.MyTextBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
					Dispatcher.UIThread.RunJobs();
				}
				Global.CommandModeController.ClearCommandStack();
				return Volume(box.GetPrimitiveBrep());
			});

			Assert.Equal(10 * 20 * 30, volume, 6);
		}
	}
}
