/*
 * Contract that executes one IntegrationEntity together with its source text line and returns an
 * ExecutionResult.
 */
using RaldeNo.Integration.Service.Integration.Entities;
using RaldeNo.Services.Core;

namespace RaldeNo.Integration.Service.Integration.Processors
{
    public interface IIntegrationProcessor
    {
        ExecutionResult Execute(IntegrationEntity entity, string line);
    }
}
