/*
 * Base type whose IntegrationAction tells which record type a subclass is; each subclass
 * constructor sets it.
 */
using RaldeNo.Integration.Service.Integration.Managers;

namespace RaldeNo.Integration.Service.Integration.Entities
{
    public class IntegrationEntity
    {
        public IntegrationAction IntegrationAction { get; set; }
    }
}
