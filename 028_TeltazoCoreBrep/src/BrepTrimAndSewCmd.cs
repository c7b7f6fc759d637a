using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Global;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalLibrary;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.CoreBrep
{
	/// <summary>
	/// Combines the selected Breps and sews them together.
	/// </summary>
	[Serializable]
	public class BrepTrimAndSewCmd : AbstractTopLevelBrepCommand
	{

		//
		// TrimmedObjectsIds contains the ids of the bodies that the user wants to trim and sew together.
		//
		public IwTArray<int> TrimmedObjectsIds;

		public override string ToString()
		{
			return this.GetName();
		}

		public BrepTrimAndSewCmd(IwTArray<GraphicObject> originalObjects)
			: base(originalObjects, true)
		{
			// Only IDs are stored, so the geometry is looked up again on every execute.
			TrimmedObjectsIds = new IwTArray<int>();
			foreach (GraphicObject obj in originalObjects)
			{
				TrimmedObjectsIds.Add(obj.UniqueId);
			}

			PropertyChanged += new PropertyChangedEventHandler(OnPropertyChange);
		}

		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					TrimmedObjectsIds.Dispose();
				}

				base.Dispose(disposing);
			}
		}

        public override Uri GetURI()
        {
            return new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_TrimNSew_24.png");
        }

        public override void StartEditing()
		{
			base.StartEditing();
		}

		public override void CancelEditing()
		{
			if (AreEditingExistingCommand)
			{
				base.CancelEditing();
			}
		}

		public override void AcceptEditing()
		{
			if (AreEditingExistingCommand)
			{
				base.AcceptEditing();
			}
		}

		/// <summary>
		/// Execute the trim and sew operation on the bodies the user has selected.
		/// </summary>
		/// <returns></returns>
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			try
			{
				IwTArray<IwBrep> breps = new IwTArray<IwBrep>();
				for (int i = 0; i < TrimmedObjectsIds.Size; i++)
				{
					// Each body is fetched as a world-space parametric copy. IDs that do not give
					// a brep are skipped without notice.
					IwBrep currentBrep = GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(TrimmedObjectsIds[i],
						IwSSExec.SubDQuality.Fine, OperationGeometryType.ParametricGeometry) as IwBrep;

					if (currentBrep != null)
					{
						breps.Add(currentBrep);
					}
				}

				IwBrep result = IwBrep.TrimAndSewBreps(breps);

				if (result == null)
				{
					// the trim and sew failed
					// the commands implement an abstract class.  That class has all of the logic for editing.
					// That logic is primarily made up of comparing the results of a the operation to the inputs.
					// The input for many of the commands is a Brep. Trim and Sew inputs multiple Breps instead, 
					// The absence of the input causes some problems when the act of trim and sew fails.  
					// The apply New succeeds in sewing up the new trim and sewed peice the apply commits is 
					// to the MainCmdArray add/attach?. The ApplyInEditingModeStage plays the commands in the CmdArray.
					// The edit related logic discards the new trim and sewed since it is deemed the same as the breps
					// we already have stored.(since the inputs TNSCmd has Faces and Obj Ids as inputs.)  
					// When the apply discards the item neglect to cache the results which hold on too the latter could 
					// be why the data is lost.  Another solution - since discarding is appropriate, which Im sure is an 
					// arduous task, since there many commands with hundred of lines of code, which implement a similar
					// version of abstract class - is to display a message warning the user that they are are about to 
					// invalidate and delete their work.
					GeomCommandExecutionResult res = new GeomCommandExecutionResult(GeomOperationTypes.OPERATION_INVALID);
					return res;
				}
				VPGABrepObject resultBrep = ResultingGraphicObject as VPGABrepObject;
				if (resultBrep == null)
				{
					IwAssert.Fails();
				}
				// The sewn brep is handed to the resulting object.
				resultBrep.BrepExec.Brep = result;

				ResultingGraphicObject.IsVisible = true;
			}
			catch
			{
				VPGABrepObject resultBrep = ResultingGraphicObject as VPGABrepObject;
				if (resultBrep == null)
				{
					IwAssert.Fails();
				}
				// On an exception the resulting object is left with no brep, and the
				// operation is reported as invalid.
				resultBrep.BrepExec.Brep = null;
				return new GeomCommandExecutionResult(GeomOperationTypes.OPERATION_INVALID);
			}

			return new GeomCommandExecutionResult(GeomOperationTypes.OPERATION_VALID, GeomCommandExecutionResult.NoMessage );
		}

		public override string GetName()
		{
			return Strings.CommandLabels.TrimAndSew;
		}
	}
}
