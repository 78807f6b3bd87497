using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace DayZHygiene.Core
{
    public sealed class WorkshopZipProgress
    {
        public int FilesDone { get; init; }
        public int FilesTotal { get; init; }
        public long BytesDone { get; init; }
        public long BytesTotal { get; init; }
        public string CurrentFile { get; init; }

        /// <summary>
        /// Bytes are preferred so progress keeps moving within large files. The file count is used
        /// only when every size is zero or unknown.
        /// </summary>
        public double Fraction =>
            BytesTotal > 0 ? (double)BytesDone / BytesTotal : (FilesTotal <= 0 ? 0 : (double)FilesDone / FilesTotal);
    }

    /// <summary>
    /// Zip the Workshop download tree without compression. Reports both file count and bytes
    /// so the UI can keep moving on large .pak files.
    /// </summary>
    public static class WorkshopZipBackup
    {
        /// <summary>
        /// Unreadable files add nothing, so the estimate can be lower than the real size.
        /// </summary>
        public static long EstimateBytes(string workshopRoot)
        {
            if (!Directory.Exists(workshopRoot)) return 0;
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(workshopRoot, "*", SearchOption.AllDirectories))
            {
                try { total += new FileInfo(file).Length; }
                catch { /* skip */ }
            }
            return total;
        }

        public static async Task ZipAsync(
            string workshopRoot,
            string zipPath,
            IProgress<WorkshopZipProgress>? progress = null,
            CancellationToken ct = default)
        {
            if (!Directory.Exists(workshopRoot))
                throw new DirectoryNotFoundException("Workshop folder not found.");

            var files = new List<string>(Directory.EnumerateFiles(workshopRoot, "*", SearchOption.AllDirectories));
            long bytesTotal = 0;
            // Sizes are captured before zipping. Progress uses these figures, not the bytes
            // actually copied.
            var sizes = new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                try
                {
                    var len = new FileInfo(f).Length;
                    sizes[f] = len;
                    bytesTotal += len;
                }
                catch { sizes[f] = 0; }
            }

            var parent = Path.GetDirectoryName(Path.GetFullPath(zipPath));
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            // The archive is rebuilt from scratch each time beside the target, and replaces it only
            // once it is whole: a cancel or an error keeps the previous backup. Create mode would
            // fail on an existing file.
            var partPath = zipPath + ".part";
            if (File.Exists(partPath)) File.Delete(partPath);

            var zipping = Task.Run(() =>
            {
                using (var archive = ZipFile.Open(partPath, ZipArchiveMode.Create))
                {
                    long bytesDone = 0;
                    for (var i = 0; i < files.Count; i++)
                    {
                        // Checked once per file, so cancel takes effect only between files.
                        ct.ThrowIfCancellationRequested();

                        var full = files[i];
                        var rel = Path.GetRelativePath(workshopRoot, full);
                        // Zip entry names use forward slashes whatever the host separator.
                        var entryName = rel.Replace('\\', '/');

                        // A file that is locked or cannot be read fails the backup: an archive
                        // without it, or with it cut short, is not a backup.
                        var entry = archive.CreateEntry(entryName, CompressionLevel.NoCompression);
                        using (var dest = entry.Open())
                        // ReadWrite sharing lets files still open in the game or store client be read.
                        using (var source = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            source.CopyTo(dest);

                        bytesDone += sizes.TryGetValue(full, out var len) ? len : 0;
                        progress?.Report(new WorkshopZipProgress
                        {
                            FilesDone = i + 1,
                            FilesTotal = files.Count,
                            BytesDone = bytesDone,
                            BytesTotal = bytesTotal,
                            CurrentFile = rel
                        });
                    }
                }
            }, ct);
            try { await zipping.ConfigureAwait(false); }
            catch
            {
                File.Delete(partPath);
                throw;
            }
            File.Move(partPath, zipPath, overwrite: true);
        }
    }
}
