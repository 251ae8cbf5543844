using System.Collections.Generic;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Transport abstraction over the POST /api/v1/integrations/reservations/import call.
    /// The happy path returns a Created outcome directly; the operational retry workflow
    /// (worker, retry loop) lives on top of PostReservations.
    /// </summary>
    public interface IReservationImportApi
    {
        /// <summary>
        /// POSTs a batch of reservation payloads to the import endpoint.
        /// Fronteira HTTP/TLS apenas; mapeamento de resultado segue em <c>ReservationImportHttpMapper.Map</c>.
        /// </summary>
        ReservationImportHttpResult PostReservations(IList<PmsReservationPayload> reservations);
    }
}
