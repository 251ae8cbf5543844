/*
 * Carries a room move: OldApto and NewApto as strings, which MovProcessor parses to ints; tagged
 * IntegrationAction.MOV.
 */
using RaldeNo.Integration.Service.Integration.Managers;

namespace RaldeNo.Integration.Service.Integration.Entities
{
    public class MovEntity : IntegrationEntity
    {
        public string OldApto { get; set; }
        public string NewApto { get; set; }

        public MovEntity()
        {
            IntegrationAction = IntegrationAction.MOV;
        }
    }   
}
