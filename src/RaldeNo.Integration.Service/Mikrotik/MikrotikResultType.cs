/*
 * Four result kinds; Success is value 0 and so the default.
 */
namespace RaldeNo.Integration.Service.Mikrotik
{
    public enum MikrotikResultType
    {
        Success,
        Error,
        UserNotExistInInterface,
        UnexpectedError
    }
}
