/*
 * Small enums that choose an axis, a projection plane source, and the UI theme (Dark is 0, Light
 * is 1).
 */
namespace Teltazo.VPGASubObjectCommands {
    public enum IwCoordinateAxis {
        X_AXIS,
        Y_AXIS
    }

    public enum IwProjectionPlaneType {
        ConstructionPlane,
        ViewportPlane
    }

    public enum UIColorThemeType {
        Dark = 0,
        Light = 1,
    }
}
