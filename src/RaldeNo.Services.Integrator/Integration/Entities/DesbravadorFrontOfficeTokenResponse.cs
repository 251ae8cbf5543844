/*
 * Token reply nested two levels: the outer Token object wraps an item whose Token string holds the
 * value.
 */
using Newtonsoft.Json;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class DesbravadorFrontOfficeTokenResponse
    {
        public DesbravadorFrontOfficeTokenItem Token { get; set; }
    }

    public class DesbravadorFrontOfficeTokenItem
    {
        public string Token { get; set; }
    }
}
