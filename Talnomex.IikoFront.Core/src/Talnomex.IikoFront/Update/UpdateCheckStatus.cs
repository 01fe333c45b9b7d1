/*
 * Outcomes of an update check; UpToDate is zero and so the default value.
 */
namespace Talnomex.IikoFront.Update
{
    internal enum UpdateCheckStatus
    {
        UpToDate = 0,

        Downloaded = 1,

        AlreadyStaged = 2,

        NetworkError = 3,

        ManifestInvalid = 4,

        HashMismatch = 5,

        DownloadFailed = 6,

        Busy = 7,
    }
}
