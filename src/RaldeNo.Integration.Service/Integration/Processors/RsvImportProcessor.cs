/*
 * Imports an RSV record by handing its PmsReservationPayload to
 * TxtReservationImporter.ImportPayload and returning that call's boolean as the result's Success;
 * no error is attached on failure.
 */
using RaldeNo.Integration.Service.Integration.Entities;
using RaldeNo.Services.Core;
using RaldeNo.Services.Integrator.Integration.Extractors;

namespace RaldeNo.Integration.Service.Integration.Processors
{
    public class RsvImportProcessor : IIntegrationProcessor
    {
        public ExecutionResult Execute(IntegrationEntity entity, string line)
        {
            var result = new ExecutionResult();
            var rsvEntity = (RsvEntity)entity;

            result.Success = TxtReservationImporter.ImportPayload(rsvEntity.Payload);
            return result;
        }
    }
}
