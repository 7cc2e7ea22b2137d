/*
 * Finds the game's install folder by checking candidate folders in order: the launcher's own
 * folder, its parent, then install locations read from the installer's uninstall registry key. A
 * candidate counts as the game root if the configured, default or legacy executable exists under
 * it. Configure replaces the executable path and process name with remote values, so it must run
 * before FindGameRoot or GetGameExecutable for those values to apply. FindEmptyInstallRoot uses
 * only the registry locations and needs only an existing folder. CanWrite checks write access with
 * a throwaway file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace VelnoLin
{
    /// <summary>
    /// Encontra a instalação do jogo mesmo quando o launcher não está na pasta do jogo.
    /// </summary>
    internal static class GameLocator
    {
        /// <summary>
        /// Starts from the built-in constant and keeps it until Configure overwrites it.
        /// </summary>
        public static string ExecutableRelativePath { get; set; } = LauncherConfig.GameExecutableRelativePath;
        public static string ProcessName { get; set; } = LauncherConfig.GameProcessName;

        public static void Configure(RemoteConfig config)
        {
            ExecutableRelativePath = config.GameExecutable;
            ProcessName = config.GameProcessName;
        }

        public static string FindGameRoot()
        {
            foreach (string candidate in GetCandidates())
            {
                // The parent candidate is null when the launcher sits at a drive root, and a
                // missing registry key or value also yields null, so such entries are skipped.
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                string marker = Path.Combine(candidate, ExecutableRelativePath);
                string defaultMarker = Path.Combine(candidate, LauncherConfig.GameExecutableRelativePath);
                string legacyMarker = Path.Combine(candidate, LauncherConfig.LegacyGameExecutableRelativePath);
                // All three markers are checked, so an install in the default or legacy layout is
                // still found after Configure changes the path. Candidates are produced lazily, so
                // the registry is not read when the launcher folder already matches.
                if (File.Exists(marker) || File.Exists(defaultMarker) || File.Exists(legacyMarker)) return Path.GetFullPath(candidate);
            }

            return null;
        }

        /// <summary>
        /// Instalação selecionada do instalador, mas ainda sem arquivos do jogo.
        /// </summary>
        public static string FindEmptyInstallRoot()
        {
            // Order is LocalMachine 64-bit, LocalMachine 32-bit, CurrentUser 64-bit, CurrentUser
            // 32-bit, and the first folder that exists wins even if it is empty.
            foreach (string location in GetRegisteredLocations())
            {
                if (!string.IsNullOrWhiteSpace(location) && Directory.Exists(location))
                    return Path.GetFullPath(location);
            }

            return null;
        }

        public static string GetGameExecutable(string gameRoot)
        {
            return Path.Combine(gameRoot, ExecutableRelativePath);
        }

        public static bool CanWrite(string directory)
        {
            // The "N" format gives 32 hex digits without hyphens, so each probe gets a fresh name
            // that should not clash with a real file.
            string probe = Path.Combine(directory, ".write-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                Logger.Warn("No write access to " + directory + ": " + ex.Message);
                return false;
            }
        }

        private static IEnumerable<string> GetCandidates()
        {
            string launcherDirectory = AppDomain.CurrentDomain.BaseDirectory;
            yield return launcherDirectory;
            // BaseDirectory usually ends with a separator, and trimming it makes GetParent return
            // the real parent, e.g. C:\Games\X\launcher\ gives C:\Games\X.
            yield return Directory.GetParent(launcherDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName;

            foreach (string location in GetRegisteredLocations())
                yield return location;
        }

        private static IEnumerable<string> GetRegisteredLocations()
        {
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    yield return ReadInstallLocation(hive, view);
            }
        }

        private static string ReadInstallLocation(RegistryHive hive, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(LauncherConfig.InstallerUninstallKey))
                {
                    // InstallLocation is preferred, with Inno Setup's app path value as the
                    // fallback; a non-string value becomes null.
                    object value = key?.GetValue("InstallLocation") ?? key?.GetValue("Inno Setup: App Path");
                    return value as string;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
            {
                // Access and I/O failures count as no location, so the remaining hives and views
                // are still tried.
                Logger.Warn($"Could not read install location ({hive}/{view}): {ex.Message}");
                return null;
            }
        }
    }
}
