namespace RaldeNo.Services.Integrator.Integration.Entities
{
    /// <summary>
    /// Mapping local↔PMS resolvido pelo integrador.
    /// </summary>
    public class PmsLocalityMappingPayload
    {
        /// <summary>
        /// When built through ResolvedPmsIds.AddDiscovered, PmsExternalId is never null.
        /// </summary>
        public int EntityType { get; set; }
        public int LocalId { get; set; }
        public string PmsExternalId { get; set; }
    }
}
