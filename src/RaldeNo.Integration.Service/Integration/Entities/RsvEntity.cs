/*
 * Wraps a PmsReservationPayload as an RSV record; RsvImportProcessor passes Payload unchanged to
 * TxtReservationImporter.ImportPayload.
 */
using RaldeNo.Integration.Service.Integration.Managers;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Integration.Service.Integration.Entities
{
    public class RsvEntity : IntegrationEntity
    {
        public PmsReservationPayload Payload { get; set; }

        public RsvEntity()
        {
            IntegrationAction = IntegrationAction.RSV;
        }
    }
}
