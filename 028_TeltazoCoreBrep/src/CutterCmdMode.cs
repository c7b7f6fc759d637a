/*
 * Drives an interactive cutter operation between stock solids and cutter objects, wrapping a
 * BrepCutterCmd that is either newly built from the given stocks or an existing command reopened
 * for editing. Clicks in the viewport pick the nearest selectable object, hide it and add it as a
 * cutter. Cutter and stock names are mirrored into two observable lists for the dialog, with the
 * current entry marked by a "->" prefix. The three stock/cutter flags are copied into the command
 * whenever they are set, and EndMode either commits the command to history or undoes the edit.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Teltazo.CoreBrep
{
	public class CutterCmdMode : ObjectSelectionCommandMode
	{
		#region properties
		public ObservableCollection<String> CutterList { get; set; }
		/// <summary>
		/// Setting is ignored while SelectedCutterUpdatingDisabled is true, so writes made while
		/// the lists are cleared and refilled leave the stored index as it was; the flag is also
		/// raised during its own set to block re-entrant sets.
		/// </summary>
		public int SelectedCutter
		{
			get { return m_selectedCutter; }
			set
			{
				if (!SelectedCutterUpdatingDisabled)
				{
					try
					{
						SelectedCutterUpdatingDisabled = true;
						m_selectedCutter = value; NotifyPropertyChanged("SelectedCutter");
						Global.RepaintAllViews();
					}
					finally
					{
						SelectedCutterUpdatingDisabled = false;
					}
				}
			}
		}
		public int CurrentCutter
		{
			// Returns -1 for any index outside the list, e.g. with 3 entries an index of 3 or -1
			// gives -1, so no entry is marked.
			get { return (m_selectedCutter >= 0 && m_selectedCutter < this.CutterList.Count) ? m_selectedCutter : -1; }
		}
		public ObservableCollection<String> StockList { get; set; }
		public int SelectedStock
		{
			get { return m_selectedStock; }
			set
			{
				if (!SelectedStockUpdatingDisabled)
				{
					try
					{
						SelectedStockUpdatingDisabled = true;
						m_selectedStock = value; NotifyPropertyChanged("SelectedStock");
						Global.RepaintAllViews();
					}
					finally
					{
						SelectedStockUpdatingDisabled = false;
					}
				}
			}
		}
		public int CurrentStock
		{
			get { return (m_selectedStock >= 0 && m_selectedStock < this.StockList.Count) ? m_selectedStock : -1; }
		}
		/// <summary>
		/// Each of the three flag setters dereferences CurrentCommand, so it must be assigned
		/// before any of them is set.
		/// </summary>
		public bool StockInsideCutter
		{
			get { return this.m_stockInsideCutter; }
			set
			{
				this.m_stockInsideCutter = value;
				this.CurrentCommand.StockInsideCutter = this.m_stockInsideCutter;
				NotifyPropertyChanged("StockInsideCutter");
				Global.RepaintAllViews();
			}
		}
		public bool StockOutsideCutter
		{
			get { return m_stockOutsideCutter; }
			set
			{
				this.m_stockOutsideCutter = value;
				this.CurrentCommand.StockOutsideCutter = this.m_stockOutsideCutter;
				NotifyPropertyChanged("StockOutsideCutter");
				Global.RepaintAllViews();
			}
		}
		public bool CutterOutsideStock
		{
			get { return m_cutterOutsideStock; }
			set
			{
				this.m_cutterOutsideStock = value;
				this.CurrentCommand.CutterOutsideStock = this.m_cutterOutsideStock;
				NotifyPropertyChanged("CutterOutsideStock");
				Global.RepaintAllViews();
			}
		}
		public bool MouseButtonHeld { get; set; }
		private int m_selectedCutter = -1;
		private int m_selectedStock = -1;
		public bool SelectedCutterUpdatingDisabled;
		public bool SelectedStockUpdatingDisabled;
		private bool m_stockInsideCutter;
		private bool m_stockOutsideCutter;
		private bool m_cutterOutsideStock;
		public BrepCutterCmd CurrentCommand
		{
			get { return AbstractCurrentCommand as BrepCutterCmd; }
			set { AbstractCurrentCommand = value; }
		}
		#endregion
		#region methods
		/// <summary>
		/// Defaults for a new command are stock outside and stock inside on and cutter outside off;
		/// an existing command keeps its own three flags. The command is assigned first because the
		/// flag setters write through to it.
		/// </summary>
		public CutterCmdMode(IwTArray<VPGABrepObject> stockObjects, BrepCutterCmd optExistingCutterCommand) : base(false, null)
		{
			CurrentCommand = optExistingCutterCommand;
			this.CutterList = new ObservableCollection<string>();
			this.StockList = new ObservableCollection<string>();
			if (CurrentCommand == null)
			{
				CurrentCommand = new BrepCutterCmd(stockObjects);
			}
			else
			{
				CurrentCommand.StartEditing();
			}
			this.StockOutsideCutter = optExistingCutterCommand == null || optExistingCutterCommand.StockOutsideCutter;
			this.StockInsideCutter = optExistingCutterCommand == null || optExistingCutterCommand.StockInsideCutter;
			this.CutterOutsideStock = optExistingCutterCommand != null && optExistingCutterCommand.CutterOutsideStock;
			SetInputObjectsSelection(false);
			SetOutputObjectsSelection(false);
			UpdateCutterDialogListBoxes();
		}
		public override bool CanExecuteCommand()
		{
			// Requires at least one cutter and one stock id.
			if (this.CurrentCommand.CuttersIds.Size > 0 && this.CurrentCommand.StocksIds.Size > 0)
				return true;
			return false;
		}
		private RemoveBooleanObjectCommand m_removeObject;
		public RemoveBooleanObjectCommand RemoveObject
		{
			get
			{
				if (m_removeObject == null)
					m_removeObject = new RemoveBooleanObjectCommand(this);
				return m_removeObject;
			}
		}
		public class RemoveBooleanObjectCommand : ICommand
		{
			private CutterCmdMode m_filCmdMode;
			public RemoveBooleanObjectCommand(CutterCmdMode command)
			{
				m_filCmdMode = command;
			}
			public bool CanExecute(object parameter)
			{
				return false;
			}
			public void Execute(object parameter)
			{
				Global.RepaintAllViews();
			}
			public event EventHandler CanExecuteChanged
			{
				add { CommandManager.RequerySuggested += value; }
				remove { CommandManager.RequerySuggested -= value; }
			}
		}
		public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
		{
			UpdateCommand();
		}
		public void UpdateCommand()
		{
			Global.RepaintAllViews();
		}
		/// <summary>
		/// Both list guards stay raised for the whole rebuild and are lowered in finally even if a
		/// node lookup throws. Current indices are read before the lists are cleared, because Clear
		/// changes Count and would make CurrentCutter and CurrentStock return -1.
		/// </summary>
		public void UpdateCutterDialogListBoxes()
		{
			SelectedCutterUpdatingDisabled = true;
			SelectedStockUpdatingDisabled = true;
			try
			{
				int currentCutter = CurrentCutter;
				int currentStock = CurrentStock;
				this.CutterList.Clear();
				this.StockList.Clear();
				StringBuilder sbuild = new StringBuilder();

				for (int i = 0; i < CurrentCommand.CuttersIds.Size; i++) 
				{
					int nodeId = CurrentCommand.CuttersIds[i];
					GraphicNode gNode = Global.OpenContext.GraphicObjContainer.GetNodeFromId(nodeId);
					// Ids with no node in the container add no entry.
					if (gNode != null)
					{
                        if(i == currentCutter)
                        {
							sbuild.Clear();
							sbuild.Append("->");
                            sbuild.Append(gNode.Name);
							CutterList.Add(sbuild.ToString());
						}
						else
							this.CutterList.Add(gNode.Name);
					}
				}
				for (int i = 0; i < CurrentCommand.StocksIds.Size; i++)
				{
					int nodeId = CurrentCommand.StocksIds[i];
					GraphicNode gNode = Global.OpenContext.GraphicObjContainer.GetNodeFromId(nodeId);
					if (gNode != null)
					{
						if (i == currentStock)
						{
							sbuild.Clear();
							sbuild.Append("->");
							sbuild.Append(gNode.Name);
							this.StockList.Add(sbuild.ToString());
						}
						else
							this.StockList.Add(gNode.Name);
					}
				}
			}
			finally
			{
				SelectedCutterUpdatingDisabled = false;
				SelectedStockUpdatingDisabled = false;
			}
		}
		public override void PauseMode()
		{
			IwAssert.Message("Pause Mode");
		}
		/// <summary>
		/// Marks the mode as previewing, refreshes the lists and shows this mode in the property
		/// grid.
		/// </summary>
		public override void BeginMode()
		{
			PreviewCommand = true;

			if (CurrentCommand == null)
			{
				IwAssert.Fails();
			}
			UpdateCutterDialogListBoxes();
			GlobalFramework.UICallback.SetPropertyGridObject(this);
			Global.RepaintAllViews();
		}
		public void PreviewBrepBooleanOn()
		{
			CurrentCommand.Send(); //Preview on
			Global.RepaintAllViews();
		}
		public void PreviewBrepBooleanOff()
		{
			CurrentCommand.SetPreview(false); //Preview off
		}
			
		/// <summary>
		/// On cancel, an edited existing command has its changes cancelled and is rolled forward
		/// again, while a new command is disposed after reselecting its original object if it has
		/// one. On accept, the command is sent only when no preview has already sent it, then it is
		/// notified, accepted and history is rolled to its end.
		/// </summary>
		public override void EndMode(bool cancelCommand = false)
		{
			GlobalFramework.UICallback.SetPropertyGridObject(null);
			if (cancelCommand)
			{
                if(CurrentCommand.AreEditingExistingCommand)
                {
					CurrentCommand.CancelEditing();
					CurrentCommand.RollForward();
				}
				else
				{
					if (CurrentCommand.OriginalGraphicObject != null)
					{
						Global.OpenContext.ObjectExec.Select(CurrentCommand.OriginalGraphicObject);
					}
					CurrentCommand.Dispose();
				}
			}
			else
			{
				if (PreviewCommand == false) //if we didnt just do a preview send command
				{
					CurrentCommand.Send();
				}
				CurrentCommand.NotifyForward();
				CurrentCommand.AcceptEditing();
				Global.OpenContext.HistoryContainer.RollForwardToEnd();
				Global.RepaintAllViews();
			}
		}
		public override void MouseDownInternal(int x, int y, bool rightClick)
		{
			if (Global.OpenContext == null) return;

			Global.ClearSelectionHits();

			IwTArray<GraphicObject> graphicObjects = Global.OpenContext.GraphicObjContainer.GetAllObjects();

			bool hit = false;
			// Every selectable object is tested so that the closest hit can be taken afterwards
			// rather than the first one found.
			foreach (GraphicObject graphicObject in graphicObjects)
			{
				if (!graphicObject.IsSelectable) continue;//will not do anything if unselectable
				if (graphicObject.Pick(x, y, graphicObject)) { hit = true; }
			}

			if (hit)
			{
				GraphicObject graphicObject = Global.GetClosestSelectionHit().hitNode;
				// The picked object is hidden and recorded both as a cutter id and as a command
				// input, so it appears in the cutter list on the next rebuild.
				graphicObject.IsVisible = false;
				this.CurrentCommand.CuttersIds.Add(graphicObject.UniqueId);
				this.CurrentCommand.AddInput(graphicObject);
				UpdateCutterDialogListBoxes();

				if (PreviewCommand)
				{
					// Turning the preview off and on again rebuilds it with the new cutter.
					PreviewCommandOff();
					PreviewCommandOn();
				}
			}
			Global.RepaintAllViews();
			GlobalFramework.UICallback.RepaintMainWindow();
		}
		public override string ToString()
		{
			return "Cutter Command Mode";
		}
		#endregion
	}
}
