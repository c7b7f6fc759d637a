using System.Collections.ObjectModel;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// The commands whose bodies a B-rep command's post-creation boolean works on besides its
	/// captured target, picked in the viewport or taken from the selection the command started
	/// with. They are held as the command's "BooleanTarget" inputs, so they are saved with it;
	/// Items mirrors them for the command's selection list.
	/// </summary>
	public class BooleanTargetSelection
	{
		private readonly AbstractTopLevelBrepCommand m_command;

		public BooleanTargetSelection(AbstractTopLevelBrepCommand command)
		{
			m_command = command;
			Refresh();
		}

		public ObservableCollection<AbstractTopLevelCommand> Items { get; } = new ObservableCollection<AbstractTopLevelCommand>();

		/// <summary>
		/// Adds, toggles or replaces with the command that made the picked body; a pick that is no
		/// usable B-rep body, or the command itself, changes nothing.
		/// </summary>
		public void Select(GraphNode node, SelectAction action)
		{
			AbstractTopLevelCommand target = TargetCommand(node, m_command);
			if (target is null)
				return;
			var targets = m_command.SelectedBooleanTargets;
			if (action == SelectAction.ClearSelectionListFirst)
				targets.Clear();
			if (targets.Contains(target))
			{
				if (action == SelectAction.ToggleSelection)
					targets.RemoveElement(target);
			}
			else
			{
				targets.Add(target);
			}
			m_command.SetBooleanTargets(targets);
		}

		/// <summary>
		/// The commands that made the B-rep bodies among the nodes, each once, leaving out
		/// <paramref name="exclude"/>.
		/// </summary>
		public static IwTArray<AbstractTopLevelCommand> Expand(IwTArray<GraphNode> nodes, AbstractTopLevelBrepCommand exclude)
		{
			var targets = new IwTArray<AbstractTopLevelCommand>();
			foreach (GraphNode node in nodes)
			{
				AbstractTopLevelCommand target = TargetCommand(node, exclude);
				if (target is not null)
					targets.AddUnique(target);
			}
			return targets;
		}

		internal void Refresh()
		{
			Items.Clear();
			foreach (AbstractTopLevelCommand target in m_command.SelectedBooleanTargets)
				Items.Add(target);
		}

		static AbstractTopLevelCommand TargetCommand(GraphNode node, AbstractTopLevelCommand exclude)
		{
			var body = node as AbsGeometricObject;
			var brep = body?.BrepDefinition();
			if (brep?.Brep is null || brep is VPGAConstructionPlane or VPGATemporaryBrepObject or VPGAGraphicalBrepObject)
				return null;
			var command = body.Parent as AbstractTopLevelCommand;
			return ReferenceEquals(command, exclude) ? null : command;
		}
	}
}
