/*
 * Flags suspicious files in downloaded Workshop folders by looking only at names, headers and
 * sizes, never running them. Either the whole content root or a chosen set of numeric mod folders
 * is listed, and ScanFiles walks that sequence until maxHits hits are collected. Each file gets at
 * most one hit: a listed extension first, then LooksLikeMzExecutable, then a size of 500 MiB or
 * more. The first two are hard hits and the size one is soft. FormatHits turns a result into
 * bullet text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DayZHygiene.Core
{
    public sealed class WorkshopFileAuditResult
    {
        /// <summary>
        /// Counts only the files visited before the hit cap stopped the walk, not every file under
        /// the root.
        /// </summary>
        public int FilesScanned { get; init; }
        public IReadOnlyList<WorkshopFileAuditHit> Hits { get; init; } = Array.Empty<WorkshopFileAuditHit>();
        /// <summary>
        /// Soft size hits raise HasAnyFlags but not HasHardFlags.
        /// </summary>
        public bool HasHardFlags => Hits.Any(h => h.IsHard);
        public bool HasAnyFlags => Hits.Count > 0;
    }

    /// <summary>
    /// Scans downloaded Workshop files for odd extensions / exe bait without running anything.
    /// </summary>
    public static partial class WorkshopModFileAudit
    {
        public const int MaxHits = 40;
        /// <summary>
        /// 500 × 1024 × 1024 = 524,288,000 bytes; a file of this size or larger gets a soft hit.
        /// </summary>
        public const long SoftLargeBytes = 500L * 1024 * 1024;

        /// <summary>
        /// Matched case-insensitively, so ".EXE" counts; Path.GetExtension returns the leading dot,
        /// matching these entries.
        /// </summary>
        private static readonly HashSet<string> RedFlagExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".sys", ".scr", ".com", ".msi", ".cpl",
            ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
            ".lnk", ".url", ".jar", ".py", ".pyc",
            ".zip", ".rar", ".7z", ".iso", ".img"
        };

        public static WorkshopFileAuditResult ScanWorkshopRoot(string workshopContentRoot, int maxHits = MaxHits)
        {
            // A blank or missing root gives an empty result with zero files scanned instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(workshopContentRoot) || !Directory.Exists(workshopContentRoot))
                return EmptyResult();

            return ScanFiles(workshopContentRoot, EnumerateSafe(workshopContentRoot), maxHits);
        }

        public static WorkshopFileAuditResult ScanModFolders(
            string workshopContentRoot,
            IEnumerable<ulong> workshopIds,
            int maxHits = MaxHits)
        {
            if (string.IsNullOrWhiteSpace(workshopContentRoot) || !Directory.Exists(workshopContentRoot))
                return EmptyResult();

            var files = new List<string>();
            // Zero IDs are dropped and duplicates removed so no folder is listed twice; each
            // folder is named by the decimal ID.
            foreach (var id in workshopIds.Where(i => i != 0).Distinct())
            {
                var dir = Path.Combine(workshopContentRoot, id.ToString());
                if (!Directory.Exists(dir)) continue;
                try
                {
                    // An error while listing one folder is swallowed and the loop goes on with the
                    // next ID.
                    files.AddRange(Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories));
                }
                catch { /* skip unreadable */ }
            }

            // Paths are made relative to the content root, so the first segment of each is the ID
            // folder.
            return ScanFiles(workshopContentRoot, files, maxHits);
        }

        private static WorkshopFileAuditResult EmptyResult() =>
            new() { FilesScanned = 0, Hits = Array.Empty<WorkshopFileAuditHit>() };

        /// <summary>
        /// Errors raised when enumeration starts are caught here; subfolders that are denied or
        /// removed while iterating are skipped.
        /// </summary>
        private static IEnumerable<string> EnumerateSafe(string root)
        {
            try
            {
                // IgnoreInaccessible skips denied folders, and AttributesToSkip = 0 lets hidden
                // and system files through, which the default options would skip.
                return Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        private static WorkshopFileAuditResult ScanFiles(
            string workshopContentRoot,
            IEnumerable<string> files,
            int maxHits)
        {
            var hits = new List<WorkshopFileAuditHit>();
            var scanned = 0;

            foreach (var file in files)
            {
                // The cap is checked before counting, so the walk ends at the file after the last
                // allowed hit; a maxHits of zero or less scans nothing.
                if (hits.Count >= maxHits) break;
                scanned++;

                string rel;
                // If no relative path can be made, the full path is used, so its first segment is
                // not an ID folder and modId ends up null.
                try { rel = Path.GetRelativePath(workshopContentRoot, file); }
                catch { rel = file; }

                // For "12345/addons/x.pbo" folderName is "12345" and modId 12345; a file lying
                // directly in the root yields its own name and usually a null modId.
                var parts = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                    StringSplitOptions.RemoveEmptyEntries);
                var folderName = parts.FirstOrDefault() ?? "";
                ulong? modId = ulong.TryParse(folderName, out var id) ? id : null;

                var ext = Path.GetExtension(file);
                // Only the last extension counts: "a.exe.bak" gives ".bak" and falls through to
                // the header check.
                if (RedFlagExtensions.Contains(ext))
                {
                    hits.Add(new WorkshopFileAuditHit
                    {
                        RelativePath = rel,
                        ModFolderName = folderName,
                        WorkshopId = modId,
                        IsHard = true,
                        Reason = $"Red-flag type ({ext})"
                    });
                    continue;
                }

                // Reached only when the extension did not match; the reason text changes for a
                // file with no extension.
                if (LooksLikeMzExecutable(file))
                {
                    hits.Add(new WorkshopFileAuditHit
                    {
                        RelativePath = rel,
                        ModFolderName = folderName,
                        WorkshopId = modId,
                        IsHard = true,
                        Reason = string.IsNullOrEmpty(ext)
                            ? "Windows executable header (MZ) — no extension"
                            : $"Windows executable header (MZ) inside {ext} file"
                    });
                    continue;
                }

                // A length that cannot be read adds no hit.
                try
                {
                    var len = new FileInfo(file).Length;
                    if (len >= SoftLargeBytes)
                    {
                        hits.Add(new WorkshopFileAuditHit
                        {
                            RelativePath = rel,
                            ModFolderName = folderName,
                            WorkshopId = modId,
                            IsHard = false,
                            Reason = $"Very large file ({len / (1024 * 1024)} MB) — padding sometimes hides droppers"
                        });
                    }
                }
                catch { /* skip */ }
            }

            return new WorkshopFileAuditResult { FilesScanned = scanned, Hits = hits };
        }

        public static string FormatHits(WorkshopFileAuditResult result, int maxLines = 18, bool hardOnly = false)
        {
            // With hardOnly, soft size hits are dropped and the empty message speaks of red-flag
            // files instead.
            var list = hardOnly ? result.Hits.Where(h => h.IsHard).ToList() : result.Hits.ToList();
            if (list.Count == 0)
            {
                return hardOnly ? "No red-flag executables, scripts, or archives in Workshop folders." : "No file-type flags.";
            }

            // Each hit takes two lines; with 25 hits and maxLines 18, 18 are shown followed by "…
            // and 7 more."
            var lines = list.Take(maxLines).Select(h => $"• {h.RelativePath}\n  {h.Reason}").ToList();
            var extra = list.Count - lines.Count;
            var body = string.Join("\n", lines);
            if (extra > 0) body += $"\n… and {extra} more.";
            return body;
        }
    }
}
