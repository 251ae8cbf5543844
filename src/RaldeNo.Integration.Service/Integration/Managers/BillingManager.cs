/*
 * Handles the billing side of the integration. It creates an XmlExtractorType, keeps the given
 * billing controller, and subscribes to the controller's BilledWithSuccess event so that each
 * reported id reaches SetRecordAsBilled. IntegrateBilling returns BillingResult.Success without
 * further work.
 */
using FirebirdSql.Data.FirebirdClient;
using RaldeNo.Integration.Service.Integration.Extractors;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Integration.Service.Integration.Processors;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using StructureMap;

namespace RaldeNo.Integration.Service.Integration.Managers
{
    public class BillingManager
    {
        private IExtractorType _ExtractorType;
        private IBillingController _BillingController;

        public BillingManager(IntegrationPms pms, IBillingController billingController)
        {
            this._ExtractorType = new XmlExtractorType();
            this._BillingController = billingController;
            // The lambda keeps this manager referenced for as long as the controller holds the
            // handler.
            this._BillingController.BilledWithSuccess += id => SetRecordAsBilled(id);
        }

        public BillingResult IntegrateBilling()
        {
            return BillingResult.Success;
        }

        private void SetRecordAsBilled(int id)
        {
        }

        private string GetConnectionStringToFirebird()
        {
            return null;
        }
    }
}
