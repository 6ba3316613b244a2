/*
 * Formats one profiler entry for a table row: call counts, own and cumulative times, and
 * cumulative time as a percentage of the run's Duration.
 */
using PyEditor.Core.Tools;

namespace PyEditor.App.Panels;

/// <summary>One profiled function hotspot, with opacity by origin and proportional cumulative time.</summary>
public sealed record ProfileRow(ProfileEntry Entry, double Duration)
{
    public override string ToString() => $"{Function}, {Location}, {CumulativeTime}";

    public string Function => Entry.Function;

    public string Location => Entry.Location;

    /// <summary>
    /// A single count is shown when the two are equal, otherwise both, e.g. "1,200/300".
    /// </summary>
    public string Calls => Entry.Calls == Entry.PrimitiveCalls
        ? Entry.Calls.ToString("N0")
        : $"{Entry.Calls:N0}/{Entry.PrimitiveCalls:N0}";

    public string OwnTime => FormatSeconds(Entry.TotalTime);

    public string CumulativeTime => FormatSeconds(Entry.CumulativeTime);

    /// <summary>
    /// A zero or negative Duration gives 0 rather than dividing. For example, 0.5 s of 2 s gives
    /// 25, and results are clamped to 0–100.
    /// </summary>
    public double Share => Duration <= 0 ? 0 : Math.Clamp(Entry.CumulativeTime / Duration * 100, 0, 100);

    public double LocationOpacity => Entry.IsBuiltin ? 0.6 : 1;

    /// <summary>
    /// For example, 0.0123 gives "12.3 ms" and 1.5 gives "1.50 s".
    /// </summary>
    private static string FormatSeconds(double seconds) =>
        seconds >= 1 ? $"{seconds:0.00} s" : $"{seconds * 1000:0.0} ms";
}
