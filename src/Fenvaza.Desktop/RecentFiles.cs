/*
 * Builds the recent-documents list. Paths are first filtered by extension and path shape, then up
 * to twenty are probed concurrently on dedicated threads, each probe bounded by a timeout. Files
 * shown to be missing are dropped. A probe that hangs, throws or is cancelled counts as
 * unreachable rather than missing, so the entry stays listed but flagged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvaza.Desktop
{
    /// <summary>
    /// Unreachable marks an entry whose location could not be confirmed, as opposed to one known to
    /// be gone, which ListAsync never builds.
    /// </summary>
    public sealed class RecentFile
    {
        public RecentFile(string path, bool unreachable)
        {
            Path = path;
            Unreachable = unreachable;
        }

        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);
        public bool Unreachable { get; }
    }

    public static class RecentFiles
    {
        /// <summary>
        /// MaxChecked caps how many candidates are probed and MaxShown caps what survives, so
        /// missing files among the first twenty can be backfilled by later ones.
        /// </summary>
        public const int MaxShown = 10;
        public const int MaxChecked = 20;
        public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(2);

        private static readonly string[] Extensions = { ".tix", ".pub", ".zpl", ".prn" };
        private static readonly string[] PdfExtension = { ".pdf" };

        public static bool IsDocument(string path) => HasExtension(path, Extensions);
        public static bool IsImportable(string path) => IsDocument(path) || HasExtension(path, PdfExtension);

        private static bool HasExtension(string path, string[] extensions)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            try
            {
                // Rejects relative paths and drive-relative ones starting with a single backslash,
                // while a double-backslash network path passes; an ArgumentException from the path
                // APIs also yields false.
                if (!Path.IsPathRooted(path) || path.StartsWith("\\", StringComparison.Ordinal) && !path.StartsWith("\\\\", StringComparison.Ordinal)) return false;
                string ext = Path.GetExtension(path);
                return extensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
            }
            catch (ArgumentException) { return false; }
        }

        public static RecentState Check(string path)
        {
            // Missing needs evidence, either an existing parent folder or an existing root; a path
            // on a drive whose root is absent gives Unreachable.
            if (File.Exists(path)) return RecentState.Ok;
            string folder = Path.GetDirectoryName(path);
            if (folder != null && Directory.Exists(folder)) return RecentState.Missing;
            string root = Path.GetPathRoot(path);
            return string.IsNullOrEmpty(root) || !Directory.Exists(root) ? RecentState.Unreachable : RecentState.Missing;
        }

        public static async Task<List<RecentFile>> ListAsync(IEnumerable<string> known, Func<string, RecentState> check, TimeSpan timeout)
        {
            var candidates = known.Where(IsDocument).Take(MaxChecked).ToList();
            // WhenAll returns states in candidate order, so states[i] pairs with candidates[i] and
            // the original ordering survives the filtering.
            RecentState[] states = await Task.WhenAll(candidates.Select(p => CheckWithTimeout(p, check, timeout)));
            return candidates
                .Select((path, i) => (path, state: states[i]))
                .Where(x => x.state != RecentState.Missing)
                .Take(MaxShown)
                .Select(x => new RecentFile(x.path, x.state == RecentState.Unreachable))
                .ToList();
        }

        private static async Task<RecentState> CheckWithTimeout(string path, Func<string, RecentState> check, TimeSpan timeout)
        {
            // LongRunning: uma verificação de rede pendurada não ocupa a pool partilhada
            Task<RecentState> task = Task.Factory.StartNew(() => check(path), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // On timeout the probe keeps running on its thread; the continuation reads Exception
            // so a later fault is observed instead of surfacing as an unobserved task exception.
            if (await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) != task || task.IsFaulted || task.IsCanceled)
            {
                _ = task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return RecentState.Unreachable;
            }
            return task.Result;
        }
    }

    public enum RecentState { Ok, Missing, Unreachable }
}
