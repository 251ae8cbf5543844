/*
 * Reads guests with a single GET against the configured integration URL and maps each record onto
 * IntegrationBaseEntity. Any non-200 reply is logged and yields null.
 */
using RaldeNo.Services.Core;
using RaldeNo.Services.Integrator.Integration.Entities;
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace RaldeNo.Services.Integrator.Integration.Repositories
{
    public class CmWebRepository
    {
        private readonly RestClient _client;
        /// <summary>
        /// The URL must be the full endpoint, because the request below adds no resource path.
        /// </summary>
        public CmWebRepository( string integrationUrl )
        {
            this._client = new RestClient( integrationUrl );
        }
        public List<IntegrationBaseEntity> GetGuests( )
        {
            var request = new RestRequest( Method.GET );
            var response = this._client.Execute( request );

            if ( response.StatusCode != HttpStatusCode.OK )
            {
                ErrorsLogger.LogError( $"Erro na integração com a CM Web. HttpStatusCode: {response.StatusCode}" );
                return null;
            }

            // Accepts either a plain JSON array or a JSON string that wraps the array. If the
            // content starts with a quote, it is first decoded into a plain string, so
            // "\"[{...}]\"" becomes "[{...}]". Only then is it parsed as the guest collection.
            var guests = JsonConvert.DeserializeObject<ICollection<CmWebEntity>>( response.Content.StartsWith( "\"" ) ? JsonConvert.DeserializeObject<string>( response.Content ) : response.Content );

            return guests.Select( guest => new IntegrationBaseEntity
            {
                Apartment = guest.Apartment,
                FullName = guest.FullName,
                IdGuest = guest.IdGuest,
                IdReservation = guest.IdReservation,
                Name = guest.Name,
                Surname = guest.Surname
            } ).ToList( );
        }
    }
}
