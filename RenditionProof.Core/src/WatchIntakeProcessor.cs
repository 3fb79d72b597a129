/*
 * Scans an intake directory for manifest files, runs a caller-supplied scan on each new or changed
 * one, and records the result in a watch state document. ProcessOnceAsync checks the
 * configuration, lists matching files, captures a stable snapshot of each one, skips those whose
 * path and hash are already recorded, and writes each outcome to the state, saving it after every
 * item. WatchOutputRetention checks that a state entry's output directory is one of these
 * per-manifest report folders before the caller acts on it.
 */
namespace RenditionProof.Core;

using System.IO;

public static class WatchIntakeProcessor
{
    /// <summary>
    /// Rejects settings that would let the scan read its own output or reach outside the intake
    /// folder. Each pattern must be a bare filename mask such as "*.json", with no root, separator
    /// or "..".
    /// </summary>
    public static void ValidateConfiguration(string intakeDirectory, string outputRoot, IReadOnlyList<string> patterns)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(intakeDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputRoot);
        ArgumentNullException.ThrowIfNull(patterns);
        var intake = Path.GetFullPath(intakeDirectory);
        if (!Directory.Exists(intake))
        {
            throw new DirectoryNotFoundException($"Watch directory does not exist: {intake}");
        }
        // The output root may not be the intake folder itself or anything below it.
        if (IsSameOrDescendant(Path.GetFullPath(outputRoot), intake))
        {
            throw new ArgumentException("Watch output must be outside the intake directory.", nameof(outputRoot));
        }
        if (patterns.Count == 0)
        {
            throw new ArgumentException("At least one watch pattern is required.", nameof(patterns));
        }
        foreach (var pattern in patterns)
        {
            if (string.IsNullOrWhiteSpace(pattern) || Path.IsPathRooted(pattern)
                || pattern.Contains(Path.DirectorySeparatorChar) || pattern.Contains(Path.AltDirectorySeparatorChar)
                || pattern.Contains("..", StringComparison.Ordinal))
            {
                throw new ArgumentException($"Watch pattern must be a top-level filename pattern: {pattern}", nameof(patterns));
            }
        }
    }

    /// <summary>
    /// Handles one pass over the intake folder and returns counts of processed, findings-failed,
    /// input-error and skipped files. Calls run in sorted path order, one at a time, and the state
    /// is saved after each processed item.
    /// </summary>
    public static async Task<WatchCycleSummary> ProcessOnceAsync(
        string intakeDirectory, string outputRoot, IReadOnlyList<string> patterns, TimeSpan settleTime,
        WatchStateDocument state, Func<WatchManifestSnapshot, string, CancellationToken, Task<bool>> executeScanAsync,
        IProgress<WatchIntakeEvent>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(settleTime, TimeSpan.Zero);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(executeScanAsync);
        ValidateConfiguration(intakeDirectory, outputRoot, patterns);
        var fullIntake = Path.GetFullPath(intakeDirectory);
        var fullOutput = Path.GetFullPath(outputRoot);
        Directory.CreateDirectory(fullOutput);
        // Distinct removes a file matched by more than one pattern, so "a.json" matched by both
        // "*.json" and "a*" is handled once. Sorting fixes the processing order.
        var candidates = patterns.SelectMany(pattern => Directory.EnumerateFiles(fullIntake, pattern, SearchOption.TopDirectoryOnly))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
        int processed = 0, findingsFailed = 0, inputErrors = 0, skipped = 0;
        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var snapshot = await WatchStateSerializer.TryCaptureStableManifestAsync(candidate, settleTime, cancellationToken).ConfigureAwait(false);
            // A file is skipped when no snapshot comes back or when a state entry already has the
            // same path and hash. The same path with a new hash is processed again.
            if (snapshot is null || state.Entries.Any(entry => entry.ManifestPath.Equals(snapshot.Path, StringComparison.OrdinalIgnoreCase) && entry.ManifestSha256.Equals(snapshot.Sha256, StringComparison.OrdinalIgnoreCase)))
            {
                skipped++;
                continue;
            }
            // Output folders are named from the file name and the hash prefix: "My Project.json"
            // becomes "my-project-json-" followed by the first 20 characters of the hash. This is
            // the name shape that the retention check expects.
            var outputPath = Path.Combine(fullOutput, $"{Slug(Path.GetFileName(snapshot.Path))}-{snapshot.Sha256[..20]}");
            progress?.Report(new WatchIntakeEvent(snapshot.Path, outputPath, null, "Processing"));
            string? error = null;
            using (var itemOperation = RuntimeLog.Begin("watch", "watch_item", snapshot.Path, outputPath))
            {
                WatchIntakeOutcome outcome;
                try
                {
                    var hasFindings = await executeScanAsync(snapshot, outputPath, cancellationToken).ConfigureAwait(false);
                    outcome = hasFindings ? WatchIntakeOutcome.FindingsFailed : WatchIntakeOutcome.Completed;
                    if (hasFindings)
                    {
                        findingsFailed++;
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
                {
                    itemOperation.End("failed", exception);
                    outcome = WatchIntakeOutcome.InputError;
                    error = string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : exception.Message;
                    inputErrors++;
                }
                catch (OperationCanceledException exception)
                {
                    itemOperation.End("cancelled", exception);
                    throw;
                }
                processed++;
                // Removing the old entries for this path first leaves one entry per manifest path,
                // which the retention check's single-reference rule depends on.
                state.Entries.RemoveAll(entry => entry.ManifestPath.Equals(snapshot.Path, StringComparison.OrdinalIgnoreCase));
                state.Entries.Add(new WatchStateEntry
                {
                    ManifestPath = snapshot.Path, ManifestSha256 = snapshot.Sha256, ManifestSizeBytes = snapshot.SizeBytes,
                    ManifestLastWriteTimeUtc = snapshot.LastWriteTimeUtc, ProcessedAtUtc = DateTimeOffset.UtcNow,
                    OutputPath = outputPath, Outcome = outcome, Error = error
                });
                try
                {
                    // Saving after each item keeps earlier results even if a later item stops the
                    // pass.
                    await WatchStateSerializer.SaveAsync(state, fullOutput, cancellationToken).ConfigureAwait(false);
                    itemOperation.End(outcome == WatchIntakeOutcome.FindingsFailed ? "quality_findings" : "completed");
                }
                catch (OperationCanceledException exception)
                {
                    itemOperation.End("cancelled", exception);
                    throw;
                }
                catch (Exception exception)
                {
                    itemOperation.End("failed", exception);
                    throw;
                }
                await RuntimeLog.FlushAsync().ConfigureAwait(false);
                progress?.Report(new WatchIntakeEvent(snapshot.Path, outputPath, outcome, error ?? outcome.ToString()));
                // Clears the error so that the next item starts without one.
                error = null;
            }
        }
        return new WatchCycleSummary(processed, findingsFailed, inputErrors, skipped);
    }

    /// <summary>
    /// The separator is added before the prefix test, so a candidate "C:\inbox" is not treated as
    /// inside "C:\in". Trailing separators are trimmed so "C:\in\" and "C:\in" count as the same
    /// folder.
    /// </summary>
    private static bool IsSameOrDescendant(string candidate, string directory)
    {
        var fullCandidate = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(fullCandidate, fullDirectory, StringComparison.OrdinalIgnoreCase) || fullCandidate.StartsWith($"{fullDirectory}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns each non-letter and non-digit into "-", merges runs of dashes and trims dashes from
    /// both ends. "  A__B  " becomes "a-b". If nothing is left, as with "---", the result is
    /// "project".
    /// </summary>
    private static string Slug(string value)
    {
        var slug = new string(value.Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray());
        while (slug.Contains("--", StringComparison.Ordinal))
        {
            slug = slug.Replace("--", "-", StringComparison.Ordinal);
        }
        return string.IsNullOrWhiteSpace(slug.Trim('-')) ? "project" : slug.Trim('-');
    }
}

public static class WatchOutputRetention
{
    /// <summary>
    /// Returns the full path of an entry's output folder only when every check passes, and throws
    /// InvalidOperationException otherwise. The folder must be a direct child of the output root
    /// and be referenced by exactly one loaded entry. It must exist, must not be a reparse point,
    /// must end in a hash prefix and must hold the JSON report.
    /// </summary>
    public static string ValidateManagedOutputDirectory(
        string outputRoot, WatchStateDocument state, WatchStateEntry entry)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputRoot);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(entry);

        var root = Path.GetFullPath(outputRoot).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var target = Path.GetFullPath(entry.OutputPath).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Directory.GetParent(target)?.FullName.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (parent is null || !string.Equals(parent, root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Retention is limited to a watch output root's direct child directories.");
        }
        // Contains uses reference equality on this class, so the entry must be the same object
        // that is held in the loaded state.
        if (!state.Entries.Contains(entry) || state.Entries.Count(candidate =>
            string.Equals(Path.GetFullPath(candidate.OutputPath).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                target, StringComparison.OrdinalIgnoreCase)) != 1)
        {
            throw new InvalidOperationException(
                "Retention requires one unshared output referenced by the loaded watch state.");
        }
        if (!Directory.Exists(target))
        {
            throw new DirectoryNotFoundException($"Watch output directory does not exist: {target}");
        }
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("Retention refuses output directories that are reparse points.");
        }

        var name = Path.GetFileName(target);
        // For "my-project-json-0123456789abcdef0123" the suffix is the last 20 characters. It must
        // be 12 or 20 hex characters long and must be a prefix of the entry's hash.
        var suffixStart = name.LastIndexOf('-');
        var suffix = suffixStart < 0 ? string.Empty : name[(suffixStart + 1)..];
        if (suffix.Length is not (12 or 20) || suffix.Any(character => !Uri.IsHexDigit(character))
            || !entry.ManifestSha256.StartsWith(suffix, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(target, JsonReportWriter.FileName)))
        {
            throw new InvalidOperationException(
                "Retention target is not a verified RenditionProof watch report directory.");
        }
        return target;
    }
}
