namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Durable high-water mark for the reservation import checkpoint.
    /// </summary>
    public interface IPmsSyncCheckpoint
    {
        /// <summary>
        /// On false, ignore timestamp; the out rule still forces the implementation to assign it.
        /// </summary>
        bool TryLoad(out System.DateTime timestamp);

        /// <summary>
        /// Atomically persists <paramref name="timestamp"/> as the new high-water mark.
        /// Returns false (writing nothing, so the previous mark survives) when the file cannot be
        /// replaced durably, e.g. a reader holds it open during the swap window.
        /// </summary>
        bool Persist(System.DateTime timestamp);
    }
}
