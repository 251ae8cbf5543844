namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Delivery verdict implementations return to the exporter. Defined in
    /// this file, not Api, so PMS adapters and plugins can depend on it without referencing the
    /// JalbeZo API layer. Idempotent treatment (410) lives inside the implementation: callers only
    /// ever see Delivered, Rejected, or RetryLater.
    /// </summary>
    public enum PmsExportAckDelivery
    {
        /// <summary>Export arrived and was not a duplicate (202, or 410 Gone on a repeated request).</summary>
        Delivered = 0,
        /// <summary>Definitive refusal; the adapter owns the dead-letter side effects.</summary>
        Rejected,
        /// <summary>Guidance/RetryAfter system fault; mark for postponed retry without dead-lettering.</summary>
        RetryLater
    }
}
