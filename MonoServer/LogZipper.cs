using Lorralor.Assemble.Model.Compatibility;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Creates a ZIP from files in a folder that match a file_pattern.
/// Optimizations:
///  - Builds/zips into TransferLog.tmp then replaces/moves TransferLog.zip at the end
///  - Holds a lock on TransferLog.zip.lock while writing TransferLog.tmp so other servers aren't in read/work conflict with temp file
///  - Uses single process-wide gate to avoid concurrent runs inside same process
///  - Checks disk fill ratio before and projected after the temp zip write (bail if exceeding max_used_fraction = default 0.99 = 99%)
/// </summary>
public static class LogZipper
{
    /// <summary>
    /// Process-wide single permit shared by every caller and folder. A second call while one is
    /// running returns null at once instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Returns the zip path on success. Returns null when this process or another holder of the
    /// lock file is already zipping. Throws when the folder is missing, the disk check fails, a
    /// file cannot be read, or ct is cancelled.
    /// </summary>
    public static async Task<string> ZipAsync(
        string logFolder,
        string filePattern,                 // e.g. "TransferLog.Meter.Log.Status.*.txt"
        double maxUsedFraction = 0.99,
        CancellationToken ct = default)
    {
        if (!Directory.Exists(logFolder))
            throw new DirectoryNotFoundException(logFolder);

        // Prevent same-process concurrent runs (fastest + simple)
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
            return null; // already running

        // These names are fixed and do not depend on filePattern, so zipping two patterns in the
        // same folder publishes to the same TransferLog.zip.
        string tmpPath = Path.Combine(logFolder, "TransferLog.tmp");       // temp zip output file name
        string zipPath = Path.Combine(logFolder, "TransferLog.zip");       // final zip output file name
        string zipLockPath = Path.Combine(logFolder, "TransferLog.zip.lock");// zip temp output file lock file name

        FileStream lockStream = null;

        // The gate is taken before this try, so the finally releases it exactly once, and only
        // when it was acquired.
        try
        {
            // Lock TransferLog.zip.lock while we work so any other server is locking out zip work conflict with temp zip file
            // Avoids temp output file name conflict between producers
            lockStream = TryAcquireLock(zipLockPath);
            if (lockStream == null)
                return null; // already running

            // Gather the files matching the pattern that still exist
            var files = Directory.EnumerateFiles(logFolder, filePattern)
                .Select(p => new FileInfo(p))
                .Where(f => f.Exists)
                .ToList();

            // Checks for sufficient disk space as well as disk fill ratio before and projected after temp zip write (bail if exceeding max_used_fraction = default 0.99 = 99%) 
            EnsureDiskSpaceOrThrow(logFolder, files, maxUsedFraction);

            // Also clean-up any previous temp file left from previous zip run
            TryDelete(tmpPath);

            // Writes temp zip file
            await Task.Run(() =>
            {
                // Both usings must close before publishing, because disposing the ZipArchive
                // writes the central directory the file needs to be a valid zip.
                using (var tmpFs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var archive = new ZipArchive(tmpFs, ZipArchiveMode.Create, leaveOpen: false))
                {
                    // The file search is non-recursive, so base names are unique within the
                    // archive.
                    foreach (var f in files)
                    {
                        // Cancellation is checked only between files. A file already being copied
                        // is copied to the end.
                        ct.ThrowIfCancellationRequested();

                        // Note: the entry name inside the zip is f.Name (base filename)
                        var entry = archive.CreateEntry(f.Name, CompressionLevel.Optimal);
                        using (var entryStream = entry.Open())
                        using (var fileStream = f.OpenRead())
                        {
                            fileStream.CopyTo(entryStream);
                        }
                    }
                }
            }, ct).ConfigureAwait(false);

            // Atomic publish: replace or move temp into final zip name
            ReplaceAtomically(tmpPath, zipPath);

            // After a successful publish the temp file no longer exists, so the TryDelete in
            // finally does nothing on this path.
            return zipPath;
        }
        finally
        {
            // Always clean leftover temp if something failed midway (only when we held the lock)
            if (lockStream != null)
                TryDelete(tmpPath);

            // release locks
            lockStream?.Dispose();
            _gate.Release();
        }
    }

    /// <summary>
    /// Any failure to open or lock, not only contention, yields null, and the caller reports that
    /// as already running. The returned stream holds the lock until it is disposed.
    /// </summary>
    private static FileStream TryAcquireLock(string lockPath)
    {
        try
        {
            var fs = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            fs.Lock(0, 0); // non-blocking OS lock
            return fs;
        }
        catch
        {
            return null; // another process holds it
        }
    }

    /// <summary>
    /// tmp and zip sit in the same folder, so Replace and Move both stay on one volume.
    /// </summary>
    private static void ReplaceAtomically(string tmp, string zip)
    {
        // On Linux: move replaces atomically if same filesystem.
        // For maximum supportability, use Replace if destination exists.
        if (File.Exists(zip))
        {
            // Backup then atomic replace
            var backup = zip + ".bak";
            // Clears a backup left by an earlier run. The backup is deleted again once the replace
            // succeeds.
            TryDelete(backup);
            File.Replace(tmp, zip, backup, ignoreMetadataErrors: true);
            TryDelete(backup);
        }
        else
        {
            File.Move(tmp, zip);
        }
    }

    /// <summary>
    /// Swallows every error, so a locked file is silently left in place.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ }
    }
    private static void EnsureDiskSpaceOrThrow(string folder, System.Collections.Generic.List<System.IO.FileInfo> files, double maxUsedFraction)
    {
        var space = Lorralor.Assemble.Model.Compatibility.FileSystemSpace.Get(folder);

        // Pre-check: don't even start if already too full
        if (space.UsedFraction >= maxUsedFraction)
            throw new System.IO.IOException($"Filesystem already {(space.UsedFraction * 100):F2}% full.");

        // Example: 100 MB of logs plus the 4 MB margin gives reserveNeeded = 104 MB, and at least
        // that much must be available.
        long srcBytes = files.Where(f => f.Exists).Sum(f => f.Length);

        // Safety margin for metadata, zip structures, flushing, etc.
        long safetyMargin = 4L * 1024 * 1024;

        // Worst-case output estimate (zip can grow slightly; this covers typical overhead)
        long reserveNeeded = srcBytes + safetyMargin;

        if (space.AvailableBytes < reserveNeeded)
            throw new System.IO.IOException("Not enough free space for zip.");

        // Post-check style guard: estimate if the target zip write would push us over the threshold
        double projectedUsedFraction = (space.UsedBytes + reserveNeeded) / (double)space.TotalBytes;
        // Example: on a 1000 GB disk with 940 GB used and a 50 GB reserve, (940 + 50) / 1000 =
        // 0.99, which reaches the default limit and throws.
        if (projectedUsedFraction >= maxUsedFraction)
            throw new System.IO.IOException("Zip would push filesystem past limit.");
    }
}
