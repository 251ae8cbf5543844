/*
 * Pins ReleaseGate's exit codes: Liberado alone maps to 0, and the other two verdicts get distinct
 * non-zero codes. ResolveProcessExitCode combines five flags into 0 or the Bloqueado code.
 */
using RaldeNo.Services.Integrator.Integration.Diagnostics;
using Xunit;

namespace Integrator.Tests
{
    public class ReleaseGateTests
    {
        [Fact]
        public void EachVerdictHasItsOwnExitCode()
        {
            Assert.Equal(0, ReleaseGate.ExitCode(ReleaseVerdict.Liberado));
            Assert.NotEqual(0, ReleaseGate.ExitCode(ReleaseVerdict.LiberadoComRessalvas));
            Assert.NotEqual(ReleaseGate.ExitCode(ReleaseVerdict.Bloqueado), ReleaseGate.ExitCode(ReleaseVerdict.LiberadoComRessalvas));
        }

        [Fact]
        public void SkippedBecauseNotCmExitsZeroUnlessAnotherFailure()
        {
            // A skip for not being CM exits 0 when the last flag is false. The last flag set, or a
            // run that neither ran nor was skipped, gives Bloqueado.
            Assert.Equal(0, ReleaseGate.ResolveProcessExitCode(false, true, false, false, false));
            Assert.Equal(ReleaseGate.ExitCode(ReleaseVerdict.Bloqueado), ReleaseGate.ResolveProcessExitCode(false, true, false, false, true));
            Assert.Equal(ReleaseGate.ExitCode(ReleaseVerdict.Bloqueado), ReleaseGate.ResolveProcessExitCode(false, false, false, false, false));
        }

        [Fact]
        public void DiagnosticThatRanIsBlockedByAnotherFailure()
        {
            // A diagnostic that ran exits 0 on its own, but the last flag set turns it into
            // Bloqueado, with or without the fourth flag.
            Assert.Equal(0, ReleaseGate.ResolveProcessExitCode(true, false, false, false, false));
            Assert.Equal(ReleaseGate.ExitCode(ReleaseVerdict.Bloqueado), ReleaseGate.ResolveProcessExitCode(true, false, false, false, true));
            Assert.Equal(ReleaseGate.ExitCode(ReleaseVerdict.Bloqueado), ReleaseGate.ResolveProcessExitCode(true, false, false, true, true));
        }
    }
}
