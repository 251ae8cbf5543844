/*
 * Snapshot of the bootstrapper's URL, company id and password, taken when FromBootstrapper is
 * called; later bootstrapper changes do not reach existing credentials or clients. CreateClient
 * builds a RestClient whose Basic user name is the company id in decimal, so company 12
 * authenticates as "12".
 */
using RestSharp;
using RestSharp.Authenticators;

namespace RaldeNo.Services.Core
{
    /// <summary>
    /// Credencial da API interna do servidor web: URL base e autenticação HTTP Basic (empresa, senha).
    /// </summary>
    public class InternalApiCredential
    {
        public string BaseUrl { get; set; }

        public int CompanyId { get; set; }

        public string Password { get; set; }

        public static InternalApiCredential FromBootstrapper()
        {
            return new InternalApiCredential
            {
                BaseUrl = ApplicationBootStrapper.WebServerUrl,
                CompanyId = ApplicationBootStrapper.CompanyId,
                Password = ApplicationBootStrapper.WebServerPassword
            };
        }

        public RestClient CreateClient()
        {
            return new RestClient(BaseUrl)
            {
                Authenticator = new HttpBasicAuthenticator(CompanyId.ToString(), Password)
            };
        }
    }
}
