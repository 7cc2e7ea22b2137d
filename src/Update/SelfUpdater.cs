/*
 * Replaces the running launcher with a newer build listed in launcher.json. The new file is
 * downloaded beside the executable, checked against the listed size and SHA-256, swapped in
 * while the running copy is renamed to .old, and started with --after-update. Any failure puts
 * the old executable back, so the window goes on with the current launcher. The next start
 * deletes the .old copy.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace VelnoLin.Update
{
    internal static class SelfUpdater
    {
        private static string ExecutablePath
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>True when the entry lists a version higher than the running launcher's.</summary>
        public static bool IsUpdateAvailable(LauncherUpdateInfo info)
        {
            return info?.ParsedVersion != null && info.ParsedVersion > Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// True once the new launcher has been started; false, with everything put back, on any
        /// download (a timeout included), check, file or start failure. Cancellation of the token
        /// propagates.
        /// </summary>
        public static async Task<bool> TryUpdateAsync(HttpClient http, LauncherUpdateInfo info, CancellationToken token)
        {
            string exe = ExecutablePath;
            string newPath = exe + ".new";
            string oldPath = exe + ".old";
            bool moved = false;
            try
            {
                await DownloadAsync(http, info, newPath, token).ConfigureAwait(false);
                if (File.Exists(oldPath))
                    File.Delete(oldPath);
                File.Move(exe, oldPath);
                moved = true;
                File.Move(newPath, exe);
                Process.Start(new ProcessStartInfo(exe, "--after-update") { UseShellExecute = false })?.Dispose();
                Logger.Info("Launcher updated to " + info.Version + ", restarting");
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is UnauthorizedAccessException
                                       || ex is Win32Exception || ex is InvalidDataException
                                       || ex is OperationCanceledException && !token.IsCancellationRequested)
            {
                Logger.Warn("Launcher self-update failed: " + ex.Message);
                DeleteQuietly(newPath);
                if (moved)
                {
                    try
                    {
                        DeleteQuietly(exe);
                        File.Move(oldPath, exe);
                    }
                    catch (Exception restore) when (restore is IOException || restore is UnauthorizedAccessException)
                    {
                        Logger.Warn("Could not restore the launcher: " + restore.Message);
                    }
                }
                return false;
            }
            catch (OperationCanceledException)
            {
                DeleteQuietly(newPath);
                throw;
            }
        }

        /// <summary>Deletes the copy a previous self-update left behind; a failure is only logged.</summary>
        public static void CleanupPreviousVersion()
        {
            DeleteQuietly(ExecutablePath + ".old");
        }

        /// <summary>
        /// Streams the body into the target, stopping once it passes the listed size, and
        /// throws InvalidDataException when the size or hash differs.
        /// </summary>
        private static async Task DownloadAsync(HttpClient http, LauncherUpdateInfo info, string target, CancellationToken token)
        {
            using (HttpResponseMessage response = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (Stream remote = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var local = new FileStream(target, FileMode.Create, FileAccess.Write))
                using (SHA256 sha = SHA256.Create())
                {
                    var buffer = new byte[81920];
                    long written = 0;
                    int read;
                    while ((read = await remote.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        written += read;
                        if (written > info.Size)
                            throw new InvalidDataException("Launcher download is larger than listed");
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        await local.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    string hash = BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
                    if (written != info.Size || hash != info.Sha256)
                        throw new InvalidDataException("Launcher download does not match its size or hash");
                }
            }
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Warn("Could not delete " + path + ": " + ex.Message);
            }
        }
    }
}
