/*
 * Kinds of guest identifier; Unrecognized is zero, the enum's default value.
 */
namespace Talnomex.IikoFront.Services
{
    internal enum GuestIdentifierKind
    {
        Unrecognized = 0,

        Code = 1,

        Phone = 2,

        Uid = 3,
    }
}
