/*
 * Pulls guests from the company's configured integration URL. It keeps only guests who are checked
 * in and have an apartment and a full name, then maps them onto IntegrationBaseEntity. A non-200
 * reply, a null body or any exception, including one thrown while parsing, ends in null. An empty
 * list means the call worked but no guest passed the filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RaldeNo.Services.Core;
using RaldeNo.Services.Integrator.Integration.Entities;
using Newtonsoft.Json;
using RestSharp;

namespace RaldeNo.Services.Integrator.Integration.Repositories
{
    public class ConceptPrimeRepository
    {
        private readonly RestClient _client;
        private readonly string _integrationUrl;

        public ConceptPrimeRepository()
        {
            // The URL is read once here, so later configuration changes do not reach an existing
            // instance.
            this._integrationUrl = ApplicationBootStrapper.Company.IntegrationConfiguration.IntegrationUrl;
            this._client = new RestClient(_integrationUrl);
        }

        public ICollection<IntegrationBaseEntity> GetGuests()
        {
            try
            {
                var request = new RestRequest(Method.GET);

                var response = this._client.Execute(request);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    ErrorsLogger.LogError($"ConceptPrimeRepository", $"ERRO AO BUSCAR HÓSPEDES. HttpStatusCode: {response.StatusCode}");
                    return null;
                }

                var guests = JsonConvert.DeserializeObject<List<ConceptPrimeGuest>>(response.Content);

                if (guests == null)
                {
                    return null;
                }

                // The status compare is case-insensitive through ToLower, so "Check-In" passes. A
                // null Status is dropped because null never equals "check-in".
                var guestsOnline = guests.Where(x => x.Status?.ToLower() == "check-in" && !string.IsNullOrEmpty(x.Apartment) && !string.IsNullOrEmpty(x.FullName));

                // Missing ids become 0 through GetValueOrDefault.
                return guestsOnline?.Select(x => new IntegrationBaseEntity
                {
                    Apartment = x.Apartment,
                    FullName = x.FullName,
                    IdGuest = x.IdGuest.GetValueOrDefault(),
                    IdReservation = x.IdReservation.GetValueOrDefault(),
                    Name = x.Name,
                    Surname = x.Surname
                }).ToList();

            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError($"ConceptPrimeRepository", $"ERRO AO BUSCAR HÓSPEDES", ex);
                return null;
            }
        }
    }
}
