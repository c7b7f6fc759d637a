/*
 * Parses and formats animation durations and chooses timeline ruler spacing. TryParseDuration
 * accepts either colon notation or a number with an optional unit, and both paths go through
 * parsePositiveNumber, which treats comma as a decimal point. Duration and Clock turn seconds back
 * into text, and RulerStep and RulerLabel pick and label a tick interval at least 72 pixels wide.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Teltazo.PelsaVia.Animation;

internal static class AnimationTime
{
	internal static bool TryParseDuration(string text, out double seconds, bool allowZero = false)
	{
		seconds = 0;
		text = text?.Trim();
		// Rejects null, blank and overlong input before any regex runs.
		if (string.IsNullOrEmpty(text) || text.Length > 128) return false;
		if (text.Contains(':'))
		{
			string[] parts = text.Split(':');
			if (parts.Length is not 2 and not 3) return false;
			for (int index = 0; index < parts.Length; index++)
			{
				// Only the last part may carry a fraction and at most two integer digits, and
				// every part after the first must be below 60; "1:30:15.5" gives (1*60+30)*60+15.5
				// = 5415.5.
				if (!Regex.IsMatch(parts[index], index == parts.Length - 1 ? @"^\d{1,2}(?:[.,]\d+)?$" : @"^\d+$") ||
						!parsePositiveNumber(parts[index], out double value) || (index > 0 && value >= 60)) return false;
				seconds = (seconds * 60) + value;
			}
		}
		else
		{
			Match match = Regex.Match(text, @"^(?<value>(?:\d+(?:[.,]\d+)?|[.,]\d+))\s*(?<unit>s|sec(?:ond)?s?|m|min(?:ute)?s?|h|hrs?|hours?)?$",
					RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
			if (!match.Success || !parsePositiveNumber(match.Groups["value"].Value, out seconds)) return false;
			string unit = match.Groups["unit"].Value.ToLowerInvariant();
			// An absent unit group yields an empty string, so the factor is 1; "2.5min" gives 150
			// and "1h" gives 3600.
			seconds *= unit?.StartsWith('h') == true ? 3_600 : unit?.StartsWith('m') == true ? 60 : 1;
		}
		// Caps results at one day; zero passes only when allowZero is set.
		return double.IsFinite(seconds) && (seconds > 0 || allowZero && seconds == 0) && seconds <= 86_400;
	}

	internal static string Duration(double seconds)
	{
		// 12.5 becomes "12.5s"; 60 or more switches to clock form.
		return seconds < 60 ? seconds.ToString("0.#########", CultureInfo.InvariantCulture) + "s" : Clock(seconds);
	}

	internal static string Clock(double seconds)
	{
		// Negative input clamps to zero; 3725.25 gives 1 hour, 62 % 60 = 2 minutes and 5.25,
		// formatted "01:02:05.25".
		long nanoseconds = (long)Math.Round(Math.Max(0, seconds) * 1_000_000_000);
		long hours = nanoseconds / 3_600_000_000_000, minutes = nanoseconds / 60_000_000_000 % 60;
		double remainder = nanoseconds % 60_000_000_000 / 1_000_000_000d;
		return hours.ToString("00", CultureInfo.InvariantCulture) + ":" + minutes.ToString("00", CultureInfo.InvariantCulture) +
				":" + remainder.ToString("00.#########", CultureInfo.InvariantCulture);
	}

	internal static double RulerStep(double pixelsPerSecond)
	{
		// At 100 px/s the minimum is 0.72 s, so the step is 1; past the table the fallback is
		// 86400.
		double minimum = 72 / pixelsPerSecond;
		return new double[] { .0001, .0002, .0005, .001, .002, .005, .01, .02, .05, .1, .2, .5, 1, 2, 5,
				10, 15, 30, 60, 120, 300, 600, 900, 1_800, 3_600, 7_200, 10_800, 21_600, 43_200, 86_400 }.FirstOrDefault(step => step >= minimum, 86_400);
	}
	internal static string RulerLabel(double seconds, double step)
	{
		// The label's unit follows the step size, not the value, so all ticks on one ruler share a
		// unit.
		if (step >= 3_600) return (seconds / 3_600).ToString("0.#", CultureInfo.InvariantCulture) + "h";
		if (step >= 60) return (seconds / 60).ToString("0.#", CultureInfo.InvariantCulture) + "m";
		return seconds >= 60 ? Clock(seconds) : seconds.ToString("0.####", CultureInfo.InvariantCulture) + "s";
	}

	/// <summary>
	/// AllowDecimalPoint permits no sign, so negative values fail to parse.
	/// </summary>
	internal static bool parsePositiveNumber(string value, out double result) =>
			double.TryParse(value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result) && double.IsFinite(result);
}
