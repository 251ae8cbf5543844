/*
 * Fetches a guest rooming list from one endpoint through the inherited Repository Client. It then
 * either maps the list onto IntegrationBaseEntity rows or reduces the raw response to a diagnostic
 * outcome. GetGuests and CheckRoomingList both go through RequestRoomingList, so each call issues
 * its own GET and nothing is cached between them. GetGuests reports every failure by logging and
 * returning null. CheckRoomingList never reads the body: it classifies the transport status and
 * HTTP code into an AppHitsRoomingListOutcome, returned inside an AppHitsRoomingListCheck whose
 * values are fixed at construction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Entities;
using Newtonsoft.Json;
using RestSharp;

namespace RaldeNo.Services.Integrator.Integration.Repositories
{
    public class AppHitsRepository : Repository
    {
        /// <summary>
        /// Relative resource path, resolved against the base URL of the inherited Client.
        /// </summary>
        public const string RoomingListResource = "api/integration/pms/apphits/rooming-list";

        public AppHitsRepository()
        {
        }

        public AppHitsRepository(InternalApiCredential credential)
            : base(credential)
        {
        }

        public List<IntegrationBaseEntity> GetGuests()
        {
            var response = RequestRoomingList();

            // Both checks are needed. A transport failure leaves ResponseStatus other than
            // Completed, while a completed exchange can still carry a code such as 404 or 502. The
            // body is appended to the log so the remote error text is kept.
            if (response.ResponseStatus != ResponseStatus.Completed || response.StatusCode != HttpStatusCode.OK)
            {
                ErrorsLogger.LogError("INTEGRAÇÃO",
                    string.Format("Consulta intermediada da App Hits pelo JalbeZo falhou: HTTP {0} {1}, ResponseStatus={2}. {3}",
                        (int)response.StatusCode, response.StatusCode, response.ResponseStatus, response.Content));
                return null;
            }

            List<AppHitsEntity> roomingList;
            try
            {
                // A JSON null body deserializes to null rather than throwing, which is why the
                // null check below is still needed.
                roomingList = JsonConvert.DeserializeObject<List<AppHitsEntity>>(response.Content);
            }
            catch (JsonException exception)
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "Rooming list da App Hits ilegível.", exception);
                return null;
            }

            if (roomingList == null)
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "Rooming list da App Hits veio vazia, sem lista de hóspedes.");
                return null;
            }

            // Maps one row per entity and keeps the order of the rooming list; the apartment value
            // is turned into a string with ToString.
            return roomingList.Select(entity => new IntegrationBaseEntity
            {
                Apartment = entity.ApartmentExtracted.ToString(),
                FullName = entity.FullName,
                IdGuest = entity.IdGuest,
                IdReservation = entity.IdReservation,
                Name = entity.Name,
                Surname = entity.Surname
            }).ToList();
        }

        public AppHitsRoomingListCheck CheckRoomingList()
        {
            var response = RequestRoomingList();
            // StatusCode is cast to int, so a request that never got a reply reports 0 here, with
            // RestSharp's ErrorMessage describing the transport error.
            return new AppHitsRoomingListCheck(Classify(response), (int)response.StatusCode, response.ErrorMessage);
        }

        private IRestResponse RequestRoomingList()
        {
            return Client.Execute(new RestRequest(RoomingListResource, Method.GET));
        }

        private static AppHitsRoomingListOutcome Classify(IRestResponse response)
        {
            // Checked before the switch so that a missing response, with status code 0, is
            // reported as JalbeZoUnreachable rather than falling to UnexpectedStatus.
            if (response.ResponseStatus != ResponseStatus.Completed || (int)response.StatusCode == 0)
            {
                return AppHitsRoomingListOutcome.JalbeZoUnreachable;
            }

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    return AppHitsRoomingListOutcome.Ok;
                // 400, 401 and 403 all count as CredentialRejected.
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    return AppHitsRoomingListOutcome.CredentialRejected;
                case HttpStatusCode.NotFound:
                    return AppHitsRoomingListOutcome.NotAppHits;
                case HttpStatusCode.BadGateway:
                    return AppHitsRoomingListOutcome.AppHitsUnavailable;
                // Every other code ends here, including other 2xx codes and 5xx codes besides 502;
                // for example, 500 gives UnexpectedStatus.
                default:
                    return AppHitsRoomingListOutcome.UnexpectedStatus;
            }
        }
    }

    /// <summary>
    /// Read-only result of CheckRoomingList; the private setters mean the values cannot change
    /// after the constructor.
    /// </summary>
    public sealed class AppHitsRoomingListCheck
    {
        public AppHitsRoomingListCheck(AppHitsRoomingListOutcome outcome, int statusCode, string errorMessage)
        {
            Outcome = outcome;
            StatusCode = statusCode;
            ErrorMessage = errorMessage;
        }

        public AppHitsRoomingListOutcome Outcome { get; private set; }
        public int StatusCode { get; private set; }
        public string ErrorMessage { get; private set; }
    }
}
