/*
 * Checks the static rules that pick which periodic jobs and router work run for a given mode, PMS
 * and pre-check-in flag. The table asks about the reservation import in PmsOnly mode and the guest
 * export in Default mode for each listed PMS. The fact checks router work for three modes and the
 * account statement following its flag in Open mode.
 */
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Extractors;
using Xunit;

namespace Integrator.Tests
{
    public class TimerPolicyTests
    {
        [Theory]
        [InlineData(IntegrationPms.CmNet, true, true, true)]
        [InlineData(IntegrationPms.SqlServer, true, true, true)]
        [InlineData(IntegrationPms.Txt, true, false, true)]
        [InlineData(IntegrationPms.LotusApi, true, false, false)]
        [InlineData(IntegrationPms.TotvsCmOracle, false, false, false)]
        public void ImportAndExportRunOnlyForTheirPmsWithPreCheckin(IntegrationPms pms, bool preCheckin, bool imports, bool exports)
        {
            // Among the rows with pre-check-in on, Txt exports guests without importing
            // reservations, and LotusApi does neither.
            Assert.Equal(imports, IntegratorTimerPolicy.RunsReservationImport(IntegratorMode.PmsOnly, pms, preCheckin));
            Assert.Equal(exports, IntegratorTimerPolicy.RunsGuestExport(IntegratorMode.Default, pms, preCheckin));
        }

        [Fact]
        public void OnlyTheDefaultModeRunsTheRouter()
        {
            Assert.True(IntegratorModePolicy.RunsMikrotik(IntegratorMode.Default));
            Assert.False(IntegratorModePolicy.RunsMikrotik(IntegratorMode.PmsOnly));
            Assert.False(IntegratorModePolicy.RunsMikrotik(IntegratorMode.Simulate));
            // In Open mode, the account statement follows the flag passed in.
            Assert.True(IntegratorTimerPolicy.RunsAccountStatement(IntegratorMode.Open, true));
            Assert.False(IntegratorTimerPolicy.RunsAccountStatement(IntegratorMode.Open, false));
        }
    }
}
