/*
 * Chooses the IMikrotikService callers get: a service that does nothing when the switch variable
 * is set, otherwise a MikrotikService built from the bootstrapped company's configured IP, login
 * and password.
 */
using System;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;

namespace RaldeNo.Integration.Service.Mikrotik
{
    public class MikrotikFactory
    {
        public const string NoOpEnvironmentVariable = "JALBEZO_MIKROTIK_NOOP";

        public static IMikrotikService GetInstance()
        {
            // Any non-empty value selects the no-op path, while an empty or unset variable falls
            // through.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(NoOpEnvironmentVariable)))
            {
                return new NoOpMikrotikService();
            }

            Company company = ApplicationBootStrapper.Company;
            return new MikrotikService(
                  company.MikrotikConfiguration.Ip,
                  company.MikrotikConfiguration.Login,
                  company.MikrotikConfiguration.Password
                );
        }
    }
}
