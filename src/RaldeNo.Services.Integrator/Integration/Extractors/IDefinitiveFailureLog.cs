namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Persists a durable record of a reservation import that exhausted its retry window and
    /// needs operator intervention. Implementations must not throw:
    /// a logging failure must never mask or abort the import outcome.
    /// </summary>
    public interface IDefinitiveFailureLog
    {
        /// <summary>
        /// Called once the retry window is exhausted; attempts is the count reached at that point.
        /// </summary>
        void Record(string pmsReservationId, string pmsGuestId, int attempts,
            string correlationId, string sanitizedError);
    }
}
