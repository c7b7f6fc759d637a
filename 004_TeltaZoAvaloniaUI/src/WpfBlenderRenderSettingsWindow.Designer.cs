#pragma warning disable CS0105
using Avalonia;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Teltazo.Imaging;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Teltazo.AvaloniaUI
{
    public partial class WpfBlenderRenderSettingsWindow : ApplicationWindow
    {
        private bool TryReadInclusiveDoubleRange(
            IWpfParsedNumberBox box,
            double min,
            double max,
            string label,
            out double value)
        {
            value = box.Value ?? double.NaN;
            if (!double.IsFinite(value) || value < min || value > max)
            {
                DisplayValidationError($"{label} must be between {min} and {max}.");
                ((Control)box).Focus();
                return false;
            }

            return true;
        }
    }
}
