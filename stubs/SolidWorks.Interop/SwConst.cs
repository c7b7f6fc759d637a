// Stand-in for the SolidWorks constant enumerations (SolidWorks.Interop.swconst), which NuGet doesn't
// serve here: only the enums and members that 004's SolidWorks client names. The client only passes
// them on, cast to int, to the SolidWorks calls declared in SldWorks.cs.
namespace SolidWorks.Interop.swconst
{
	public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2 }

	[System.Flags]
	public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1, swOpenDocOptions_ReadOnly = 2 }

	public enum swMessageBoxIcon_e { swMbWarning = 1 }

	public enum swMessageBoxBtn_e { swMbOk = 2 }

	public enum swInConfigurationOpts_e { swThisConfiguration = 1 }

	public enum swCreateFeatureBodyOpts_e { swCreateFeatureBodyCheck = 1 }

	public enum swDeleteSelectionOptions_e { swDelete_Children = 2 }

	public enum swMacroFeatureOptions_e { swMacroFeatureByDefault = 0 }

	public enum swNameType_e { swFeatureName = 0 }

	public enum swBodyType_e { swSolidBody = 0 }
}
