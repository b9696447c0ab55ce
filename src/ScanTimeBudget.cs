/*
 * Reports whether fewer than the given milliseconds have passed since a Stopwatch timestamp.
 */
using System.Diagnostics;

namespace MapTracker;

internal static class ScanTimeBudget
{
    internal static bool WithinBudget(long start, int milliseconds) =>
        (double)(Stopwatch.GetTimestamp() - start) * 1000 / Stopwatch.Frequency < milliseconds;
}
