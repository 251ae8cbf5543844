/*
 * Polls a CM Web endpoint on a timer and hands the guests it returns to the synchronization in
 * IntegratorByTimer. Initialize must be called to start the timer, and it only logs an error when
 * no integration URL is configured.
 */
using RaldeNo.Integration.Service.Integration;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Repositories;
using System;
using System.Configuration;
using System.Timers;

namespace RaldeNo.Services.Integrator.Integration.Controllers
{
    public class CmWebController : IntegratorByTimer, IIntegratorController
    {
        private readonly CmWebRepository _cmRepository;
        private readonly Company _company;
        private readonly IAccessRepository _accessRepository;

        public CmWebController(Company company, IAccessRepository accessRepository) : base(accessRepository)
        {
            _company = company;
            _accessRepository = accessRepository;
            _cmRepository = new CmWebRepository(company.IntegrationConfiguration.IntegrationUrl);
        }

        public override void Initialize()
        {
            if (string.IsNullOrEmpty(_company.IntegrationConfiguration.IntegrationUrl))
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "A url de integração não foi definida!");
                return;
            }

            // The interval is in milliseconds, taken from the IntegrationTime app setting or
            // 120000 (two minutes) when the setting is absent; a non-numeric setting makes
            // Convert.ToInt32 throw here.
            Timer timer = new Timer(Convert.ToInt32(ConfigurationManager.AppSettings["IntegrationTime"] ?? "120000"));

            timer.Elapsed += (object sender, ElapsedEventArgs eventArgs) => { _checkUpdates(); };
            timer.Start();
        }

        private void _checkUpdates()
        {
            // Passes the repository's GetGuests as the guest source, labelled "CM Web".
            SynchronizeWithPms(_cmRepository.GetGuests, "CM Web");
        }
    }
}
