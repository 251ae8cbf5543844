/*
 * Polls a PMS on a timer for one company: the constructor keeps the company and builds the
 * repository. Initialize checks that the company's configured API URL is present, then starts a
 * timer. Each tick passes the repository's GetGuests method and a label string to the inherited
 * SynchronizeWithPms.
 */
using System;
using System.Configuration;
using System.Timers;
using RaldeNo.Integration.Service.Integration;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Repositories;

namespace RaldeNo.Services.Integrator.Integration.Controllers
{
    public class AppHitsController : IntegratorByTimer, IIntegratorController
    {
        private Company _company;

        private AppHitsRepository _appHitsRepository;

        public AppHitsController(Company company, IAccessRepository accessRepository) : base(accessRepository)
        {
            _company = company;

            _appHitsRepository = new AppHitsRepository();
        }

        public override void Initialize()
        {
            // A null or empty URL logs an error and returns before any timer is created, so this
            // controller never synchronizes.
            if (string.IsNullOrEmpty(_company
                                        .IntegrationConfiguration.AppHitsApi.IntegrationUrl))
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "Url da API da App Hits não definida!");

                return;
            }

            // The interval is in milliseconds. It comes from the IntegrationTime app setting, or
            // 120000 (two minutes) when the setting is absent. A non-numeric value makes Convert
            // throw here.
            var integrationTime = Convert.ToInt32(ConfigurationManager.AppSettings["IntegrationTime"] ?? "120000");

            var updater = new Timer(integrationTime);

            updater.Elapsed += (sender, eventArgs) => { SynchronizeWithPms(_appHitsRepository.GetGuests, "App Hits"); };

            updater.Start();
        }
    }
}
