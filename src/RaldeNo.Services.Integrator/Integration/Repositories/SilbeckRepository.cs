/*
 * Reads stays from the PMS API and flattens each stay's guest list into IntegrationBaseEntity
 * rows, one per guest. The bearer token comes from a POST with a client id and secret, is kept on
 * the instance, and is fetched lazily. A 401 or 402 reply refreshes the token and recurses into
 * GetGuests, bounded by UnauthorizedCount. Every failure is logged and returns null, including
 * exceptions thrown while parsing or mapping. Guest names, apartments and phones are normalized
 * during mapping.
 */
using RaldeNo.Services.Core;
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
    public class SilbeckRepository
    {
        #region Private Attributes

        private RestClient _restClient;
        private string Token;
        /// <summary>
        /// Reset only after a 200. It is not reset when the limit is reached, so from then on each
        /// 401 or 402 on this instance returns null at once without a refresh, until a 200 clears
        /// it.
        /// </summary>
        private int UnauthorizedCount;

        #endregion

        #region Constructors

        public SilbeckRepository( )
        {
            this._restClient = new RestClient( ApplicationBootStrapper.Company.IntegrationConfiguration.Silbeck.IntegrationUrl );

            ErrorsLogger.Log( $"Iniciando integração com a Silbeck em {DateTime.Now} - Url: {this._restClient.BaseUrl} - ClientId: {ApplicationBootStrapper.Company.IntegrationConfiguration.Silbeck.ClientId} - ClientSecret: ****" );
        }

        #endregion

        #region Private Methods

        private void UpdateToken( )
        {
            var clientId = ApplicationBootStrapper.Company.IntegrationConfiguration.Silbeck.ClientId;
            var clientSecret = ApplicationBootStrapper.Company.IntegrationConfiguration.Silbeck.ClientSecret;

            // The credentials travel as query parameters of the POST; no body is added.
            var request = new RestRequest( $"v1/liberar?client_id={clientId}&client_secret={clientSecret}", Method.POST );

            ErrorsLogger.Log( $"Atualizando token da Silbeck em {DateTime.Now}" );

            var response = this._restClient.Execute( request );

            ErrorsLogger.Log( $"Retorno da atualização do token da Silbeck: {response.StatusCode}" );

            if ( response.StatusCode != HttpStatusCode.OK )
            {
                ErrorsLogger.LogError( $"Erro na integração com a Silbeck. Não foi possível autenticar. HttpStatusCode: {response.StatusCode} {response.Content}" );
                return;
            }

            var authentication = JsonConvert.DeserializeObject<SilbeckAuthentication>( response.Content );
            // A failed refresh returns early above, so the old Token stays in use.
            this.Token = authentication.AccessToken;
        }

        #endregion

        #region Public Methods

        public List<IntegrationBaseEntity> GetGuests( )
        {
            try
            {
                if ( string.IsNullOrEmpty( this.Token ) )
                {
                    this.UpdateToken();
                }

                ErrorsLogger.Log( "Buscando hóspedes na Silbeck..." );

                var response = this.ListaEstadia();

                // 402 is treated the same as 401. The count is checked before it is incremented,
                // so from 0 there are six refreshes, and the seventh consecutive 401 or 402
                // returns null.
                if ( response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.PaymentRequired )
                {
                    if ( this.UnauthorizedCount > 5 )
                    {
                        ErrorsLogger.LogError( $"Erro na integração com a Silbeck. Tentou autenticar 5 vezes e não conseguiu" );
                        return null;
                    }
                    this.UnauthorizedCount++;

                    this.UpdateToken();
                    return this.GetGuests();
                }

                if ( response.StatusCode != HttpStatusCode.OK )
                {
                    ErrorsLogger.LogError( $"Erro na integração com a Silbeck. Retorno da API {response.StatusCode} - ${response.Content}. Revise as configurações" );

                    return null;
                }

                this.UnauthorizedCount = 0;

                var model = JsonConvert.DeserializeObject<SilbeckResponse>( response.Content );

                var guests = model.ListaEstadia
                    .SelectMany( estadia => estadia.ListaHospede
                        .Select( hospede =>
                        {
                            // The name is split on single spaces after trimming, and the first and
                            // last pieces are lowercased. For example, "Maria da Silva" gives Name
                            // "maria" and Surname "silva". A one-word name gives the same word for
                            // both fields.
                            var names = hospede.Nome.Trim().Split( ' ' );
                            var firstName = "";
                            var lastName = "";

                            if ( names.Length > 0 )
                            {
                                firstName = names [ 0 ].ToLower();

                                lastName = names [ names.Length - 1 ].ToLower();
                            }

                            // Non-digits are stripped from the apartment and the phone, so "Apto
                            // 101-B" becomes "101" and "(11) 9999-0000" becomes "1199990000". A
                            // null value in either field becomes an empty string.
                            return new IntegrationBaseEntity
                            {
                                Apartment = Regex.Replace( estadia.Apartamento ?? "", @"\D", "" ),
                                FullName = hospede.Nome,
                                IdGuest = hospede.Id,
                                IdReservation = estadia.Id,
                                Name = firstName,
                                Surname = lastName,
                                Email = hospede.Email,
                                Phone = Regex.Replace( hospede.Telefone?.Trim() ?? "" , @"\D", "" ),
                            };
                        } ) ).ToList();

                ErrorsLogger.Log( $"Foram encontrados {guests.Count} hóspedes na Silbeck para integrar" );

                ErrorsLogger.Log( "Hóspedes: " + string.Join( ", ", guests.Select( e => $"{e.FullName} - {e.Email} - {e.Phone}" ) ) );

                return guests;
            }
            catch ( Exception ex )
            {
                ErrorsLogger.LogError( $"Erro na integração com a Silbeck. Exceção: {ex.Message} - {ex.StackTrace}" );

                return null;
            }
        }

        /// <summary>
        /// Lists stays with Fechado=False using the current Token. It returns the raw response so
        /// GetGuests can inspect the status code before parsing.
        /// </summary>
        private IRestResponse ListaEstadia( )
        {
            var request = new RestRequest( "/v1/ListaEstadia?Fechado=False", Method.GET );
            request.AddHeader( "Authorization", $"Bearer {this.Token}" );
            return this._restClient.Execute( request );
        }
        #endregion
    }
}
