using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Storage for items created in executing a command
	/// </summary>
	public class GeomCommandExecutionResult
	{
		/// <summary>
		/// What type of operation updates are required for the command.
		/// </summary>

		public GeomOperationTypes OperationTypes { get; private set; }

		/// <summary>
		/// Create a new selection object
		/// </summary>
		public AbstractTopologySelection NewSelection { get; set; }

		/// <summary>
		/// Created lazily on first access, so results that never add objects allocate nothing.
		/// </summary>
		private IwTArray<object> m_newObjectsCreated;

		/// <summary>
		/// Storage to hold newly created objects so that views can update
		/// topology selection properly for repair tool.
		/// </summary>
		public IwTArray<object> NewObjectsCreated
		{
			get
			{
				if( m_newObjectsCreated == null )
				{
					m_newObjectsCreated = new IwTArray<object>();
				}
				return m_newObjectsCreated;
			}
		}
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="operationTypes">Types of geometry operations the command requires</param>
		public GeomCommandExecutionResult( GeomOperationTypes operationTypes )
		{
			// Null means the command leaves the current selection unchanged.
			NewSelection = null;
			OperationTypes =   operationTypes;

		}

		public static GeomCommandExecutionResult NoChange
		{
			get
			{
				// A new instance on every access, so callers may modify the result without
				// affecting others.
				return new GeomCommandExecutionResult(GeomOperationTypes.None);
			}
		}
	}
}
