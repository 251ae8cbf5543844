namespace RaldeNo.Services.Integrator.Integration.Repositories
{
    /// <summary>
    /// Rooming-list handoff result. The orchestrator steps are
    /// independent: an JalbeZo failure does not skip the already-fetched App.Hits step.
    /// </summary>
    public enum AppHitsRoomingListOutcome
    {
        /// <summary>
        /// Ok is 0, the default value, so an outcome that was never set reads as success.
        /// </summary>
        Ok,
        JalbeZoUnreachable,
        /// <summary>JalbeZo rejected the company credentials (401/403).</summary>
        CredentialRejected,
        /// <summary>SystemName mismatch or unsupported (404).</summary>
        NotAppHits,
        /// <summary>App.Hits fetch failed: unreachable, non-2xx, or undecodable payload.</summary>
        AppHitsUnavailable,
        UnexpectedStatus
    }
}
