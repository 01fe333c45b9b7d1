namespace Talnomex.IikoFront.Services
{
    /// <summary>
    /// Three-way outcome of a call to the external guest service: success, a domain error
    /// returned by the service, or a transport failure.
    /// </summary>
    internal sealed class ApiOutcome<TResponse> where TResponse : class, IApiResponse
    {
        /// <summary>
        /// True for a successful response (Response.Ok) and for the duplicate recovery path
        /// (RecoveredDuplicate).
        /// </summary>
        public bool Succeeded { get; private set; }

        /// <summary>
        /// True only for a transport-level failure. A domain error returned with Ok=false is
        /// Succeeded=false, IsTransportError=false.
        /// </summary>
        public bool IsTransportError { get; private set; }

        /// <summary>
        /// Null for transport failures; set by FromResponse and RecoveredDuplicate.
        /// </summary>
        public TResponse Response { get; private set; }

        /// <summary>
        /// What to show the operator. Domain errors: the server's own Message, or a
        /// caller-supplied default if the server returned none. Transport failures: the
        /// caller-supplied display message.
        /// </summary>
        public string DisplayMessage { get; private set; }

        /// <summary>Log-only detail for a transport failure.</summary>
        public string TechnicalDetail { get; private set; }

        /// <summary>
        /// The response must be non-null because it is dereferenced. The fallback is used whenever
        /// Message is blank, including on success.
        /// </summary>
        public static ApiOutcome<TResponse> FromResponse(TResponse response, string fallbackMessage)
        {
            return new ApiOutcome<TResponse>
                   {
                       Succeeded = response.Ok,
                       Response = response,
                       DisplayMessage = string.IsNullOrWhiteSpace(response.Message) ? fallbackMessage : response.Message
                   };
        }

        /// <summary>
        /// Response is left null here, so callers must check IsTransportError before reading it.
        /// </summary>
        public static ApiOutcome<TResponse> Transport(string displayMessage, string technicalDetail)
        {
            return new ApiOutcome<TResponse>
                   {
                       Succeeded = false,
                       IsTransportError = true,
                       DisplayMessage = displayMessage,
                       TechnicalDetail = technicalDetail
                   };
        }

        /// <summary>
        /// The duplicate recovery path: treated as a successful response, with an explicit
        /// operator-facing message.
        /// </summary>
        public static ApiOutcome<TResponse> RecoveredDuplicate(TResponse response, string displayMessage)
        {
            // The response's own Message is ignored here. Only the caller's text reaches the
            // operator, and IsTransportError stays false.
            return new ApiOutcome<TResponse>
                   {
                       Succeeded = true,
                       Response = response,
                       DisplayMessage = displayMessage
                   };
        }
    }
}
