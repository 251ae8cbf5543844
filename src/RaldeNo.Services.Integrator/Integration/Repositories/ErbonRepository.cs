/*
 * Reads the guests currently in house for one hotel from the Erbon REST API and maps them to
 * integration entities. A bearer token is fetched lazily on the first call and kept in the
 * instance. A 401 triggers a fresh login and a recursive retry, bounded by a counter kept across
 * calls. Any other failure is logged and returns null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;
using Newtonsoft.Json;
using RestSharp;

namespace RaldeNo.Services.Integrator.Integration.Repositories
{
    public class ErbonRepository
    {
        private IntegrationErbonSettings _settings;
        private RestClient _restClient;
        /// <summary>
        /// Token and UnauthorizedCount persist between calls, so one instance should serve repeated
        /// reads of the same hotel.
        /// </summary>
        private string Token;
        private int UnauthorizedCount;

        public ErbonRepository(IntegrationErbonSettings settings)
        {
            _settings = settings;
            _restClient = new RestClient(settings.Url);
        }

        /// <summary>
        /// On a non-OK login it logs and returns, leaving the previous Token in place, which may be
        /// empty or expired.
        /// </summary>
        private void UpdateToken()
        {
            var request = new RestRequest("auth/login", Method.POST);
            var body = new
            {
                username = _settings.Login,
                password = _settings.Password
            };
            request.AddJsonBody(body);
            var response = _restClient.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                ErrorsLogger.LogError($"Erro na integração com o pms Erbon. Não foi possível autenticar. HttpStatusCode: {response.StatusCode} {response.Content}");
                return;
            }
            var erbonAuthentication = JsonConvert.DeserializeObject<ErbonAuthentication>(response.Content);
            Token = erbonAuthentication.BearerToken;
        }

        public List<IntegrationBaseEntity> GetGuests()
        {
            if (string.IsNullOrEmpty(Token))
            {
                UpdateToken();
            }
            var request = new RestRequest($"/hotel/{_settings.HotelId}/guest/inhouse", Method.GET);
            request.AddHeader("Authorization", $"Bearer {Token}");
            var response = _restClient.Execute(request);
            // The counter is checked before it is incremented: repeated 401s lead to six
            // refreshes, and the seventh request gives up and returns null.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (UnauthorizedCount > 5)
                {
                    ErrorsLogger.LogError("Erro na integração com o pms Erbon. Tentou autenticar 5 vezes e não conseguiu");
                    // Reset so the next call starts a fresh retry budget.
                    UnauthorizedCount = 0;
                    return null;
                }
                UnauthorizedCount++;
                UpdateToken();
                return GetGuests();
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                ErrorsLogger.LogError($"Erro na integração com o pms Erbon. Retorno da API {response.StatusCode} - ${response.Content}. Revise as configurações");
                return null;
            }
            // A successful response clears the 401 count.
            UnauthorizedCount = 0;
            var data = JsonConvert.DeserializeObject<ICollection<ErbonEntity>>(response.Content);
            return data.ToList().Select(entity => new IntegrationBaseEntity
            {
                Apartment = entity.RoomDescription,
                FullName = entity.GuestName,
                IdGuest = entity.IdGuest,
                IdReservation = entity.IdBooking,
                Name = entity.Name,
                Surname = entity.Surname
            }).ToList();
        }
    }
}
