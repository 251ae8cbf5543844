/*
 * Three states with None as value 0, the default, ahead of Up and Down.
 */
namespace RaldeNo.Integration.Service.Mikrotik
{
    public enum InternetStatus
    {
        None,
        Up,
        Down
    }
}
