using System.Runtime.Serialization;

namespace Talnomex.IikoFront.Update
{
    /// <summary>
    /// The static version descriptor read by the OTA updater. The manifest contract is the three fields below.
    /// </summary>
    [DataContract]
    internal sealed class UpdateManifest
    {
        /// <summary>
        /// Name values must match the manifest JSON keys; a key missing from the JSON leaves its
        /// property null.
        /// </summary>
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "zipUrl")]
        public string ZipUrl { get; set; }

        /// <summary>Hex SHA-256 of the zip.</summary>
        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }
    }
}
