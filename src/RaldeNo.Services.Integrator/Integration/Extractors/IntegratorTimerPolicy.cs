using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Decides which scheduled tasks are active. A scheduled task is added only
    /// when: its integration flag is enabled, the mode runs PMS, and the PMS
    /// type is actually supported by that task.
    /// </summary>
    public static class IntegratorTimerPolicy
    {
        /// <summary>
        /// This check does not depend on the PMS type.
        /// </summary>
        public static bool RunsAccountStatement(IntegratorMode mode, bool enabled)
        {
            return enabled && IntegratorModePolicy.RunsPms(mode);
        }

        /// <summary>
        /// Reservation import runs only for the two CM variants. A null PMS type yields false.
        /// </summary>
        public static bool RunsReservationImport(IntegratorMode mode, IntegrationPms? pms, bool preCheckinEnabled)
        {
            if (!preCheckinEnabled || !IntegratorModePolicy.RunsPms(mode))
                return false;
            return pms == IntegrationPms.TotvsCmOracle || pms == IntegrationPms.TotvsCmSqlServer;
        }

        /// <summary>
        /// Guest export also admits Txt, unlike reservation import.
        /// </summary>
        public static bool RunsGuestExport(IntegratorMode mode, IntegrationPms? pms, bool preCheckinEnabled)
        {
            if (!preCheckinEnabled || !IntegratorModePolicy.RunsPms(mode))
                return false;
            return pms == IntegrationPms.TotvsCmOracle
                || pms == IntegrationPms.TotvsCmSqlServer
                || pms == IntegrationPms.Txt;
        }
    }
}
