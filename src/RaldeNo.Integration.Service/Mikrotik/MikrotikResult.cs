/*
 * Pairs a Mikrotik operation's outcome type with an error message.
 */
namespace RaldeNo.Integration.Service.Mikrotik
{
    public class MikrotikResult
    {
        public MikrotikResultType Result { get; set; }
        public string ErrorMessage { get; set; }
    }
}
