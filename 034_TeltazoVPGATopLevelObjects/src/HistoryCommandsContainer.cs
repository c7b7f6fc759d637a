using System;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Debug;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Undo/redo history. m_rollbackPosition counts the commands currently applied, and commands
	/// are indexed by their order in the graphic object container.
	/// </summary>
	[Serializable]
	public class HistoryCommandsContainer : Node
	{

		/*
		 * Roll Position is at m_rollbackPosition
		 * but when in an editable state, roll position is m_editrollback position
		 * Roll Position can never be at a higher state than m_rollbackPosition
		 */
		private int m_rollbackPosition;
					/// <summary>
					/// While an edit is in progress the effective position is the lower edit
					/// position, so undo checks never see commands that are temporarily rolled
					/// back.
					/// </summary>
					public int RollbackPosition => Math.Min(this.m_rollbackPosition, this.EditRollbackPosition);
					
        /// <summary>
        /// 99999999 marks "not editing"; any smaller value means a temporary rollback is active.
        /// </summary>
        private Int32 m_editRollbackPosition = 99999999;
					public Int32 EditRollbackPosition => this.m_editRollbackPosition;
					
		public void InitializeComponent()
		{
			base.InitializeComponent();
		}

        public HistoryCommandsContainer(Context context) : 
			base(context)
        {
            Name = "History Commands";
        }
		
		
		public IwTArray<AbstractTopLevelCommand> GetAllCommands()
		{
			// With no open context the history is empty rather than failing.
			if (Global.OpenContext?.GraphicObjContainer == null)
			{
				return new IwTArray<AbstractTopLevelCommand>();
			}
            return Global.OpenContext.GraphicObjContainer.GetObjectsOfType<AbstractTopLevelCommand>();
		}

        public void RollForwardToEnd()
		{
			// Editing: every temporarily rolled-back command from the edit position up to the
			// stored position is re-applied in order. Otherwise only the last applied command is
			// rolled forward.
			IwTArray<AbstractTopLevelCommand> itemList = this.GetAllCommands();

			// when in an editable state, rollpositon >= edit rollback
			if (this.m_editRollbackPosition < 99999999)
			{
				while (this.m_editRollbackPosition < this.m_rollbackPosition)
				{
					AbstractTopLevelCommand tempCommand = itemList[m_editRollbackPosition++];

					if (tempCommand != null)
					{
						tempCommand.RollForward();
					}
				}
			}
			else if (m_rollbackPosition > 0 && m_rollbackPosition < itemList.Size)
			{
				itemList[m_rollbackPosition - 1].RollForward();
			}
			
			// Leaves the editing state even when nothing was re-applied.
			m_editRollbackPosition = 99999999;
		}

        public void RollbackToCommand(AbstractTopLevelCommand command)
        {
	        // Undoes commands newest first down to the target and leaves the target itself
	        // applied. If the target is not found, every applied command is undone and the edit
	        // position reaches 0.
	        IwTArray<AbstractTopLevelCommand> commands = this.GetAllCommands();

	        if (this.m_rollbackPosition > commands.Size)
	        {
		        // Clamps a stale position, for example after commands were removed, so the index
		        // below stays in range.
		        this.m_rollbackPosition = commands.Size;
	        }
	        
	        // store in edit rollback
	        this.m_editRollbackPosition = this.m_rollbackPosition;
	        
	        for (var i = this.m_rollbackPosition; i > 0; i--)
	        {
		        var tempCommand = commands[i - 1];
				
		        if (tempCommand == command)
		        {
			        break;
		        }
				
		        tempCommand.RollBack();
				
		        // remove temporary roll
		        m_editRollbackPosition--;
	        }
        }

        public void RollBackOneCommand()
        {
            IwTArray<AbstractTopLevelCommand> itemList = GetAllCommands();
			
            // should never happen
            if (m_rollbackPosition > itemList.Size)
            {
				IwAssert.Fails();
	            m_rollbackPosition = itemList.Size;
            }

            if (m_rollbackPosition == 0 || itemList.Size == 0)
            {
	            IwAssert.Fails();
                return;
            }

            // The position is decremented before RollBack, so the history already reflects the
            // undo while the command runs.
            AbstractTopLevelCommand command = itemList[m_rollbackPosition - 1];
			
            m_rollbackPosition--;
            command.RollBack();
        }

        public void RollForwardOneCommand()
		{
			IwTArray<AbstractTopLevelCommand> itemList = GetAllCommands();
			
			// No bounds check: the caller must first confirm CanRollForwardOneCommand, or the
			// indexer runs past the end.
			AbstractTopLevelCommand command = itemList[m_rollbackPosition];
			
			m_rollbackPosition++;
			if (command != null)
			{
				command.RollForward();
			}
        }

        public bool CanRollBackOneCommand()
        {
			// Uses the edit-aware position, so while editing only commands before the edit point
			// count as undoable.
			if (RollbackPosition > 0)
			{
				return true;
			}
			return false;
        }

		public bool CanRollForwardOneCommand()
		{
			IwTArray<AbstractTopLevelCommand> itemList = GetAllCommands();

			if (m_rollbackPosition < itemList.Size)
			{
				return true;
			}
			return false;
		}
		
		//removing an item 
		public override void RemoveChild(Node child)
		{
			IwTArray<AbstractTopLevelCommand> itemList = this.GetAllCommands();

			for (int i = 0; i < itemList.Size; i++)
			{
				// Only a removed command below the position shifts the position, keeping
				// later redo entries aligned. While editing, the edit position shifts with it.
				if (child == itemList[i] && i < m_rollbackPosition)
				{
					m_rollbackPosition--;
					if (this.m_editRollbackPosition < 99999999)
					{
						this.m_editRollbackPosition--;
					}
					break;
				}
			}
			
		}

		/// <summary>
		/// Commands are stored in the graphic object container, not in this node; each added
		/// command counts as applied.
		/// </summary>
		public override void AddChild(Node child)
        {
	        var itemList = Global.OpenContext.GraphicObjContainer.GetAllObjects();
			
            ((Node)Global.OpenContext.GraphicObjContainer).AddChild(child);

            m_rollbackPosition++;
        }
		
        public override string ToString()
        {
            return "Command History:";
        }
	}
}
