namespace Talnomex.IikoFront.Update
{
    /// <summary>
    /// The outcome of one update check, returned by <see cref="LogicUpdater.CheckNow"/> so the caller can
    /// tell the operator what happened instead of a bare "done".
    /// </summary>
    internal sealed class UpdateCheckResult
    {
        /// <summary>
        /// Private, so every instance is built through For; all properties are get-only, so a
        /// result never changes after creation.
        /// </summary>
        private UpdateCheckResult(UpdateCheckStatus status, string serverVersion, string newestLocalVersion, string technicalDetail)
        {
            Status = status;
            ServerVersion = serverVersion;
            NewestLocalVersion = newestLocalVersion;
            TechnicalDetail = technicalDetail;
        }

        public UpdateCheckStatus Status { get; }

        /// <summary>The parsed manifest version; null when the check never got that far.</summary>
        public string ServerVersion { get; }

        /// <summary>The newest logic folder already on disk (possibly the already-staged one); null when there is none.</summary>
        public string NewestLocalVersion { get; }

        /// <summary>Raw detail for the log (the exception message, the expected versus actual sha256, the rejected manifest version); null when there is nothing to add.</summary>
        public string TechnicalDetail { get; }

        /// <summary>
        /// technicalDetail defaults to null so callers with nothing to log can omit it; arguments
        /// are stored as given, unchecked.
        /// </summary>
        public static UpdateCheckResult For(UpdateCheckStatus status, string serverVersion, string newestLocalVersion, string technicalDetail = null)
        {
            return new UpdateCheckResult(status, serverVersion, newestLocalVersion, technicalDetail);
        }
    }
}
