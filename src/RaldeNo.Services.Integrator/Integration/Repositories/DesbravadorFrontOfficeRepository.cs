/*
 * Reads in-house rooms from the front-office API using a bearer token that is fetched lazily and
 * kept on the instance. GetGuests calls UpdateToken when no token is held, then queries the room
 * list. A 401 triggers a new token and a recursive retry of GetGuests, bounded by
 * UnauthorizedCount. Token and UnauthorizedCount are plain instance fields, so token reuse lasts
 * only as long as one instance. Failures are logged and turned into null.
 */
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace RaldeNo.Services.Integrator.Integration.Repositories
{
    public class DesbravadorFrontOfficeRepository
    {
        #region Private Attributes
        private readonly RestClient _restClient;
        private readonly IntegrationDesbravadorLightWebSettings _settings;
        /// <summary>
        /// Empty until UpdateToken succeeds; a failed refresh returns early and leaves the previous
        /// value in place.
        /// </summary>
        private string Token;
        /// <summary>
        /// Counts consecutive 401 replies across the recursive retries; it is reset after a 200 or
        /// when the limit is hit.
        /// </summary>
        private int UnauthorizedCount;
        #endregion
        #region Constructors
        public DesbravadorFrontOfficeRepository( )
        {
            this._settings = ApplicationBootStrapper.Company.IntegrationConfiguration.DesbravadorLightWebApi;
            this._restClient = new RestClient( this._settings.IntegrationUrl );
        }
        #endregion

        #region Private Methods
        private void UpdateToken( )
        {
            ErrorsLogger.LogError( "INTEGRAÇÃO", "Iniciando a requisição ao token do desbravador" );
            ErrorsLogger.LogError( "INTEGRAÇÃO", JsonConvert.SerializeObject( new { this._settings.IntegrationUrl, this._settings.HotelId, this._settings.ApiUser } ) );

            var request = new RestRequest( "/TAPIIntegracaoController/Token", Method.POST );

            request.AddJsonBody( new
            {
                KeyChave = new
                {
                    Usuario = this._settings.ApiUser,
                    Senha = this._settings.ApiPassword
                }
            } );
            var response = this._restClient.Execute( request );

            ErrorsLogger.LogError( "INTEGRAÇÃO", $"HttpStatusCode: {response.StatusCode}" );

            if ( response.StatusCode != HttpStatusCode.OK )
            {
                ErrorsLogger.LogError( $"Erro na integração com a App Hits. Não foi possível autenticar. HttpStatusCode: {response.StatusCode} {response.Content}" );
                return;
            }

            var authentication = JsonConvert.DeserializeObject<DesbravadorFrontOfficeTokenResponse>( response.Content );
            // The token response nests the token one level down, as Token.Token.
            this.Token = authentication.Token.Token;

            ErrorsLogger.LogError( "INTEGRAÇÃO", "Token gerado." );
        }
        #endregion

        #region Public Methods
        public List<IntegrationBaseEntity> GetGuests( )
        {
            try
            {
                // A token is fetched only on first use; later calls reuse it until a 401 arrives.
                if ( string.IsNullOrEmpty( this.Token ) )
                {
                    this.UpdateToken();
                }

                var request = new RestRequest( "/TIntegracaoTerceirosController/UHInternet", Method.GET );

                request.AddQueryParameter( "idempresa", this._settings.HotelId );
                request.AddHeader( "Authorization", $"Bearer {this.Token}" );

                var response = this._restClient.Execute( request );

                if ( response.StatusCode == HttpStatusCode.Unauthorized )
                {
                    // The count is checked before it is incremented. Starting from 0, the retry
                    // path runs while the count is 0 through 5, which gives six token refreshes
                    // and seven GETs before the seventh consecutive 401 returns null.
                    if ( this.UnauthorizedCount > 5 )
                    {
                        ErrorsLogger.LogError( $"Erro na integração com a Desbravador FrontOffice Hits. Tentou autenticar 5 vezes e não conseguiu" );
                        this.UnauthorizedCount = 0;
                        return null;
                    }
                    this.UnauthorizedCount++;

                    this.UpdateToken();
                    return this.GetGuests();
                }

                if ( response.StatusCode != HttpStatusCode.OK )
                {
                    ErrorsLogger.LogError( $"Erro na integração com o Desbravador FrontOffice. Retorno da API {response.StatusCode}. Revise as configurações" );

                    return null;
                }

                // Reset only on a 200, so a later 401 starts with a full retry budget.
                this.UnauthorizedCount = 0;

                var model = JsonConvert.DeserializeObject<DesbravadorFrontOfficeGuestsResponse>( response.Content );

                // Only the first element of Result is read; an empty Result makes FirstOrDefault
                // return null, and the exception is caught below. IdGuest is built from the first
                // run of digits in Documento, keeping at most its last five digits. For example,
                // "RG 987654321" gives "987654321", then "54321", then 54321. "CPF 123.456.789-01"
                // stops at the first run and gives 123. A document with no digits gives 0.
                var guests = model.Result.FirstOrDefault().UHList.Select( x => new IntegrationBaseEntity
                {
                    Apartment = x.NroApto,
                    FullName = x.FullName,
                    IdReservation = x.IdHospedagem,
                    IdGuest = !string.IsNullOrEmpty( Regex.Match( x.Documento , @"\d+" ).Value ) ? Convert.ToInt32( Regex.Match( x.Documento , @"\d+" ).Value.Substring( Regex.Match( x.Documento , @"\d+" ).Value.Length > 5 ? Regex.Match( x.Documento , @"\d+" ).Value.Length - 5 : 0 ) ) : 0,
                    Name = x.Name,
                    Surname = x.Surname
                } ).ToList();

                ErrorsLogger.LogError( "INTEGRAÇÃO", $"Itens retornados: {guests.Count}" );

                return guests;
            }
            catch ( Exception ex )
            {
                ErrorsLogger.LogError( ex );

                return null;
            }
        }
        #endregion
    }
}
