/*
 * Contract that turns one text line into an IntegrationEntity.
 */
using RaldeNo.Integration.Service.Integration.Entities;

namespace RaldeNo.Integration.Service.Integration.Interfaces
{
    public interface IExtractorType
    {
        IntegrationEntity ExtractEntity(string line);
    }
}
