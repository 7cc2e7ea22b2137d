/*
 * Keeps the launcher's fixed web addresses, remote file names, installer registry key and game
 * executable paths, plus two values computed at startup.
 */
using System;
using System.IO;

namespace VelnoLin
{
    /// <summary>
    /// Constantes do launcher.
    /// </summary>
    internal static class LauncherConfig
    {
        public const string WebsiteUrl = "https://game-site.example/";
        public const string NewsPageUrl = "https://game-site.example/";
        public const string WhatsAppUrl = "https://game-site.example/";
        public const string DiscordUrl = "https://discord.gg/INVITE_CODE";
        public const string FullInstallerUrl = "https://game-site.example/";
        public const string UpdatesBaseUrl = "https://game-site.example/updates/";
        public const string ManifestFileName = "manifest.json";
        public const string RemoteConfigFileName = "launcher.json";
        public const string UpdateFilesFolder = "files/";
        public const string InstallerUninstallKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{OBDEVIA-ONLINE-REALCORE-1511}}_is1";
        /// <summary>
        /// Relative to the game root; GameLocator combines it with each candidate folder.
        /// </summary>
        public const string GameExecutableRelativePath = @"otc\ObdeviaOnline.exe";
        public const string GameProcessName = "ObdeviaOnline";
        /// <summary>
        /// Used only as a marker for finding the game root, never as the executable to launch.
        /// </summary>
        public const string LegacyGameExecutableRelativePath = @"bin\Obdevia.exe";

        public const int ParallelDownloads = 4;
        public const int DownloadAttempts = 3;
        public static readonly string UserAgent = "VelnoLin/" + typeof(LauncherConfig).Assembly.GetName().Version.ToString(3);
        /// <summary>
        /// Per-user folder that the Logger also uses for its log file.
        /// </summary>
        public static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelnoLin");
    }
}
