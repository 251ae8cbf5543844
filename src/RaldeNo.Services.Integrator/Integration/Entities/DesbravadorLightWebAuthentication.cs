/*
 * Carries a single Token string, mapped from JSON by property name.
 */
using Newtonsoft.Json;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class DesbravadorLightWebAuthentication
    {
        public string Token { get; set; }
    }
}
