using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
	/// This enum defines different movement behavior for faces
	/// </summary>
	[Serializable]
	public enum IwMovementType
	{
		/// <summary>
		/// Extend members share names with IwExtensionType but have other values, for example
		/// ExtendTangent is 4 here and 1 there.
		/// </summary>
		Extrude = 0,
		Inset,
		ExtendOutward,
		Bevel,
		ExtendTangent,
		ExtendCurvature,
		Transformation,
		NormalPush,
		Thicken
	}
}
