namespace RaldeNo.Services.Integrator.Health
{
    /// <summary>
    /// Quick reachability probe for the configured PMS database.
    /// </summary>
    public interface IPmsHealthCheck
    {
        /// <summary>
        /// Synchronous probe; the caller blocks until the check completes.
        /// </summary>
        PmsHealthCheckResult Check();
    }
}
