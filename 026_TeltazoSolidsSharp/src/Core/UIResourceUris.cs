namespace Teltazo.SolidsSharp.Core;

public static class UiResourceUris
{
    /// <summary>
    ///     Avalonia URI prefix for assets packaged in PowerSurfacingStudio (see
    ///     <c>assemblyName</c> on the app project).
    /// </summary>
    public const string ApplicationPrefix = "avares://PowerSurfacingStudio/";
}
