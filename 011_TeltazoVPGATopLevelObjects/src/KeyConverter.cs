using Avalonia.Input;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Provides WPF KeyConverter-compatible logical digit names.</summary>
internal sealed class KeyConverter
{
    /// <summary>Converts an Avalonia digit key to a decimal string.</summary>
    public string ConvertToString(Key key) =>
        key >= Key.D0 && key <= Key.D9 ? ((int)key - (int)Key.D0).ToString() : key.ToString();
}
