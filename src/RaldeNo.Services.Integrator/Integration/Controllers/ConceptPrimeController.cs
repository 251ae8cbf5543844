/*
 * Polls a PMS on a timer using the global company configuration. Initialize checks that
 * IntegrationUrl is set, then starts a timer whose ticks call _checkUpdates. That method passes
 * the repository's GetGuests and a label string to the inherited SynchronizeWithPms.
 */
using System;
using System.Configuration;
using System.Timers;
using RaldeNo.Integration.Service.Integration;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Repositories;

namespace RaldeNo.Services.Integrator.Integration.Controllers
{
    public class ConceptPrimeController : IntegratorByTimer, IIntegratorController
    {
        private readonly ConceptPrimeRepository _pmsRepository;
        public ConceptPrimeController(IAccessRepository accessRepository) : base(accessRepository)
        {
            _pmsRepository = new ConceptPrimeRepository();
        }

        public override void Initialize()
        {
            // The URL is read from the static ApplicationBootStrapper.Company, not from an
            // injected company. An empty value logs an error and leaves no timer running.
            if (string.IsNullOrEmpty(ApplicationBootStrapper
                .Company.IntegrationConfiguration.IntegrationUrl))
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "A url de integração não foi definida!");

                return;
            }

            var integrationTime = Convert.ToInt32(ConfigurationManager.AppSettings["IntegrationTime"] ?? "120000");

            // System.Timers.Timer repeats by default and raises Elapsed on a thread-pool thread.
            // The first sync runs one interval after Start, not immediately.
            var updater = new Timer(integrationTime);

            updater.Elapsed += (sender, eventArgs) => { _checkUpdates(); };

            updater.Start();
        }

        private void _checkUpdates()
        {
            SynchronizeWithPms(_pmsRepository.GetGuests, "Concept Prime");
        }
    }
}
