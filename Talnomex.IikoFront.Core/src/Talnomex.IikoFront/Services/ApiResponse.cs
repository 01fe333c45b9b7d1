/*
 * Gives each response contract here the ok, message and errorCode members, read from the same JSON
 * object as its own fields.
 */
using System.Runtime.Serialization;

namespace Talnomex.IikoFront.Services
{
    /// <summary>Общие поля каждого ответа API Talnomex.</summary>
    [DataContract]
    internal abstract class ApiResponse : IApiResponse
    {
        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "errorCode")]
        public string ErrorCode { get; set; }
    }
}
