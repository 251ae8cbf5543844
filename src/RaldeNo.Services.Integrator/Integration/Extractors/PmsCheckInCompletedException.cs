using System;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// PMS confirmed the guest has checked in; automatic export stops.
    /// </summary>
    public sealed class PmsCheckInCompletedException : Exception
    {
        /// <summary>
        /// The message is fixed and carries no guest data or inner exception.
        /// </summary>
        public PmsCheckInCompletedException()
            : base("Check-in confirmado no PMS; envio automático encerrado.")
        {
        }
    }
}
