/*
 * Picks the sync adapter class for a company's configured PMS type. Only TotvsCmOracle receives
 * the acknowledgement credential, which the one-argument overload passes as null.
 */
using System;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Interfaces;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    public static class PmsSyncAdapterFactory
    {
        public static IPmsSyncAdapter Create(Company company)
        {
            return Create(company, null);
        }

        public static IPmsSyncAdapter Create(Company company, InternalApiCredential ackCredential)
        {
            // The configuration is dereferenced directly, so a company without one throws here.
            var pmsType = company.IntegrationConfiguration.Pms;

            switch (pmsType)
            {
                case IntegrationPms.Txt:
                    return new TxtPmsSyncAdapter(company);
                case IntegrationPms.TotvsCmOracle:
                    return new TotvsCmOracleSyncAdapter(company, ackCredential);
                case IntegrationPms.TotvsCmSqlServer:
                    return new TotvsCmSqlServerReservationExtractor(company);
                default:
                    // Any other PMS value throws NotSupportedException naming the value.
                    throw new NotSupportedException(
                        string.Format("PMS type {0} does not support sync adapter.", pmsType));
            }
        }
    }
}
