using System;
using System.Collections.Generic;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// User-visible activity text for the live conversion panel (plain language, no debug syntax).
/// </summary>
public static class ConversionLiveStatus
{
    public const string Idle = "Ready";

    public static string Starting(int formatCount)
    {
        // Zero or negative counts are treated as a single format.
        var n = Math.Max(1, formatCount);
        return n <= 1
            ? "Starting conversion…"
            : $"Starting conversion ({n} formats)…";
    }

    /// <summary>
    /// Builds live copy using the format for the current file's export slot (1-based <paramref name="formatIndex1Based"/>).
    /// </summary>
    public static string ForPass(string formatName, int formatIndex1Based, int formatCount, string activityMessage)
    {
        var fmt = string.IsNullOrWhiteSpace(formatName) ? "output" : formatName.Trim();
        var n = Math.Max(1, formatCount);
        // Clamped so a bad index never shows "4 of 3" or "0 of 3".
        var idx = Math.Clamp(formatIndex1Based, 1, n);
        var detail = DescribeActivity(activityMessage, fmt);
        if (n <= 1)
            return detail;
        return $"{detail} ({idx} of {n} formats)";
    }

    /// <summary>
    /// Format for the segment currently running on the current file.
    /// <paramref name="formatsCompletedOnCurrentFile"/> is how many selected formats this file already finished so far.
    /// </summary>
    public static string ForCurrentFormat(IReadOnlyList<string> formatNames, int formatsCompletedOnCurrentFile, string activityMessage)
    {
        if (formatNames == null || formatNames.Count == 0)
            return ForPass("output", 1, 1, activityMessage);

        if (formatNames.Count == 1)
            return ForPass(formatNames[0], 1, 1, activityMessage);

        if (formatsCompletedOnCurrentFile >= 0 && formatsCompletedOnCurrentFile < formatNames.Count)
        {
            var slot = formatsCompletedOnCurrentFile + 1;
            return ForPass(formatNames[formatsCompletedOnCurrentFile], slot, formatNames.Count, activityMessage);
        }

        // An out-of-range completed count falls back to the first format but keeps the
        // multi-format suffix.
        return ForPass(formatNames[0], 1, formatNames.Count, activityMessage);
    }

    public static string PackingArchives() => "Packing converted archives now";

    public static string ExtractingMetadata() => "Extracting metadata…";

    public static string Completed(int successCount)
        => $"Completed: {successCount} files converted";

    public static string Cancelled() => "Conversion cancelled";

    public static string Failed() => "Conversion failed";

    /// <summary>
    /// Which format slot is active for the next job in queue order (jobs × formats flattened).
    /// </summary>
    public static int CurrentFormatSegmentIndex(int completedJobs, int totalJobs, int formatCount)
    {
        var n = Math.Max(1, formatCount);
        // Nothing finished yet, or an empty queue, always maps to the first slot.
        if (totalJobs <= 0 || completedJobs <= 0)
            return 0;

        // Floor of the run's progress fraction times the format count, clamped to the last slot.
        // Example: 5 of 10 jobs with 3 formats gives 1.5, so slot 1. The small epsilon keeps exact
        // boundaries such as 2/3 × 3 from landing just below 2.
        var raw = (int)Math.Floor(Math.Min(1.0, (double)completedJobs / totalJobs) * n + 1e-12);
        if (raw < n)
            return raw;
        return n - 1;
    }

    /// <summary>
    /// Returns how many format slots have fully finished across the whole run based on
    /// <paramref name="completedJobs"/>, at most <paramref name="formatCount"/>.
    /// </summary>
    public static int CompletedFormatSegmentCount(int completedJobs, int totalJobs, int formatCount)
    {
        var n = Math.Max(1, formatCount);
        if (totalJobs <= 0 || completedJobs <= 0)
            return 0;

        // Same rounding as CurrentFormatSegmentIndex but without the clamp, so a finished run
        // returns formatCount.
        return (int)Math.Floor(Math.Min(1.0, (double)completedJobs / totalJobs) * n + 1e-12);
    }

    /// <summary>
    /// Lifetime ticker overlay so it tracks conversions the moment each format slot finishes
    /// (every <c>totalJobs / formatCount</c> completed jobs), instead of jumping to the
    /// (lifetimeAtStart + successJobs) cap only at end of conversion.
    /// </summary>
    public static long LifetimeOverlayForCompletedSegments(long lifetimeAtStart, int completedJobs, int totalJobs, int formatCount, int successJobs)
    {
        var n = Math.Max(1, formatCount);
        var seg = CompletedFormatSegmentCount(completedJobs, totalJobs, n);
        if (seg <= 0)
            return lifetimeAtStart;

        var succ = Math.Max(0, successJobs);
        // Every segment done, so add all successes even if totalJobs did not divide evenly.
        if (seg >= n)
            return lifetimeAtStart + succ;

        // Integer division assumes jobs split evenly across formats. Example: 10 jobs over 3
        // formats gives 3 per segment, floored at 1 so fewer jobs than formats still advance.
        var filesPerSeg = Math.Max(1, totalJobs / n);
        // Capped by successes so the ticker never runs ahead of files that really converted;
        // failed jobs lower the total.
        return lifetimeAtStart + Math.Min(succ, (long)seg * filesPerSeg);
    }

    private static string DescribeActivity(string? activityMessage, string formatName)
    {
        var message = activityMessage?.Trim() ?? "";
        if (message.Length == 0)
            return $"Converting {formatName} files now";

        // Keyword order matters: the first match wins, so a message naming both metadata and
        // failure shows as metadata extraction.
        if (Contains(message, "extract") || Contains(message, "metadata"))
            return ExtractingMetadata();
        if (Contains(message, "prepar"))
            return $"Preparing {formatName} files now";
        if (Contains(message, "cancel"))
            return "Cancelling conversion…";
        if (Contains(message, "archiv") || Contains(message, "zip"))
            return PackingArchives();
        if (Contains(message, "skip"))
            return $"Skipping files that cannot convert to {formatName}";
        if (Contains(message, "fail") || Contains(message, "error"))
            return Failed();

        return $"Converting {formatName} files now";
    }

    private static bool Contains(string haystack, string needle)
        => haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
