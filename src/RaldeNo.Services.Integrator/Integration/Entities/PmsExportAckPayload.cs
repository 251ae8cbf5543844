/*
 * Result of one guest export attempt, combining protocol fields (outcome, error category, failure
 * counters, next cycle, attempt and revision ids, start time) with the entity keys. It also
 * carries a success flag with code and message, plus locality mappings found while the export was
 * filled.
 */
using System;
using System.Collections.Generic;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    /// <summary>
    /// Estrutura do payload de confirmação de uma tentativa de exportação.
    /// </summary>
    public class PmsExportAckPayload
    {
        public string Outcome { get; set; }
        public string ErrorCategory { get; set; }
        public string TechnicalDetails { get; set; }
        public int DataFailureCount { get; set; }
        public int TemporaryFailureCount { get; set; }
        /// <summary>
        /// This is a long, so it stores a cycle count, not a time span.
        /// </summary>
        public long NextExportCycle { get; set; }
        public string ManualRequestId { get; set; }
        public string AttemptId { get; set; }
        public string ExportRevision { get; set; }
        public DateTime? StartedAtUtc { get; set; }
        public string IntegratorVersion { get; set; }

        public int ReservationId { get; set; }
        /// <summary>
        /// Nullable, unlike ReservationId, so an acknowledgement can leave the guest registration
        /// unset.
        /// </summary>
        public int? GuestRegistrationId { get; set; }
        /// <summary>
        /// Success and Outcome are separate fields, and nothing in this type keeps them consistent
        /// with each other.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Mapeamentos local↔PMS resolvidos durante o preenchimento desta exportação.
        /// </summary>
        public List<PmsLocalityMappingPayload> DiscoveredMappings { get; set; }
    }
}
