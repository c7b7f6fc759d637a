/*
 * Declares four serializable settings classes with no members, for SubD, mesh, RE and Brep
 * platforms.
 */
using System;

namespace Teltazo.VPGATopLevelObjects
{ 
    [Serializable]
    public class PlatformSettingsSubD
    {
    }

    [Serializable]
    public class PlatformSettingsMesh
    {
    }

    [Serializable]
    public class PlatformSettingsRE
    {
    }

    [Serializable]
    public class PlatformSettingsBrep
    {
    }
}
