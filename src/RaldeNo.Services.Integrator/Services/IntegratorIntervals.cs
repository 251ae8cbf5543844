using System;
using System.Configuration;

namespace RaldeNo.Services.Integrator.Services
{
    /// <summary>
    /// Cadences for the per-hotel jobs. Guest export and the multi-hotel
    /// cadence may be shortened through environment variables for validation runs.
    /// </summary>
    public static class IntegratorIntervals
    {
        public const int StatusMs = 600000;
        public const int AccountStatementMs = 300000;
        public const int ReservationImportMs = 120000;
        public const string MultiHotelE2EIntervalVariable = "JALBEZO_E2E_MULTI_HOTEL_INTERVAL_MS";

        public static int ReconcileMs()
        {
            // A missing IntegrationTime setting gives 120000 ms; a present but non-numeric value
            // throws FormatException, and zero or negative values are not rejected here.
            return Convert.ToInt32(ConfigurationManager.AppSettings["IntegrationTime"] ?? "120000");
        }

        /// <summary>
        /// Guest export follows the reservation import cadence unless an explicit
        /// interval variable is set or the Mikrotik no-op switch is on.
        /// </summary>
        public static int GuestExportMs()
        {
            int ms;
            // The explicit variable wins over the no-op switch; an unset, non-numeric, zero or
            // negative value falls through to the next check.
            if (TryReadPositive("JALBEZO_E2E_GUEST_EXPORT_INTERVAL_MS", out ms))
            {
                return ms;
            }
            // Only the exact value "1" selects the 5000 ms cadence; "true" or " 1" does not.
            if (string.Equals(Environment.GetEnvironmentVariable(RaldeNo.Integration.Service.Mikrotik.MikrotikFactory.NoOpEnvironmentVariable), "1", StringComparison.Ordinal))
            {
                return 5000;
            }
            return ReservationImportMs;
        }

        /// <summary>
        /// Returns the multi-hotel cadence override, or null when it is not set.
        /// </summary>
        public static int? MultiHotelE2EOverrideMs()
        {
            int ms;
            return TryReadPositive(MultiHotelE2EIntervalVariable, out ms) ? (int?)ms : null;
        }

        private static bool TryReadPositive(string variable, out int ms)
        {
            return int.TryParse(Environment.GetEnvironmentVariable(variable), out ms) && ms > 0;
        }
    }
}
