/*
 * Loads the launcher's remote settings, trying a fresh download with a 10-second limit and writing
 * only a body that parses to a local cache. On a bad status, timeout or read error, the cached
 * copy is parsed instead, and the built-in defaults are used if that also fails. Every loaded
 * object passes through Sanitized, which replaces unusable links and executable paths with fixed
 * fallbacks and drops an invalid self-update entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelnoLin
{
    /// <summary>
    /// Remote configuration (launcher.json).
    /// Every field is optional: a missing value falls back to the built-in default, so the launcher
    /// keeps working even when the file is absent or offline.
    /// </summary>
    [DataContract]
    internal sealed class RemoteConfig
    {
        /// <summary>
        /// Accepts only 64 lowercase hex digits, so callers lowercase before matching.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-f]{64}$", RegexOptions.Compiled);

        [DataMember(Name = "websiteUrl", IsRequired = false)]
        public string WebsiteUrl { get; set; }

        [DataMember(Name = "discordUrl", IsRequired = false)]
        public string DiscordUrl { get; set; }

        [DataMember(Name = "whatsappUrl", IsRequired = false)]
        public string WhatsAppUrl { get; set; }

        [DataMember(Name = "installerUrl", IsRequired = false)]
        public string InstallerUrl { get; set; }

        [DataMember(Name = "gameExecutable", IsRequired = false)]
        public string GameExecutable { get; set; }

        [DataMember(Name = "gameProcessName", IsRequired = false)]
        public string GameProcessName { get; set; }

        [DataMember(Name = "launcher", IsRequired = false)]
        public LauncherUpdateInfo Launcher { get; set; }

        private static string CachePath
        {
            get { return Path.Combine(LauncherConfig.DataDirectory, "launcher.json"); }
        }

        /// <summary>
        /// Builds a new, sanitized instance on each read, so callers can modify it without
        /// affecting others.
        /// </summary>
        public static RemoteConfig Defaults
        {
            get { return new RemoteConfig().Sanitized(); }
        }

        public static async Task<RemoteConfig> LoadAsync(HttpClient http, CancellationToken token)
        {
            // The tick count makes every request URL distinct, so an HTTP cache cannot answer with
            // an older copy.
            string url = "https://game-portal.example/updates/launcher.json?t=" + DateTime.UtcNow.Ticks;
            try
            {
                // The linked source ends the request on either the caller's token or the 10-second
                // timer, whichever comes first.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    using (var response = await http.GetAsync(url, timeout.Token).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Parsing comes before SaveCache, so a body that fails to deserialize
                            // throws here and never overwrites a good cached copy.
                            RemoteConfig config = Parse(body).Sanitized();
                            SaveCache(body);
                            return config;
                        }
                        Logger.Warn("launcher.json unavailable (" + (int)response.StatusCode + "), using the last known configuration");
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                Logger.Warn("launcher.json timed out, using the last known configuration");
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is SerializationException || ex is ArgumentException || ex is IOException)
            {
                Logger.Warn("launcher.json could not be read: " + ex.Message);
            }
            return LoadCache();
        }

        private static RemoteConfig Parse(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(RemoteConfig));
                // A JSON body of null yields a null object, which becomes an empty config that
                // Sanitized fills with defaults.
                return (RemoteConfig)serializer.ReadObject(stream) ?? new RemoteConfig();
            }
        }

        private static RemoteConfig LoadCache()
        {
            try
            {
                if (File.Exists(CachePath))
                    return Parse(File.ReadAllText(CachePath, Encoding.UTF8)).Sanitized();
            }
            catch (Exception ex) when (ex is SerializationException || ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Warn("Cached launcher.json ignored: " + ex.Message);
            }
            return Defaults;
        }

        private static void SaveCache(string json)
        {
            try
            {
                Directory.CreateDirectory(LauncherConfig.DataDirectory);
                File.WriteAllText(CachePath, json, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Warn("Could not cache launcher.json: " + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes this instance in place and returns it, so each field is usable without
        /// further null or format checks.
        /// </summary>
        private RemoteConfig Sanitized()
        {
            WebsiteUrl = ValidUrl(WebsiteUrl, "https://game-portal.example/");
            DiscordUrl = ValidUrl(DiscordUrl, "https://discord.gg/INVITE_CODE");
            WhatsAppUrl = ValidUrl(WhatsAppUrl, "https://game-portal.example/");
            InstallerUrl = ValidUrl(InstallerUrl, "https://game-portal.example/");
            // Resolved before GameProcessName, which falls back to the executable's file name
            // without extension, e.g. otc\ObdeviaOnline.exe gives ObdeviaOnline.
            GameExecutable = ValidRelativeExe(GameExecutable, "otc\\ObdeviaOnline.exe");
            GameProcessName = string.IsNullOrWhiteSpace(GameProcessName) || GameProcessName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                ? Path.GetFileNameWithoutExtension(GameExecutable)
                : GameProcessName.Trim();
            // IsValid also lowercases the hash as a side effect, so a kept entry carries
            // normalized text.
            if (Launcher != null && !Launcher.IsValid())
            {
                Logger.Warn("launcher.json: ignoring invalid launcher update entry");
                Launcher = null;
            }
            return this;
        }

        private static string ValidUrl(string value, string fallback)
        {
            return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri uri)
                   && uri.Scheme == Uri.UriSchemeHttps
                ? uri.AbsoluteUri
                : fallback;
        }

        /// <summary>
        /// Keeps a relative .exe path whose every segment is non-empty and not . or .., e.g.
        /// game/Client.exe becomes game\Client.exe, while C:\x.exe, ..\x.exe, a\\b.exe or
        /// game\readme.txt give the fallback.
        /// </summary>
        private static string ValidRelativeExe(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            string path = value.Trim().Replace('/', '\\');
            bool safe = !Path.IsPathRooted(path)
                        && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        && path.IndexOfAny(Path.GetInvalidPathChars()) < 0
                        && path.Split('\\').All(part => part.Length > 0 && part != "." && part != "..");
            return safe ? path : fallback;
        }

        internal static bool IsSha256(string value)
        {
            return value != null && Sha256Pattern.IsMatch(value);
        }

        /// <summary>
        /// Only the scheme is checked; any HTTPS host is allowed.
        /// </summary>
        internal static bool IsAllowedDownloadUri(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttps;
        }
    }

    /// <summary>Launcher self-update entry inside launcher.json.</summary>
    [DataContract]
    internal sealed class LauncherUpdateInfo
    {
        [DataMember(Name = "version", IsRequired = false)]
        public string Version { get; set; }

        [DataMember(Name = "url", IsRequired = false)]
        public string Url { get; set; }

        [DataMember(Name = "sha256", IsRequired = false)]
        public string Sha256 { get; set; }

        [DataMember(Name = "size", IsRequired = false)]
        public long Size { get; set; }

        /// <summary>
        /// Null when Version is missing or not a dotted numeric version such as 1.2.3, which makes
        /// IsValid fail.
        /// </summary>
        public System.Version ParsedVersion { get { return System.Version.TryParse(Version, out System.Version v) ? v : null; } }

        /// <summary>
        /// Needs a parseable version, an absolute HTTPS URL, a 64-digit hash after trimming and
        /// lowercasing, and a positive size; e.g. size 0 or an http URL rejects the entry.
        /// </summary>
        public bool IsValid()
        {
            Sha256 = Sha256?.Trim().ToLowerInvariant();
            return ParsedVersion != null
                   && Uri.TryCreate(Url, UriKind.Absolute, out Uri uri)
                   && RemoteConfig.IsAllowedDownloadUri(uri)
                   && RemoteConfig.IsSha256(Sha256)
                   && Size > 0;
        }
    }
}
