/*
 * Remembers the SHA-256 of each verified game file together with its length and last-write time,
 * so a startup check does not reread unchanged files. Kept in the game folder as a text file with
 * a line per file: relative path, length, last-write UTC ticks and hash, tab-separated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VelnoLin.Update
{
    internal sealed class HashCache
    {
        private const string FileName = ".obdevia-hashes";
        private readonly string path;
        private readonly object sync = new object();
        private readonly Dictionary<string, (long Length, long Ticks, string Hash)> entries =
            new Dictionary<string, (long, long, string)>(StringComparer.OrdinalIgnoreCase);

        private HashCache(string path)
        {
            this.path = path;
        }

        /// <summary>A missing or unreadable cache file gives an empty cache.</summary>
        public static HashCache Load(string gameRoot)
        {
            var cache = new HashCache(Path.Combine(gameRoot, FileName));
            try
            {
                if (!File.Exists(cache.path))
                    return cache;
                foreach (string line in File.ReadAllLines(cache.path))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length == 4
                        && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long length)
                        && long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out long ticks))
                        cache.entries[parts[0]] = (length, ticks, parts[3]);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Warn("Hash cache ignored: " + ex.Message);
                cache.entries.Clear();
            }
            return cache;
        }

        public void Clear()
        {
            lock (sync)
                entries.Clear();
        }

        /// <summary>
        /// The stored hash, only while the file's length and last-write time still match;
        /// otherwise null.
        /// </summary>
        public string TryGet(string relativePath, FileInfo info)
        {
            lock (sync)
            {
                return entries.TryGetValue(relativePath, out var entry)
                       && entry.Length == info.Length && entry.Ticks == info.LastWriteTimeUtc.Ticks
                    ? entry.Hash
                    : null;
            }
        }

        /// <summary>Thread-safe: the downloads call it concurrently.</summary>
        public void Set(string relativePath, FileInfo info, string hash)
        {
            info.Refresh();
            lock (sync)
                entries[relativePath] = (info.Length, info.LastWriteTimeUtc.Ticks, hash);
        }

        public void Save()
        {
            try
            {
                string[] lines;
                lock (sync)
                    lines = entries.Select(e => string.Join("\t", e.Key,
                        e.Value.Length.ToString(CultureInfo.InvariantCulture),
                        e.Value.Ticks.ToString(CultureInfo.InvariantCulture), e.Value.Hash)).ToArray();
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Warn("Could not save the hash cache: " + ex.Message);
            }
        }
    }
}
