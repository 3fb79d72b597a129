/*
 * Checks a path chosen for saving a project and returns it in normalized form, throwing when it
 * must not be written. Every path involved goes through NormalizeLocalPath and then
 * EnsureSafeAncestors. The destination is then compared case-insensitively with the master and
 * rendition inputs, the previous scan report and the current report. Save and Save As differ only
 * in how they treat the project's own original path.
 */
using System.IO;
using RenditionProof.Core;

namespace RenditionProof.Desktop;

public static class ProjectSaveTarget
{
    public static string Validate(ProjectSpec project, string path, string? originalProjectPath, string? currentReportPath, bool saveAs)
    {
        ArgumentNullException.ThrowIfNull(project);
        var destination = NormalizeLocalPath(path);
        var extension = Path.GetExtension(destination);
        if (!extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".yaml", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".yml", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Choose a JSON, YAML, or YML project file.", nameof(path));
        }
        // A blank original path becomes null, so the comparisons below never match it.
        var originalPath = string.IsNullOrWhiteSpace(originalProjectPath) ? null : NormalizeLocalPath(originalProjectPath);
        // This is true only for a plain Save back to the original file. It relaxes the
        // folder-containment rule below, so a project already stored inside a source folder can
        // still be updated in place.
        var overwriteExisting = !saveAs && destination.Equals(originalPath, StringComparison.OrdinalIgnoreCase);
        if (saveAs && destination.Equals(originalPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Save As needs a different project file. Use Save to update the current project.");
        }
        // This runs after the Save As check, so a Save As to the same file is rejected before the
        // file system is touched.
        EnsureSafeAncestors(destination, true);
        // This only blocks an existing file with the report's name; a new file with that name
        // passes this check.
        if (File.Exists(destination) && Path.GetFileName(destination).Equals(JsonReportWriter.FileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("An existing scan report filename cannot be overwritten by a project file. Choose another name or directory.");
        }
        // The master path is put in front of the rendition paths, so it is checked first. Blank
        // entries are skipped.
        foreach (var sourcePath in project.Renditions.Select(static rendition => rendition.Path).Prepend(project.Master.Path))
        {
            if (string.IsNullOrWhiteSpace(sourcePath)) continue;
            var source = NormalizeLocalPath(Path.GetFullPath(sourcePath));
            EnsureSafeAncestors(source, false);
            // A separator is appended so a sibling with a shared prefix does not count as inside
            // the folder. For example, C:\media\clip gives C:\media\clip\, which does not match
            // C:\media\clip2.json.
            var sourceFolder = Path.EndsInDirectorySeparator(source) ? source : source + Path.DirectorySeparatorChar;
            if (destination.Equals(source, StringComparison.OrdinalIgnoreCase)
                || (!overwriteExisting && destination.StartsWith(sourceFolder, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("Choose an independent project file outside the source input files and folders.");
            }
        }
        if (!string.IsNullOrWhiteSpace(project.PreviousScanPath))
        {
            var previous = NormalizeLocalPath(Path.GetFullPath(project.PreviousScanPath));
            EnsureSafeAncestors(previous, false);
            if (destination.Equals(previous, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The previous scan report cannot be overwritten by a project file.");
            }
        }
        if (!string.IsNullOrWhiteSpace(currentReportPath))
        {
            var report = NormalizeLocalPath(currentReportPath);
            EnsureSafeAncestors(report, false);
            // Here the destination has already passed the extension check, so its directory name
            // is not null.
            var sameDirectory = Path.GetDirectoryName(destination)!.Equals(Path.GetDirectoryName(report), StringComparison.OrdinalIgnoreCase);
            if (destination.Equals(report, StringComparison.OrdinalIgnoreCase)
                || (sameDirectory && Path.GetFileName(destination).StartsWith("renditionproof-report.", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("A generated scan report cannot be overwritten by a project file. Choose another name or directory.");
            }
        }
        return destination;
    }

    /// <summary>
    /// Walks from the path itself up to the drive root, where GetDirectoryName returns null.
    /// Entries that do not exist are skipped, so a new file inside new folders can pass.
    /// </summary>
    private static void EnsureSafeAncestors(string path, bool isDestination)
    {
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                // Sources and reports get InvalidDataException, while the destination gets
                // IOException, so callers can tell them apart.
                if (!isDestination) throw new InvalidDataException("Source inputs or reports use an alias. Choose direct local paths without symbolic links or reparse points.");
                throw new IOException("Choose a local project file without symbolic links or reparse-point ancestors.");
            }
            // The file-or-folder and read-only rules below apply only to the destination.
            if (!isDestination) continue;
            var destination = current.Equals(path, StringComparison.OrdinalIgnoreCase);
            if (destination && (attributes & FileAttributes.Directory) != 0) throw new IOException("The project destination is a directory. Choose a project file.");
            if (!destination && (attributes & FileAttributes.Directory) == 0) throw new IOException("A project destination ancestor is a file. Choose a writable local folder.");
            if (destination && (attributes & FileAttributes.ReadOnly) != 0) throw new IOException("The project file is read-only. Choose another file or remove its read-only setting.");
        }
    }

    private static string NormalizeLocalPath(string path)
    {
        // Only drive-letter paths pass, such as C:\ or C:/. UNC paths, a colon after the drive,
        // quote or wildcard characters, and control characters are all refused.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':'
            || (path[2] is not '\\' and not '/') || path.IndexOf(':', 2) >= 0 || path.IndexOfAny(['"', '<', '>', '|', '*', '?']) >= 0
            || path.Any(char.IsControl))
        {
            throw new ArgumentException("Choose an absolute local project file without unsafe characters.", nameof(path));
        }
        var normalized = path.Replace('/', '\\');
        // Segments are checked after the three-character root, so the drive prefix never counts as
        // a segment.
        if (normalized[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Any(static part =>
            part is "." or ".." || part.EndsWith(' ') || part.EndsWith('.') || IsDeviceName(part)))
        {
            throw new ArgumentException("Choose a project file without unsafe path segments or device names.", nameof(path));
        }
        // TrimEndingDirectorySeparator keeps a bare root such as C:\ unchanged. This keeps the
        // result usable by GetPathRoot on the next line.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(normalized));
        var root = Path.GetPathRoot(fullPath)!;
        // A mapped network drive passes the syntax checks above, so the drive type is checked
        // separately.
        if (new DriveInfo(root).DriveType == DriveType.Network) throw new IOException("Projects must be saved to a local drive, not a network destination.");
        return fullPath;
    }

    private static bool IsDeviceName(string segment)
    {
        // Only the part before the first dot counts, with trailing spaces trimmed. For example,
        // "nul .txt" gives "nul", and "com1.json" gives "com1".
        var stem = segment.Split('.', 2)[0].TrimEnd(' ');
        return stem.Equals("CON", StringComparison.OrdinalIgnoreCase) || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || ((stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && stem.Length == 4 && stem[3] is >= '1' and <= '9' or '\u00b9' or '\u00b2' or '\u00b3');
    }
}
