/*
 * Carries only the apartment of a checkout record, tagged IntegrationAction.CKO; CheckoutProcessor
 * parses Apto as an int.
 */
using RaldeNo.Integration.Service.Integration.Managers;

namespace RaldeNo.Integration.Service.Integration.Entities
{
    public class CheckoutEntity : IntegrationEntity
    {
        public string Apto { get; set; }

        public CheckoutEntity()
        {
            IntegrationAction = IntegrationAction.CKO;
        }
    }   
}
