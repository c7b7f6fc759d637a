/*
 * Shows an outcome as a large bold heading that stays hidden until ShowOutcome is called. It uses
 * the outcome label's text before " - ", green for a verified outcome and red "FAIL" for a
 * failure.
 */
using Avalonia.Media;
using Teltazo.Cyborg3D;

namespace Teltazo.PelsaVia;

sealed class RegressionResultHeading : Avalonia.Controls.TextBlock
{
    internal RegressionResultHeading()
    {
        Name = "RegressionResultHeading";
        FontSize = 32;
        FontWeight = FontWeight.Bold;
        TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        IsVisible = false;
    }

    /// <summary>
    /// For example, a label "PASS - details" shows "PASS", while a label without " - " is shown
    /// whole. Any outcome other than green or red falls back to the default foreground.
    /// </summary>
    internal void ShowOutcome(string outcome)
    {
        var detail = SessionDiagnosticsWindow.OutcomeLabel(outcome);
        var separator = detail.IndexOf(" - ", StringComparison.Ordinal);
        Text = separator < 0 ? detail : detail[..separator];
        if (outcome == "CoveredStateVerified")
            Foreground = Brushes.ForestGreen;
        else if (detail.StartsWith("FAIL", StringComparison.Ordinal) || outcome == "CurrentModelFailed")
        {
            Text = "FAIL";
            Foreground = new SolidColorBrush(Color.Parse("#E53935"));
        }
        else ClearValue(ForegroundProperty);
        IsVisible = true;
    }

    /// <summary>
    /// Clears the foreground as well, so a red or green colour does not carry over to the next
    /// outcome shown.
    /// </summary>
    internal void ClearOutcome()
    {
        IsVisible = false;
        Text = null;
        ClearValue(ForegroundProperty);
    }
}
