using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
	/// This enum defines the type of selections made on objects or in space.
	/// </summary>
	[Flags]
	public enum IwSelectionType
	{
        /// <summary>
		/// No selection
		/// </summary>
		None = 0,

        /// <summary>
		/// This flag indicates that the user has selected existing objects in the scene.
		/// </summary>
		ExistingObjects = 1,

		/// <summary>
		/// This flag indicates that the user has slefselected some existing object.
		/// </summary>
		SelfSelection = 2,
        
		/// <summary>
		/// Reference geometry is not created from an existing object nor does it have a constraint on it
		/// </summary>
		ReferenceGeometry = 8,

		/// <summary>
		/// This flag indicates that the user has selected a constraint geometry in the viewer
		/// </summary>
		ConstraintGeometry = 4
	}
}
