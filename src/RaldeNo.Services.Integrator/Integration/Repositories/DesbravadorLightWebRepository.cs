/*
 * Fetches in-house guests from the light-web API and maps them onto IntegrationBaseEntity, sorted
 * by apartment. Each GetGuests call goes to GetReservationsFromPms, which requests a fresh bearer
 * token from UpdateToken before the query. No token is kept between calls. A failed data call is
 * logged and becomes null, which GetGuests passes on.
 */
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace RaldeNo.Services.Integrator.Integration.Repositories
{
    public class DesbravadorLightWebRepository
    {
        #region Private Attributes

        private readonly RestClient _client;
        private readonly IntegrationDesbravadorLightWebSettings _settings;

        #endregion

        #region Constructors

        public DesbravadorLightWebRepository( )
        {
            this._settings = ApplicationBootStrapper.Company.IntegrationConfiguration.DesbravadorLightWebApi;
            this._client = new RestClient( this._settings.IntegrationUrl );
        }

        #endregion

        #region Autentication
        /// <summary>
        /// Returns the token string, or null on a non-200 reply. The credentials come from the same
        /// configuration section as _settings, read again from the bootstrapper.
        /// </summary>
        private string UpdateToken( )
        {
            var request = new RestRequest( "Auth", Method.POST );

            var body = new
            {
                Usuario = ApplicationBootStrapper.Company.IntegrationConfiguration.DesbravadorLightWebApi.ApiUser,
                Senha = ApplicationBootStrapper.Company.IntegrationConfiguration.DesbravadorLightWebApi.ApiPassword
            };

            request.AddJsonBody( body );

            var response = this._client.Execute( request );

            if ( response.StatusCode != HttpStatusCode.OK )
            {
                ErrorsLogger.LogError( $"Erro na integração com a Desbravador Light Web. Não foi possível autenticar. HttpStatusCode: {response.StatusCode} {response.Content}" );
                return null;
            }

            var model = JsonConvert.DeserializeObject<DesbravadorLightWebAuthentication>( response.Content );

            return model.Token;
        }


        #endregion

        #region Public Methods
        public List<IntegrationBaseEntity> GetGuests( )
        {
            var rooms = GetReservationsFromPms();

            if ( rooms == null )
            {
                return null;
            }

            // When a guest has no IdReservation, the guest id stands in; IdGuest 42 with a null
            // IdReservation gives IdReservation 42. Apartments are sorted as strings, so "10"
            // comes before "9".
            var guests = rooms.Select( x => new IntegrationBaseEntity
            {
                Apartment = x.Apartment,
                FullName = x.FullName,
                Name = x.Name,
                Surname = x.Surname,
                IdGuest = x.IdGuest,
                IdReservation = x.IdReservation ?? x.IdGuest,
            } ).ToList().OrderBy( x => x.Apartment ).ToList();

            return guests;
        }

        private List<DesbravadorLightWebGuest> GetReservationsFromPms( )
        {
            // Asks only for status inhouse for the configured company id, with both values written
            // straight into the query string.
            var path = $"Executar?action=GetBooksStatusLW&companyid={this._settings.HotelId}&status=inhouse";

            // A null token does not stop the request: the header then carries "Bearer " alone, and
            // any non-200 reply is logged below.
            var token = this.UpdateToken();

            var request = new RestRequest( path, Method.GET );
            request.AddHeader( "Authorization", $"Bearer {token}" );

            var response = this._client.Execute( request );

            if ( response.StatusCode != HttpStatusCode.OK )
            {
                ErrorsLogger.LogError( $"Erro na integração com a Desbravador Light Web. Não foi possível buscar os dados. HttpStatusCode: {response.StatusCode} {response.Content}" );
                return null;
            }


            // A JSON null body deserializes to null, which GetGuests returns as null.
            return JsonConvert.DeserializeObject<List<DesbravadorLightWebGuest>>( response.Content );
        }
        #endregion
    }
}
