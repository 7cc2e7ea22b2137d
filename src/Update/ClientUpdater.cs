/*
 * Brings a game folder in line with a downloaded manifest. RunAsync validates the list,
 * FindOutdatedFiles compares each local file's size and SHA-256, reusing hashes from a cache
 * loaded for the folder, and DownloadAsync fetches mismatches four at a time. Each file streams
 * into a .obdevia-part sibling while its length and hash are checked, is then swapped into place,
 * and gets up to three attempts. The hash cache is shared by both passes and saved whether or not
 * the run succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelnoLin.Update
{
    /// <summary>Applies the patch described by the update manifest into the game folder.</summary>
    internal sealed class ClientUpdater
    {
        /// <summary>
        /// Lowercase-only, so entries are lowercased before matching; ToHex produces lowercase too,
        /// keeping comparisons ordinal.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-f]{64}$", RegexOptions.Compiled);
        /// <summary>
        /// Suffix of the temporary file a download writes before it replaces the real one; stale
        /// ones are deleted during verification.
        /// </summary>
        private const string PartialSuffix = ".obdevia-part";
        private readonly HttpClient http;

        public ClientUpdater(HttpClient http)
        {
            this.http = http;
        }

        public async Task<UpdateResult> RunAsync(string gameRoot, bool fullCheck, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            progress.Report(new UpdateProgress { Stage = UpdateStage.FetchingManifest });
            UpdateManifest manifest = await FetchManifestAsync(token).ConfigureAwait(false);

            var cache = HashCache.Load(gameRoot);
            // Clear runs before verification, so no hash stored by earlier runs is reused and
            // matching-size files are hashed again.
            if (fullCheck)
                cache.Clear();

            try
            {
                // Verification hashes files synchronously, so it runs on the thread pool to keep
                // the caller's thread free.
                List<ManifestEntry> pending = await Task.Run(() => FindOutdatedFiles(gameRoot, manifest, cache, progress, token), token).ConfigureAwait(false);
                if (pending.Count > 0)
                {
                    // Both checks run only when something must be downloaded, so a complete
                    // install verifies even with the game open or a full disk.
                    EnsureGameIsClosed();
                    EnsureFreeSpace(gameRoot, pending.Sum(entry => entry.Size));
                    await DownloadAsync(gameRoot, pending, cache, progress, token).ConfigureAwait(false);
                }
                progress.Report(new UpdateProgress { Stage = UpdateStage.Completed, Done = 1, Total = 1 });
                Logger.Info("Client verified: version " + manifest.Version + ", " + manifest.Files.Count + " files, " + pending.Count + " updated");
                return new UpdateResult { Version = manifest.Version, FilesUpdated = pending.Count };
            }
            finally
            {
                // In finally, so hashes computed before a failure or cancellation are kept for the
                // next run.
                cache.Save();
            }
        }

        private async Task<UpdateManifest> FetchManifestAsync(CancellationToken token)
        {
            string url = "https://game-portal.example/updates/manifest.json?t=" + DateTime.UtcNow.Ticks;
            try
            {
                using (HttpResponseMessage response = await http.GetAsync(url, token).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new UpdateException("Atualização indisponível (" + (int)response.StatusCode + ").");
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    UpdateManifest parsed;
                    try { parsed = UpdateManifest.Parse(body); }
                    catch (Exception parseError) when (parseError is SerializationException || parseError is ArgumentException)
                    { throw new UpdateException("Lista de atualização inválida.", parseError); }
                    // A missing or empty file list is an error rather than a no-op, so a blank
                    // manifest can never mark the client as verified.
                    if (parsed?.Files == null || parsed.Files.Count == 0)
                        throw new UpdateException("Lista de atualização vazia.");
                    foreach (ManifestEntry entry in parsed.Files)
                    {
                        // The assignment inside the check lowercases each hash in place, so
                        // uppercase hex is accepted and later ordinal comparisons match; a size of
                        // 0 is allowed, and only negative sizes fail.
                        if (entry == null || string.IsNullOrWhiteSpace(entry.Path) || entry.Size < 0 || entry.Sha256 == null
                            || !Sha256Pattern.IsMatch(entry.Sha256 = entry.Sha256.ToLowerInvariant()))
                            throw new UpdateException("Lista de atualização contém uma entrada inválida.");
                    }
                    return parsed;
                }
            }
            catch (HttpRequestException ex)
            {
                throw new UpdateException("Não foi possível conectar ao servidor de atualização.", ex);
            }
        }

        private static List<ManifestEntry> FindOutdatedFiles(string gameRoot, UpdateManifest manifest, HashCache cache, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            var pending = new List<ManifestEntry>();
            int total = manifest.Files.Count;
            int checkedCount = 0;

            using (SHA256 sha = SHA256.Create())
            {
                foreach (ManifestEntry entry in manifest.Files)
                {
                    token.ThrowIfCancellationRequested();

                    // Throws for paths that escape the game folder, which aborts the whole
                    // verification.
                    string local = ResolveLocalPath(gameRoot, entry.Path);
                    // Leftover partial download from an interrupted update.
                    DeleteIfExists(local + PartialSuffix);

                    var info = new FileInfo(local);
                    if (!info.Exists)
                    {
                        pending.Add(entry);
                    }
                    else if (!entry.IsDownloadOnce)
                    {
                        // Reached only for files not marked download-once, which count as current
                        // as soon as they exist; a size mismatch skips hashing entirely.
                        if (info.Length != entry.Size)
                        {
                            pending.Add(entry);
                        }
                        else
                        {
                            // A null result means no usable cached hash, so the file is read in
                            // full and the result is stored against its current FileInfo.
                            string actual = cache.TryGet(entry.Path, info);
                            if (actual == null)
                            {
                                actual = ComputeSha256(sha, local);
                                cache.Set(entry.Path, info, actual);
                            }
                            if (!string.Equals(actual, entry.Sha256, StringComparison.Ordinal))
                                pending.Add(entry);
                        }
                    }

                    checkedCount++;
                    // Reports every 25th file and the last one, e.g. 60 files report at 25, 50 and
                    // 60.
                    if (checkedCount % 25 == 0 || checkedCount == total)
                        progress.Report(new UpdateProgress { Stage = UpdateStage.Verifying, Done = checkedCount, Total = total, FilesDone = checkedCount, FilesTotal = total });
                }
            }
            return pending;
        }

        private async Task DownloadAsync(string gameRoot, List<ManifestEntry> pending, HashCache cache, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            // Max with 1 keeps Total positive when every pending file has size 0.
            long totalBytes = Math.Max(1, pending.Sum(entry => entry.Size));
            long downloadedBytes = 0;
            int filesDone = 0;

            // Called from several downloads at once, so the counters are read with Interlocked and
            // Volatile to see the latest values.
            void Report()
            {
                progress.Report(new UpdateProgress
                {
                    Stage = UpdateStage.Downloading,
                    Done = Interlocked.Read(ref downloadedBytes),
                    Total = totalBytes,
                    FilesDone = Volatile.Read(ref filesDone),
                    FilesTotal = pending.Count
                });
            }
            Report();

            // At most four files download concurrently; the rest wait on the semaphore.
            var throttle = new SemaphoreSlim(LauncherConfig.ParallelDownloads);
            try
            {
                // ToList starts every task immediately, and WhenAll rethrows the first failure
                // only after all tasks have finished, so other downloads keep running.
                await Task.WhenAll(pending.Select(async entry =>
                {
                    await throttle.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        string local = ResolveLocalPath(gameRoot, entry.Path);
                        await DownloadFileWithRetryAsync(entry, local, bytes => { Interlocked.Add(ref downloadedBytes, bytes); Report(); }, token).ConfigureAwait(false);
                        // The downloaded bytes already matched entry.Sha256, so that hash is
                        // cached without rereading the file.
                        cache.Set(entry.Path, new FileInfo(local), entry.Sha256);
                        Interlocked.Increment(ref filesDone);
                        Report();
                    }
                    finally
                    {
                        throttle.Release();
                    }
                }).ToList()).ConfigureAwait(false);
            }
            finally
            {
                throttle.Dispose();
            }
        }

        private async Task DownloadFileWithRetryAsync(ManifestEntry entry, string localPath, Action<long> onBytes, CancellationToken token)
        {
            // Attempts wait 2 and then 4 seconds between tries; a third failure, a cancellation or
            // any other exception type propagates.
            for (int attempt = 1; attempt <= LauncherConfig.DownloadAttempts; attempt++)
            {
                // Counts the bytes reported by this attempt alone, so a failed attempt can take
                // exactly that amount back out of the shared total.
                long reported = 0;
                try
                {
                    await DownloadFileAsync(entry, localPath, bytes => { reported += bytes; onBytes(bytes); }, token).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (attempt < LauncherConfig.DownloadAttempts && !token.IsCancellationRequested && (ex is HttpRequestException || ex is IOException || ex is UpdateException))
                {
                    Logger.Warn("Download attempt " + attempt + " failed for " + entry.Path + ": " + ex.Message);
                    onBytes(-reported); // roll back the bar progress of this attempt
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), token).ConfigureAwait(false);
                }
            }
        }

        private async Task DownloadFileAsync(ManifestEntry entry, string localPath, Action<long> onBytes, CancellationToken token)
        {
            // Each path segment is escaped separately so the slashes remain separators, e.g.
            // maps/new map.dat becomes maps/new%20map.dat.
            string url = "https://game-portal.example/updates/files/" + string.Join("/",
                entry.Path.Split('/').Select(Uri.EscapeDataString));
            string partialPath = localPath + PartialSuffix;
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));

            try
            {
                using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new UpdateException("Arquivo indisponível no servidor (" + (int)response.StatusCode + "): " + entry.Path);

                    using (Stream remote = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var local = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                    using (SHA256 sha = SHA256.Create())
                    {
                        var buffer = new byte[81920];
                        long written = 0;
                        int read;
                        while ((read = await remote.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            written += read;
                            // Stops as soon as the stream exceeds the manifest size, instead of
                            // writing an unbounded file.
                            if (written > entry.Size)
                                throw new UpdateException("Arquivo maior que o esperado: " + entry.Path);
                            // The hash is built incrementally from the same buffer that is
                            // written, so the file is never reread.
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            await local.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                            onBytes(read);
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        // A short body or a hash mismatch throws, and the finally below deletes
                        // the partial file.
                        if (written != entry.Size || !string.Equals(ToHex(sha.Hash), entry.Sha256, StringComparison.Ordinal))
                            throw new UpdateException("Arquivo corrompido durante o download: " + entry.Path);
                    }
                }
                ReplaceFile(partialPath, localPath);
            }
            finally
            {
                // After a successful replace the part file is already gone, so this only cleans up
                // after failures.
                DeleteIfExists(partialPath);
            }
        }

        /// <summary>
        /// Clearing attributes first lets a read-only target be replaced; File.Replace keeps no
        /// backup and ignores errors merging metadata.
        /// </summary>
        private static void ReplaceFile(string sourcePath, string targetPath)
        {
            if (File.Exists(targetPath))
            {
                File.SetAttributes(targetPath, FileAttributes.Normal);
                File.Replace(sourcePath, targetPath, null, true);
            }
            else
            {
                File.Move(sourcePath, targetPath);
            }
        }

        /// <summary>
        /// Rejects rooted paths and paths with empty or .. segments, such as a//b.dat or ../x.dll.
        /// It then requires the resolved path to start with the root plus a separator, so
        /// C:\Game2\x is not taken as inside C:\Game.
        /// </summary>
        private static string ResolveLocalPath(string gameRoot, string relativePath)
        {
            string relative = relativePath.Replace('/', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(relative) || relative.Split(Path.DirectorySeparatorChar).Any(part => part == ".." || part.Length == 0))
                throw new UpdateException("Caminho inválido na lista de atualização: " + relativePath);
            string root = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("Caminho inválido na lista de atualização: " + relativePath);
            return full;
        }

        private static void EnsureGameIsClosed()
        {
            // Each returned Process holds a handle, so all are disposed whether or not the check
            // throws.
            Process[] running = Process.GetProcessesByName(GameLocator.ProcessName);
            try
            {
                if (running.Length > 0)
                    throw new UpdateException("Feche o jogo para concluir a atualização.");
            }
            finally
            {
                foreach (Process process in running)
                    process.Dispose();
            }
        }

        private static void EnsureFreeSpace(string gameRoot, long requiredBytes)
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gameRoot)));
            // Requires the download size plus 10% plus 64 MiB, e.g. 1,000,000,000 bytes need
            // 1,167,108,864 free, shown as 1113 MB; a drive that is not ready skips the check.
            long margin = requiredBytes / 10 + 64 * 1024 * 1024;
            if (drive.IsReady && drive.AvailableFreeSpace < requiredBytes + margin)
                throw new UpdateException("Espaço em disco insuficiente: são necessários " + (requiredBytes + margin) / 1048576 + " MB livres em " + drive.Name + ".");
        }

        /// <summary>
        /// ComputeHash starts a fresh hash on each call, so one instance serves every file; the
        /// share flags let other processes keep the file open, even for writing.
        /// </summary>
        private static string ComputeSha256(SHA256 sha, string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan))
                return ToHex(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Lowercase hex with two characters per byte, e.g. 0xA7 gives a7, matching the lowercased
        /// manifest hashes.
        /// </summary>
        private static string ToHex(byte[] hash)
        {
            var chars = new char[hash.Length * 2];
            const string digits = "0123456789abcdef";
            for (int i = 0; i < hash.Length; i++)
            {
                chars[i * 2] = digits[hash[i] >> 4];
                chars[i * 2 + 1] = digits[hash[i] & 0x0F];
            }
            return new string(chars);
        }

        /// <summary>
        /// Delete failures are only logged, so a locked leftover never stops verification or a
        /// download.
        /// </summary>
        private static void DeleteIfExists(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException ex) { Logger.Warn("Could not delete " + path + ": " + ex.Message); }
            catch (UnauthorizedAccessException ex) { Logger.Warn("Could not delete " + path + ": " + ex.Message); }
        }
    }
}
