/*
 * Saves PNG diagnostic images into timestamp-named run folders under a capture root and copies
 * each image into a "latest" folder. Write checks the name and size, refuses reparse points and
 * checks free disk space, recording the result in StoragePaused. It then caps the size of each
 * folder and deletes the oldest run folders until the folder count and total bytes fit. Only after
 * that does it write both copies; every check that fails returns false.
 */
using System.Globalization;
using System.IO;

namespace PubgRecoilController.Services;

internal sealed class DiagnosticImageStore
{
    private readonly string _captureRoot;
    private readonly Func<long?>? _availableBytes;
    private readonly long _maximumBytes;
    private readonly long _maximumRunBytes;
    private readonly int _retainedRuns;
    internal const int MaximumImageBytes = 8 * 1024 * 1024;
    internal const long MinimumFreeBytes = 512L * 1024 * 1024;

    public DiagnosticImageStore(string captureRoot, Func<long?>? availableBytes = null,
        long maximumBytes = 128L * 1024 * 1024,
        long maximumRunBytes = 16L * 1024 * 1024,
        int retainedRuns = 12)
    {
        _captureRoot = captureRoot;
        _availableBytes = availableBytes;
        _maximumBytes = maximumBytes;
        _maximumRunBytes = maximumRunBytes;
        _retainedRuns = retainedRuns;
    }

    internal bool StoragePaused { get; private set; }

    internal bool Write(string runDirectory, string name, byte[] bytes)
    {
        // The name must be a bare file name ending in .png, and the image must be 1 byte to 8 MiB.
        if (bytes.Length > MaximumImageBytes || bytes.Length == 0 || Path.GetFileName(name) != name ||
            !name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return false;

        var root = Path.GetFullPath(_captureRoot).TrimEnd(Path.DirectorySeparatorChar);
        var run = Path.GetFullPath(runDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // The run folder must be a direct child of the root, and its name must parse as
        // yyyyMMdd_HHmmss_fff.
        if (!string.Equals(Path.GetDirectoryName(run), root, StringComparison.OrdinalIgnoreCase) ||
            !OwnedName(Path.GetFileName(run))) return false;
        Directory.CreateDirectory(root);
        // Symlinks and junctions are refused so that writes are not redirected out of the root.
        if (IsLink(root) || Directory.Exists(run) && IsLink(run)) return false;
        var free = _availableBytes is null ? FreeBytes(root) : _availableBytes();
        // A 1 MiB image needs at least 512 MiB plus 2 MiB free. If the free space is unknown
        // (null), the comparison is false and the write goes ahead.
        StoragePaused = free < MinimumFreeBytes + bytes.Length * 2L;
        if (StoragePaused) return false;

        var latest = Path.Combine(root, "latest");
        if (Directory.Exists(latest) && IsLink(latest)) return false;
        // Create the bounded run and latest destinations before publishing either file.
        Directory.CreateDirectory(run);
        Directory.CreateDirectory(latest);
        var output = Path.Combine(run, name);
        var latestFile = Path.Combine(latest, name);
        if (File.Exists(output) && IsLink(output) || File.Exists(latestFile) && IsLink(latestFile)) return false;
        // The existing file's length is subtracted, so overwriting a file only counts the
        // difference. For example, 15 MiB in the folder, a 2 MiB old file and a 3 MiB new one give
        // exactly 16 MiB, which is allowed.
        if (Size(run) - Length(output) + bytes.Length > _maximumRunBytes ||
            Size(latest) - Length(latestFile) + bytes.Length > _maximumRunBytes) return false;
        var runs = new DirectoryInfo(root).GetDirectories()
            .Where(d => OwnedName(d.Name) && !IsLink(d.FullName)).OrderBy(d => d.Name).ToList();
        var total = runs.Sum(d => Size(d.FullName)) + Size(latest);
        // This is the net growth from writing both copies.
        var files = bytes.Length * 2L - Length(output) - Length(latestFile);
        foreach (var old in runs.Where(d => !string.Equals(d.FullName, run, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            // Pruning stops once the folder count and total bytes fit; the current run folder is
            // never deleted.
            if (runs.Count <= _retainedRuns && total + files <= _maximumBytes) break;
            // Size counts only top-level files, so folders that contain subfolders are left alone.
            if (old.EnumerateDirectories().Any()) continue;
            var length = Size(old.FullName);
            try { old.Delete(true); total -= length; runs.Remove(old); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // Only the byte limit is enforced here, so the folder count can still be above
        // _retainedRuns.
        if (total + files > _maximumBytes) return false;
        File.WriteAllBytes(output, bytes);
        File.WriteAllBytes(latestFile, bytes);
        return true;
    }

    private static bool OwnedName(string name) => DateTime.TryParseExact(name, "yyyyMMdd_HHmmss_fff",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static long Length(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    private static long Size(string directory) => Directory.Exists(directory)
        ? new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.TopDirectoryOnly).Sum(f => f.Length) : 0;

    internal static long? FreeBytes(string path)
    {
        // Returns null when the drive cannot be resolved or read.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
