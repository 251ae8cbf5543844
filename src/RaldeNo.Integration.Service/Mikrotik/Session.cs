/*
 * Eleven session kinds numbered implicitly from 0 to 10, with None as the default value 0.
 */
namespace RaldeNo.Integration.Service.Mikrotik
{
    public enum Session
    {
        None,
        User,
        UserActive,
        UserProfile,
        Host,
        IPBindings,
        WalledGarden,
        WebProxyAccess,
        ToolNetwatch,
        UserCookie,
        Ping
    }
}
