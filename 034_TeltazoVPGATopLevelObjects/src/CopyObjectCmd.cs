/*
 * Duplicates graphic objects as an undoable command. The constructor records the unique id of each
 * input, and each execution looks those ids up in the open context's container again, copies every
 * object it finds and adds each copy as an output. Rolling forward makes the inputs unsuppressed
 * and visible again.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Makes duplicates of the input graphic objects and returns the copies.
	/// </summary>
	[Serializable]
	public class CopyObjectCmd : AbstractTopLevelCommand
	{
		/// <summary>
		/// ToString
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return GetName();
		}

		/// <summary>
		/// Stores ids rather than object references, so each execution copies whatever object the
		/// container holds for that id at that time.
		/// </summary>
		public IwTArray<int> CopyIds=new IwTArray<int>();//original objects id

		public CopyObjectCmd(IwTArray<GraphicObject> originalObjects)
			: base(originalObjects)
		{
			foreach (GraphicObject obj in originalObjects)
			{
				CopyIds.Add(obj.UniqueId);//store the unique Id of the original object
			}
			//if there is a property change we want to run the command
			PropertyChanged += OnPropertyChange;
		}

		protected override void Dispose(bool disposing)
		{
			// The disposed flag makes a second Dispose call do nothing.
			if (!disposed)
			{
				if (disposing)
				{
					//get rid of any managed resources				
					CopyIds.Dispose();
				}
				base.Dispose(disposing);
			}
		}

		public static string GetURI24Resource()
		{
			return "pack://application:,,,/Cyborg3D;component/Resources/clone_24.png";
		}

		public static string GetURI32Resource()
		{
			return "pack://application:,,,/Cyborg3D;component/Resources/clone_32.png";
		}

		public override Uri GetURI()
		{
			return new Uri(GetURI24Resource());
		}

		public override void StartEditing()
		{
			base.StartEditing();
		}

		public override void CancelEditing()
		{
			// The call reaches the base class only when an existing command is being edited; for a
			// new copy command it does nothing.
			if (AreEditingExistingCommand)
				base.CancelEditing();
		}

		public override void AcceptEditing()
		{
			if (AreEditingExistingCommand)
				base.AcceptEditing();
		}

		public override void RollForward()
		{
			base.RollForward();
			foreach (GraphicObject obj in GetInputGraphicObjects())
			{
				// The cast throws if an input is not a Node.
				Node node=(Node)obj;
				node.IsSuppressed=false;
				node.IsVisible=true;
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// With no ids, it returns without adding outputs, and only the base and return-object
			// flags are set.
			if (CopyIds.Size==0)
			{
				return new GeomCommandExecutionResult(GeomOperationTypes.BaseObjectOperation | GeomOperationTypes.ReturnObjectOperation);
			}
			foreach (int id in CopyIds)
			{
				GraphicObject obj=(Global.OpenContext.GraphicObjContainer.GetNodeFromId(id) as GraphicObject);
				// Ids missing from the container are skipped. For example, three ids with one
				// object deleted give two copies.
				if (obj==null)
					continue;
				GraphicObject copyObj=(GraphicObject)obj.Copy();				

				if (copyObj!=null)
				{
					AddOutput(copyObj);
				}
			}

			// Runs once, after all the copies have been added as outputs.
			Validate();

			return new GeomCommandExecutionResult(GeomOperationTypes.BaseObjectOperation | GeomOperationTypes.SubObjectOperation | GeomOperationTypes.TopologyOperation | GeomOperationTypes.GeometryOperation);
		}

		public override string GetName()
		{
			return CommandLabels.Copy;
		}
	}
}
