/*
 * Holds the BearerToken string, mapped from JSON by property name.
 */
using Newtonsoft.Json;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class ErbonAuthentication
    {
        public string BearerToken { get; set; }
    }
}
