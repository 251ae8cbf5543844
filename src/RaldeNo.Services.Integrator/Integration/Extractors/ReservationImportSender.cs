/*
 * Sends reservations to the import API in batches of 100. A batch the API does not accept is
 * resent one reservation at a time, up to three attempts each. A reservation that fails all three
 * is counted as a definitive failure and written to the injected failure log. SafePost turns
 * errors and exceptions into results, so one bad batch does not stop the rest. Each reservation is
 * counted once, as accepted or failed, so the two counts add up to the input size unless logging
 * throws.
 */
using System;
using System.Collections.Generic;
using RaldeNo.Services.Core;
using RaldeNo.Services.Integrator.Integration.Entities;
using RaldeNo.Services.Integrator.Services;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    public class ReservationImportSender
    {
        public const int BatchSize = 100;
        public const int MaxIndividualAttempts = 3;

        /// <summary>
        /// The API performs the post, and the failure log receives reservations that used up their
        /// attempts.
        /// </summary>
        private readonly IReservationImportApi _api;
        private readonly IDefinitiveFailureLog _failureLog;

        public ReservationImportSender(IReservationImportApi api, IDefinitiveFailureLog failureLog)
        {
            if (api == null) throw new ArgumentNullException("api");
            if (failureLog == null) throw new ArgumentNullException("failureLog");
            _api = api;
            _failureLog = failureLog;
        }

        public ReservationImportSendResult Send(IList<PmsReservationPayload> reservations, string correlationId)
        {
            var result = new ReservationImportSendResult();
            // Null or empty input returns a zero result with BatchCount 0 and makes no calls.
            if (reservations == null || reservations.Count == 0)
                return result;

            // Ceiling division: 250 reservations give (250 + 99) / 100 = 3 batches, of 100, 100
            // and 50.
            int totalBatches = (reservations.Count + BatchSize - 1) / BatchSize;
            result.BatchCount = totalBatches;

            for (int offset = 0; offset < reservations.Count; offset += BatchSize)
            {
                int batchNumber = (offset / BatchSize) + 1;
                var batch = Slice(reservations, offset, BatchSize);

                ErrorsLogger.Log(string.Format(
                    "[ReservaImport][{0}] Enviando lote {1}/{2} | Reservas={3}",
                    correlationId, batchNumber, totalBatches, batch.Count));

                var batchResult = SafePost(batch, correlationId);
                // A batch is either credited in full or fully retried item by item; the HTTP
                // result judges acceptance against the number sent.
                bool batchAccepted = batchResult.IsAccepted(batch.Count);

                ErrorsLogger.Log(string.Format(
                    "[ReservaImport][{0}] Lote {1}/{2} concluído | Status={3} | Duração={4}ms | Aceito={5} | Enviadas={6} | ImportadasInformadas={7} | TotalInformado={8}",
                    correlationId, batchNumber, totalBatches,
                    batchResult.StatusCode, batchResult.DurationMs, batchAccepted, batch.Count,
                    batchResult.Imported.HasValue ? batchResult.Imported.Value.ToString() : "(não informado)",
                    batchResult.Total.HasValue ? batchResult.Total.Value.ToString() : "(não informado)"));

                if (batchAccepted)
                {
                    result.AcceptedCount += batch.Count;
                    continue;
                }

                ErrorsLogger.Log(string.Format(
                    "[ReservaImport][{0}] Lote {1}/{2} rejeitado; reenviando reservas individualmente | ErroSanitizado={3}",
                    correlationId, batchNumber, totalBatches, batchResult.SanitizedError ?? "(vazio)"));

                // Each reservation of a rejected batch gets its own sequence of attempts; the
                // batch itself is not resent.
                foreach (var reservation in batch)
                    SendIndividually(reservation, correlationId, result);
            }

            return result;
        }

        private void SendIndividually(PmsReservationPayload reservation, string correlationId, ReservationImportSendResult result)
        {
            string reservationId = TechnicalId(reservation == null ? null : reservation.PmsReservationId);
            ReservationImportHttpResult attemptResult = null;

            // Attempts run back to back with no delay, and the first accepted one credits the
            // reservation and returns.
            for (int attempt = 1; attempt <= MaxIndividualAttempts; attempt++)
            {
                attemptResult = SafePost(new List<PmsReservationPayload> { reservation }, correlationId);

                if (attemptResult.IsAccepted(1))
                {
                    ErrorsLogger.Log(string.Format(
                        "[ReservaImport][{0}] Reserva {1} aceita na tentativa individual {2}/{3} | Status={4} | Duração={5}ms",
                        correlationId, reservationId, attempt, MaxIndividualAttempts,
                        attemptResult.StatusCode, attemptResult.DurationMs));
                    result.AcceptedCount += 1;
                    return;
                }

                ErrorsLogger.Log(string.Format(
                    "[ReservaImport][{0}] Reserva {1} rejeitada na tentativa individual {2}/{3} | Status={4} | Duração={5}ms | ErroSanitizado={6}",
                    correlationId, reservationId, attempt, MaxIndividualAttempts,
                    attemptResult.StatusCode, attemptResult.DurationMs, attemptResult.SanitizedError ?? "(vazio)"));
            }

            // Reached only after all three attempts failed; the last attempt's sanitized error is
            // the one recorded.
            result.DefinitiveFailureCount += 1;

            string error = (attemptResult == null || string.IsNullOrEmpty(attemptResult.SanitizedError))
                ? "falha desconhecida" : attemptResult.SanitizedError;
            string guestId = TechnicalId(reservation == null ? null : reservation.PmsGuestId);

            // The ids passed here are already normalized, so a missing id is logged as (sem-id).
            _failureLog.Record(reservationId, guestId, MaxIndividualAttempts, correlationId, error);
            ErrorsLogger.LogError(string.Format(
                "[ReservaImport][{0}] Falha definitiva registrada | Reserva={1} | HospedePms={2} | Tentativas={3} | ErroSanitizado={4}",
                correlationId, reservationId, guestId, MaxIndividualAttempts, error));
        }

        private ReservationImportHttpResult SafePost(IList<PmsReservationPayload> payloads, string correlationId)
        {
            DateTime startedAt = DateTime.UtcNow;
            try
            {
                // A null reply becomes a default result for the acceptance check to judge. A
                // non-positive duration from the API is replaced by the locally measured one.
                var response = _api.PostReservations(payloads) ?? new ReservationImportHttpResult();
                if (response.DurationMs <= 0)
                    response.DurationMs = ElapsedMilliseconds(startedAt);
                return response;
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the error log. The returned result carries
                // status 0 and a fixed message, which is what later log lines and the failure log
                // see.
                ErrorsLogger.LogError("ReservaImport", string.Format(
                    "[ReservaImport][{0}] Exceção ao enviar {1} reserva(s)", correlationId, payloads.Count), ex);
                return new ReservationImportHttpResult
                {
                    StatusCode = 0,
                    SanitizedError = "exceção HTTP (detalhe omitido)",
                    DurationMs = ElapsedMilliseconds(startedAt)
                };
            }
        }

        private static List<PmsReservationPayload> Slice(IList<PmsReservationPayload> source, int offset, int size)
        {
            // The last slice is shorter: offset 200 of 250 yields min(100, 50) = 50 items.
            int count = Math.Min(size, source.Count - offset);
            var batch = new List<PmsReservationPayload>(count);
            for (int i = 0; i < count; i++)
                batch.Add(source[offset + i]);
            return batch;
        }

        private static string TechnicalId(string value)
        {
            return string.IsNullOrEmpty(value) ? "(sem-id)" : value;
        }

        private static long ElapsedMilliseconds(DateTime startedAt)
        {
            return (long)(DateTime.UtcNow - startedAt).TotalMilliseconds;
        }
    }

    /// <summary>
    /// Failure log that forwards each definitive failure to LineLogger unchanged.
    /// </summary>
    public sealed class LineLoggerDefinitiveFailureLog : IDefinitiveFailureLog
    {
        public void Record(string pmsReservationId, string pmsGuestId, int attempts,
            string correlationId, string sanitizedError)
        {
            LineLogger.LogDefinitiveImportFailure(pmsReservationId, pmsGuestId, attempts, correlationId, sanitizedError);
        }
    }
}
