/*
 * Polls the Silbeck API on a timer and passes the guests it returns to the synchronization in
 * IntegratorByTimer, whose base is built with MikrotikFactory.GetInstance and the company as well
 * as the access repository.
 */
using RaldeNo.Integration.Service.Integration;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Integration.Service.Mikrotik;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Controllers;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Repositories;
using System;
using System.Configuration;
using System.Timers;

namespace RaldeNo.Services.Integrator.Integration.Controllers
{
    public class SilbeckController : IntegratorByTimer, IIntegratorController
    {
        private Company _company;
        private SilbeckRepository _silbeckRepository;

        public SilbeckController(Company company, IAccessRepository accessRepository) : base(accessRepository, MikrotikFactory.GetInstance, company)
        {
            _company = company;
            _silbeckRepository = new SilbeckRepository();
        }

        public override void Initialize()
        {
            // Only the Silbeck section's URL is checked; without it the timer never starts.
            if (string.IsNullOrEmpty(_company.IntegrationConfiguration.Silbeck.IntegrationUrl))
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "Url da API da Silbeck não definida!");
                return;
            }

            // Milliseconds from the IntegrationTime setting, or 120000 when it is absent, as in
            // the other timer-driven controllers.
            Timer timer = new Timer(Convert.ToInt32(ConfigurationManager.AppSettings["IntegrationTime"] ?? "120000"));

            timer.Elapsed += (object sender, ElapsedEventArgs eventArgs) =>
            {
                // Each tick passes the repository's GetGuests as the guest source, labelled
                // "Silbeck".
                SynchronizeWithPms(_silbeckRepository.GetGuests, "Silbeck");
            };

            timer.Start();
        }
    }
}
