/*
 * Token reply whose snake_case keys match the field names of an OAuth 2.0 token response: access
 * token, token type and an integer expiry.
 */
using Newtonsoft.Json;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class SilbeckAuthentication
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// This is a plain int read from "expires_in". Nothing in this type tracks when the token
        /// was received.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
