/*
 * Polls a PMS on a timer. The repository is built from the company in the constructor. Initialize
 * starts the timer unconditionally, and each tick runs checkUpdates, which passes GetGuests and a
 * label string to the inherited SynchronizeWithPms.
 */
using System;
using System.Configuration;
using System.Timers;
using RaldeNo.Integration.Service.Integration;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Repositories;

namespace RaldeNo.Services.Integrator.Integration.Controllers
{
    public class LotusApiController : IntegratorByTimer, IIntegratorController
    {
        private readonly LotusApiRepository _lotusApiRepository;

        public LotusApiController(Company company, IAccessRepository accessRepository) : base(accessRepository)
        {
            _lotusApiRepository = new LotusApiRepository(company);
        }

        public override void Initialize()
        {
            // No configuration is validated before scheduling. The interval comes from
            // IntegrationTime, or 120000 ms when absent.
            var integrationTime = Convert.ToInt32(ConfigurationManager.AppSettings["IntegrationTime"] ?? "120000");

            var updater = new Timer(integrationTime);

            updater.Elapsed += (sender, eventArgs) =>
            {
                checkUpdates();
            };

            updater.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread at each Elapsed event. The first call happens one full
        /// interval after Start.
        /// </summary>
        private void checkUpdates()
        {
            SynchronizeWithPms(_lotusApiRepository.GetGuests, "Lotus API");
        }
    }
}
