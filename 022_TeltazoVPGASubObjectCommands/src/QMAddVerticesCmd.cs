/*
 * A serializable Brep command that builds nothing: executing returns null, undoing changes no
 * model state but reports a geometry change, Copy yields null, and IsGeometricOnly is true.
 */
using Teltazo.VPGAGraphManager;
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Hlr;
using Teltazo.SolidsSharp.Topology;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Define the quadmesh command for the first mesh command
	/// </summary>
	[Serializable]
	public class QMAddVerticesCmd : BrepCommand
	{
		#region Constructors...
		public QMAddVerticesCmd(AbstractExecutive executive) : base(executive)
		{
		}
		#endregion
		#region Methods
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			return null;
		}

		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// No state is restored here, so the Geometry flag is the only effect of an undo.
			return GeomOperationTypes.Geometry;
		}

		/// <summary>
		/// IsGeometricOnly
		/// </summary>
		public override bool IsGeometricOnly => true;
		#endregion
		public override AbstractSubObjectCommand Copy()
		{
			return null;
		}
	}
}
