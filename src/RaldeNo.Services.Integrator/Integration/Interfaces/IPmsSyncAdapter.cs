using System;
using System.Collections.Generic;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Interfaces
{
    /// <summary>
    /// PMS-side counterpart to <see cref="IReservationImportApi"/> (host→JalbeZo on POST);
    /// this abstraction is the JalbeZo→host half for the TOTVS CM Oracle plugin
    /// (<c>ShapeSyncedDataForPms=2</c>, <c>PmsType=7</c>).
    /// <para/>
    /// Two directions: a pull for reservations created/modified in the host since a checkpoint,
    /// and a push of guest records. Both run on whatever thread lifetime the host supervision model
    /// imposes, so implementations must be side-effect-free, thread-safe, and re-entrant.
    /// Re-exporting the same records with the same values must leave the
    /// host unchanged.
    /// <para/>
    /// This interface and its return types must not reference JalbeZo.Core.Enumerations or any
    /// mapping code.
    /// </summary>
    public interface IPmsSyncAdapter
    {
        /// <summary>
        /// Reservations created, modified, checked in, checked out, or cancelled in the host since
        /// <paramref name="sinceUtc"/>, ordered oldest first. The caller (the existing
        /// reservation-import worker) best-effort matches each PMS reservation to its guests by
        /// PmsReservationId, and owns checkpoint/retry persistence
        /// and the PmsAddressUid reconciliation.
        /// </summary>
        IEnumerable<PmsReservationPayload> FetchReservationsSince(DateTime sinceUtc);

        /// <summary>
        /// Same as <see cref="FetchReservationsSince(DateTime)"/>, with an optional correlation id
        /// stitched as an Oracle client tag (<c>?/*CID:{correlationId}*/</c>) on every query this
        /// fetch runs, so DBA can join host-side sessions (v$session.CLIENT_IDENTIFIER)
        /// against the importer's structured logging. A null/blank id produces no tag.
        /// </summary>
        IEnumerable<PmsReservationPayload> FetchReservationsSince(DateTime sinceUtc, string correlationId);

        /// <summary>
        /// Non-terminal reservations whose stay window ends on or after the bridge's local
        /// calendar date: cancelled
        /// or checked-out reservations stop being shipped because they no longer interfere with
        /// the scheduled rooming list, while a cancel or checkout that lands AFTER departure (or
        /// any other post-checkout modification of a still-qualifying stay) keeps the row alive
        /// until the stay's end date itself passes. Independent of the checkpoint and the
        /// per-reservation change timestamps: every export cycle replaces the reservation set
        /// with this view. Set-level replacement semantics (AdapterResult +
        /// ExportSetCompletedAtUtc) still apply, but only for actual rooming-list-changing
        /// modifications. Ordered oldest first by last-change timestamp for a stable hash.
        /// </summary>
        /// <param name="correlationId">
        /// Optional id stitched as an Oracle client tag on every query this fetch runs (mirrors
        /// the <c>correlationId</c> overload of <see cref="FetchReservationsSince(DateTime, string)"/>).
        /// </param>
        IEnumerable<PmsReservationPayload> FetchRelevantReservations(string correlationId);

        /// <summary>
        /// Write guest records (consent summary: policies, valid biometrics, applied fees).
        /// Re-exporting an unchanged record must be a no-op on the host side; the exporter
        /// applies the ack/retry delivery contract to results.
        /// </summary>
        /// <param name="pmsType">
        /// Validated PMS identity; 7 is the
        /// TOTVS CM Oracle slot. Implementations require the matching MigrationSlice resource and
        /// must not infer PMS identity from PmsAddressUid or from the shape.
        /// </param>
        void ExportGuests(List<PmsGuestExportPayload> guests, int pmsType);

        /// <summary>
        /// Same as <see cref="ExportGuests(List, int)"/>, with an optional correlation id stitched
        /// as an Oracle client tag (<c>?/*CID:{correlationId}*/</c>) on every step this export
        /// runs, so DBA can join host-side sessions (v$session.CLIENT_IDENTIFIER)
        /// against the importer's structured logging. A null/blank id produces no tag.
        /// </summary>
        void ExportGuests(List<PmsGuestExportPayload> guests, int pmsType, string correlationId);
    }
}
