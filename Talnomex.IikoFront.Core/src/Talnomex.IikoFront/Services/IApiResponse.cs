/*
 * Shape shared by response types: success flag, message text and error code.
 */
namespace Talnomex.IikoFront.Services
{
    internal interface IApiResponse
    {
        bool Ok { get; }
        string Message { get; }
        string ErrorCode { get; }
    }
}
