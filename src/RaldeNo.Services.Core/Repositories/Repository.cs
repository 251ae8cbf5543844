/*
 * Base for the web server repositories. The constructor stores the credential and creates one
 * RestClient for the instance's lifetime. Get deserialises the response body with Newtonsoft; Send
 * serialises a non-null body as JSON. Both go through Execute, which throws ApplicationException
 * for a transport error or any status other than 200, so even 201 or 204 counts as a failure.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using RestSharp;

namespace RaldeNo.Services.Core.Repositories
{
    /// <summary>
    /// Base dos repositórios da API interna do servidor web.
    /// </summary>
    public abstract class Repository
    {
        /// <summary>
        /// Reads the bootstrapper when constructed, so it depends on Configure having run first.
        /// </summary>
        protected Repository()
            : this(InternalApiCredential.FromBootstrapper())
        {
        }

        protected Repository(InternalApiCredential credential)
        {
            // A null credential throws at once; the values inside it are not checked here.
            Credential = credential ?? throw new ArgumentNullException("credential");
            Client = credential.CreateClient();
        }

        protected InternalApiCredential Credential { get; private set; }

        protected IRestClient Client { get; private set; }

        protected T Get<T>(string resource)
        {
            var response = Execute(new RestRequest(resource, Method.GET));
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        protected IRestResponse Send(string resource, Method method, object body)
        {
            var request = new RestRequest(resource, method);
            if (body != null)
                request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
            return Execute(request);
        }

        private IRestResponse Execute(IRestRequest request)
        {
            var response = Client.Execute(request);
            if (response.ErrorException != null)
                throw new ApplicationException(
                    string.Format("Falha na comunicação com o servidor web ({0}).", request.Resource), response.ErrorException);
            // The error message includes the numeric status, the resource path and the response
            // body.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new ApplicationException(string.Format(
                    "O servidor web respondeu {0} em {1}: {2}", (int)response.StatusCode, request.Resource, response.Content));
            return response;
        }
    }
}
