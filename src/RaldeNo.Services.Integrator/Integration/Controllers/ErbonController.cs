/*
 * Polls a PMS on a timer for one company. The constructor passes that company's PMS-specific
 * configuration section to the repository. Initialize requires a HotelId in the same section, then
 * starts a timer whose ticks hand GetGuests and a label string to the inherited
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
    public class ErbonController : IntegratorByTimer, IIntegratorController
    {
        private Company _company;
        private ErbonRepository _erbonRepository;

        public ErbonController(Company company, IAccessRepository accessRepository) : base(accessRepository)
        {
            _company = company;
            // This dereferences company.IntegrationConfiguration, so a null company or null
            // configuration throws during construction, before Initialize runs.
            _erbonRepository = new ErbonRepository(company.IntegrationConfiguration.Erbon);
        }

        public override void Initialize()
        {
            // Unlike the other controllers, this one validates a HotelId rather than a URL. An
            // empty HotelId logs an error and starts no timer.
            if (string.IsNullOrEmpty(_company.IntegrationConfiguration.Erbon.HotelId))
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "HotelId da integração com o pms Erbon não definida!");

                return;
            }

            // The interval is in milliseconds, from IntegrationTime or 120000 by default.
            var integrationTime = Convert.ToInt32(ConfigurationManager.AppSettings["IntegrationTime"] ?? "120000");

            var updater = new Timer(integrationTime);

            updater.Elapsed += (sender, eventArgs) => { SynchronizeWithPms(_erbonRepository.GetGuests, "Erbon"); };

            updater.Start();
        }
    }
}
