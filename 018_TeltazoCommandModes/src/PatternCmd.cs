/*
 * Base class for persisted pattern commands on a brep. The constructor that takes a brep registers
 * it as the named input BrepToPattern and makes sure an external selection list exists. SetPreview
 * swaps visibility between the original operand and the resulting brep, and RollForward keeps the
 * visibility of reference geometry unchanged across the base roll-forward.
 */
using System.Linq;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.CommandModes
{
	[PersistedContract("psiw.commandmodes.patterncmd", 1)]
	public abstract class PatternCmd : AbstractTopLevelBrepCommand
	{
		#region Public Properties

		/// <summary>
		/// In this class the getter is always false and the setter discards the value, so toggling
		/// it has no effect unless a derived class overrides it.
		/// </summary>
		public virtual bool SupressObjectsMode
		{
			get => false;
			set { }
		}

		#endregion

		#region Constructors

		public PatternCmd(PartHistoryContainer parent) : base(parent)
		{
		}

		public PatternCmd(PartHistoryContainer parent, AbsGeometricObject brepObj) : base(parent)
		{
			BrepOperandTools.InitializeResult(this, brepObj, true);

			this.AddNamedInput(brepObj, "BrepToPattern");

			// Creates a list only when none exists yet, so a list set up earlier is kept.
			this.ExternalSelection ??= new ExternalSelectionsList();
		}

		#endregion

		#region Public Methods

		public override void SetPreview(bool previewOn)
		{
			if (this.OriginalBrepOperand != null)
			{
				this.OriginalBrepOperand.IsNodeVisible = !previewOn;
			}

			if (this.ResultingPartBrep != null)
			{
				this.ResultingPartBrep.IsNodeVisible = previewOn;
			}

			// The command node itself stays visible whether the preview is on or off.
			this.IsNodeVisible = true;

			GlobalCore.UICallback.RefreshObjectViewer();
		}

		public override void RollForward()
		{
			// Rolling forward can change the visibility of the reference
			// geometry, so its visibility state is restored afterwards.

			var referenceGeometrieVisibilityStates =
				GetNamedInputs("ReferenceGeometry")
				.OfType<AbsGeometricObject>()
				.Where(input => input != this.OriginalBrepOperand)
				.Select(input => (input, input.IsNodeVisible))
				.ToArray();

			base.RollForward();

			foreach (var visibilityState in referenceGeometrieVisibilityStates)
			{
				visibilityState.Item1.IsNodeVisible = visibilityState.Item2;
			}
		}

		#endregion

	}



}
