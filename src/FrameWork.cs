/*
 * Spreads work across frames. StableSort is a bottom-up merge sort written as an iterator that
 * pauses every 64 element moves, and Advance steps such an iterator within a time and item budget.
 * The caller keeps the enumerator, and Advance disposes it and sets it to null once finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MapTracker;

// Small frame-budgeted workers. Enumerators preserve only the local position needed to
// resume.
internal static class FrameWork {
    internal static IEnumerable<byte> StableSort<T>(T[] values, int count, Comparison<T> compare) {
        if (count < 2) yield break;
        var aux = new T[count]; var source = values; var destination = aux; int operations = 0;
        for (int width = 1; width < count; width = width > count / 2 ? count : width * 2) {
            for (int start = 0; start < count; start += width << 1) {
                int middle = Math.Min(start + width, count), end = Math.Min(start + (width << 1), count), left = start, right = middle;
                for (int output = start; output < end; output++) {
                    // Taking the left element on ties (compare <= 0) keeps equal items in their
                    // original order.
                    destination[output] = right >= end || (left < middle && compare(source[left], source[right]) <= 0) ? source[left++] : source[right++];
                    if (++operations == 64) { operations = 0; yield return 0; }
                }
            }
            (source, destination) = (destination, source);
        }
        // After an odd number of passes the result sits in aux, so it is copied back; for example,
        // count 5 runs widths 1, 2 and 4.
        if (!ReferenceEquals(source, values))
            for (int i = 0; i < count; i++) { values[i] = source[i]; if (++operations == 64) { operations = 0; yield return 0; } }
    }
    internal static bool Advance(ref IEnumerator<byte> work, int milliseconds, int maximumItems = 512, Func<long> clock = null) {
        if (work == null) return true;
        long start = clock == null ? Stopwatch.GetTimestamp() : clock();
        for (int item = 0; item < maximumItems; item++) {
            if (!work.MoveNext()) { work.Dispose(); work = null; return true; }
            // A custom clock must count in Stopwatch ticks.
            if (((clock == null ? Stopwatch.GetTimestamp() : clock())-start) * 1000.0 / Stopwatch.Frequency >= milliseconds) break;
        }
        return false;
    }
}
