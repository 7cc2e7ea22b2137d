/*
 * Data contract of the update manifest (manifest.json): the client version and the list of
 * files, each with its relative path, size and SHA-256. Read with DataContractJsonSerializer,
 * as RemoteConfig reads launcher.json.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace VelnoLin.Update
{
    [DataContract]
    internal sealed class UpdateManifest
    {
        [DataMember(Name = "version", IsRequired = false)]
        public string Version { get; set; }

        [DataMember(Name = "files", IsRequired = false)]
        public List<ManifestEntry> Files { get; set; }

        /// <summary>
        /// Bad JSON throws SerializationException; a body of null gives null, which ClientUpdater
        /// reports as an empty list.
        /// </summary>
        public static UpdateManifest Parse(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (UpdateManifest)new DataContractJsonSerializer(typeof(UpdateManifest)).ReadObject(stream);
        }
    }

    /// <summary>One file of the manifest; Path is relative to the game root and /-separated.</summary>
    [DataContract]
    internal sealed class ManifestEntry
    {
        [DataMember(Name = "path", IsRequired = false)]
        public string Path { get; set; }

        [DataMember(Name = "size", IsRequired = false)]
        public long Size { get; set; }

        [DataMember(Name = "sha256", IsRequired = false)]
        public string Sha256 { get; set; }

        [DataMember(Name = "downloadOnce", IsRequired = false)]
        public bool? DownloadOnce { get; set; }

        /// <summary>
        /// A download-once file (such as a settings file the player edits) is fetched only when
        /// missing and is then left as it is.
        /// </summary>
        public bool IsDownloadOnce
        {
            get { return DownloadOnce == true; }
        }
    }
}
