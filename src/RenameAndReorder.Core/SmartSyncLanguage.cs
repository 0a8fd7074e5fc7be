/*
 * Turns a clock offset between a camera and a reference into plain-English advice, formats
 * durations as words, and converts manually entered hours, minutes and seconds into a signed
 * offset. Describe uses FormatDuration for every amount it prints. ManualCorrection returns
 * negative seconds for "move earlier", which is the same sign Describe reads as "move earlier".
 */
namespace RenameAndReorder.Core;

public static class SmartSyncLanguage
{
    public static string Describe(string camera, string reference, double correctionSeconds, double uncertaintySeconds)
    {
        if (!double.IsFinite(correctionSeconds) || !double.IsFinite(uncertaintySeconds) || uncertaintySeconds < 0d)
            throw new ArgumentException("Clock differences and uncertainty must be finite.");
        // An offset no larger than the uncertainty, and never smaller than 2 seconds, counts as
        // aligned. For example, 1.5 s with 0.5 s uncertainty is aligned, and so is 5 s with 10 s
        // uncertainty.
        if (Math.Abs(correctionSeconds) <= Math.Max(2d, uncertaintySeconds))
            return camera + " appears approximately aligned with " + reference + ". The matching evidence uses a timing allowance of " + FormatDuration(uncertaintySeconds) + "; exact accuracy has not been verified.";
        // A negative correction means the camera reads later than the reference, so its timestamps
        // move earlier. FormatDuration drops the sign.
        return camera + " records times about " + FormatDuration(correctionSeconds) + (correctionSeconds < 0d ? " later" : " earlier") + " than " + reference
            + ". Move its timestamps " + FormatDuration(correctionSeconds) + (correctionSeconds < 0d ? " earlier" : " later") + ". The matching evidence uses a timing allowance of "
            + FormatDuration(uncertaintySeconds) + "; exact accuracy has not been verified.";
    }

    public static string FormatDuration(double seconds)
    {
        if (!double.IsFinite(seconds)) throw new ArgumentException("Enter a finite duration.");
        // Rounding before the split lets 59.96 become 60.0 and print as "1 minute" rather than "60
        // seconds".
        var rounded = decimal.Round((decimal)Math.Abs(seconds), 1, MidpointRounding.AwayFromZero);
        var parts = new List<string>();
        var days = decimal.Floor(rounded / 86400m);
        var remainder = rounded % 86400m;
        var hours = decimal.Floor(remainder / 3600m);
        remainder %= 3600m;
        var minutes = decimal.Floor(remainder / 60m);
        // Fractions remain only in seconds, so 3725.4 gives "1 hour, 2 minutes and 5.4 seconds".
        var sec = remainder % 60m;
        Add(days, "day"); Add(hours, "hour"); Add(minutes, "minute"); Add(sec, "second");
        // This is reached only when the value rounds to 0.0, such as 0.04. A value of 0.5 still
        // prints as "0.5 seconds".
        if (parts.Count == 0) return "less than a second";
        if (parts.Count == 1) return parts[0];
        return string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1];

        void Add(decimal amount, string unit)
        {
            if (amount <= 0m) return;
            parts.Add(amount.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + unit + (amount == 1m ? "" : "s"));
        }
    }

    public static double ManualCorrection(bool moveEarlier, int hours, int minutes, int seconds)
    {
        // The largest accepted total is 8784*3600+59*60+59 = 31,625,999 seconds.
        if (hours is < 0 or > 8784 || minutes is < 0 or > 59 || seconds is < 0 or > 59)
            throw new ArgumentException("Enter valid hours, minutes, and seconds.");
        var totalSeconds = hours * 3600d + minutes * 60d + seconds;
        return moveEarlier ? -totalSeconds : totalSeconds;
    }
}
