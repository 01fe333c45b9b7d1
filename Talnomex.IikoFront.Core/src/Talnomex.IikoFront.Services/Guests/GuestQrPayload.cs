using System.Runtime.Serialization;

namespace Talnomex.IikoFront.Services
{
    /// <summary>
    /// The guest QR payload. Its JSON field names (t and uid) are the stable contract with printed guest codes.
    /// </summary>
    [DataContract]
    internal sealed class GuestQrPayload
    {
        /// <summary>
        /// Only the Name values must match printed codes; renaming the properties is harmless, but
        /// changing "t" or "uid" breaks existing codes.
        /// </summary>
        [DataMember(Name = "t")]
        public string Type { get; set; }

        [DataMember(Name = "uid")]
        public string Uid { get; set; }
    }
}
