using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Internal;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGATopLevelObjects
{
		/// <summary>
		/// Base for Brep commands that can be toggled between live placement and committed state;
		/// the toggle moves the part's rollback marker around this command.
		/// </summary>
		[Serializable]
		[PersistedContract("psiw.vpgatoplevelobjects.abstractinteractivebrepcommand", 1)]
		public abstract class AbstractInteractiveBrepCommand : AbstractTopLevelBrepCommand
		{
				[field: PersistedField(1)]
				public bool InDyanmicMode     // interactive extrude, sweep, etc
				{
						get;
						set;
				}

				[PersistedField(2)] protected bool m_dynamicPlacementMode = true;

				public AbstractInteractiveBrepCommand(GraphNode parent) : base(parent)
				{
				}

				public AbstractInteractiveBrepCommand(GraphNode parent, AbsGeometricObject baseObject) : base(parent)
				{
						AddInput(baseObject);
				}

				public virtual IwBrep GetDynamicBrepInLocalSpace()
				{
						return null;
				}

				/// <summary>
				/// The operand's brep after its own mirror and fillet steps, still in the command's local
				/// space; null when the command builds none.
				/// </summary>
				public virtual IwBrep GetBrepAfterMirrorAndFIlletInLocalSpace()
				{
						return null;
				}

				/// <summary>
				/// Takes the local-space operand to world space; commands built in world space keep the identity.
				/// </summary>
				public virtual IwMatrix BooleanOperandToWorldTransform => AssemblyTransforms.Identity;

				/// <summary>
				/// The name the boolean result is given after this operation.
				/// </summary>
				public virtual string BooleanResultOperationName => GetType().Name;

				/// <summary>
				/// Toggling moves the rollback command: before this command while placing live,
				/// after it once placement ends. Setting the same value again does nothing, so the
				/// marker is never moved twice.
				/// </summary>
				public virtual bool DynamicPlacementMode
				{
						get
						{
								return m_dynamicPlacementMode;
						}
						set
						{
								if (m_dynamicPlacementMode == value) return;
								m_dynamicPlacementMode = value;

								if (value == false)
								{
										Global.DynamicModeActive = false;
										if (OwningPart != null)
										{
												// The rollback command is removed before being
												// reinserted, so the part only ever holds it once.
												var tmpRollbackCommand = OwningPart.EnsureRollbackForEditing();
												OwningPart.RemoveChild(tmpRollbackCommand);
												OwningPart.InsertChildAfter(tmpRollbackCommand, this);

												GlobalCore.UICallback.RefreshObjectViewer();
										}
								}

								if (value)
								{
										Global.DynamicModeActive = true;
										if (OwningPart != null)
										{
												var tmpRollbackCommand = OwningPart.EnsureRollbackForEditing();
												OwningPart.RemoveChild(tmpRollbackCommand);
												OwningPart.InsertChildBefore(tmpRollbackCommand, this);

												GlobalCore.UICallback.RefreshObjectViewer();
										}
								}
						}
				}

				/// <summary>
				/// Re-executes only when inputs are invalid and updates are not disabled, then
				/// marks inputs valid so the next Evaluate is a no-op.
				/// </summary>
				public override void UpdateCommandIfInvalid()
				{
						if(!IsValid(ValidationTypes.Geometry))
								if(DisableCommandUpdateMethod == false)
								{
										// Execute is used so the internal saves and restores run;
										// Validate comes after it so a failed run does not leave
										// inputs marked valid first.
										PublicExecuteInternal(); // we need to use the execute so we have the internal saves and restores
										Validate(ValidationTypes.Geometry);
								}
				}

				public override void Evaluate()
				{
						UpdateCommandIfInvalid();
				}


		}
}
