/*
 * Runs one reservation-import cycle. It loads the checkpoint, then fetches through a fresh adapter
 * either the stay-relevance initial load, when there is no checkpoint, or the changes since the
 * checkpoint. It sends them through the injected delegate and stores the caller's cycle start time
 * as the new checkpoint. The checkpoint advances both when nothing changed and after sending,
 * whatever the accepted and failure counts. An exception from the adapter or sender leaves it
 * untouched, so the next cycle repeats the same window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeNo.Services.Integrator.Integration.Entities;
using RaldeNo.Services.Integrator.Integration.Interfaces;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    public sealed class ReservationImportCycle
    {
        private readonly Func<IPmsSyncAdapter> _createAdapter;
        private readonly IPmsSyncCheckpoint _checkpoint;
        private readonly Func<IList<PmsReservationPayload>, string, ReservationImportSendResult> _send;
        private readonly Action<string> _log;
        private readonly Action<string> _logError;
        private readonly string _webServerUrl;

        public ReservationImportCycle(
            Func<IPmsSyncAdapter> createAdapter,
            IPmsSyncCheckpoint checkpoint,
            Func<IList<PmsReservationPayload>, string, ReservationImportSendResult> send,
            Action<string> log,
            Action<string> logError,
            string webServerUrl)
        {
            // Every collaborator except the URL is required; the URL appears only in a log line.
            _createAdapter = createAdapter ?? throw new ArgumentNullException("createAdapter");
            _checkpoint = checkpoint ?? throw new ArgumentNullException("checkpoint");
            _send = send ?? throw new ArgumentNullException("send");
            _log = log ?? throw new ArgumentNullException("log");
            _logError = logError ?? throw new ArgumentNullException("logError");
            _webServerUrl = webServerUrl;
        }

        public void Execute(RaldeNo.Services.Core.Entities.IntegrationPms pms, string correlationId, DateTime cycleStartedAtUtc)
        {
            DateTime persistedCheckpoint;
            bool hasCheckpoint = _checkpoint.TryLoad(out persistedCheckpoint);
            // sinceUtc is null exactly when no checkpoint loaded, which selects the initial load
            // below.
            DateTime? sinceUtc = hasCheckpoint ? persistedCheckpoint : (DateTime?)null;

            // A blank line separates cycles in the log.
            _log("");
            _log(string.Format(
                "[ReservaImport][{0}] Iniciando ciclo | PMS: {1} | CheckpointAnterior: {2} | CheckpointCandidato: {3:O}",
                correlationId, pms,
                sinceUtc.HasValue ? sinceUtc.Value.ToString("O") : "(ausente)",
                cycleStartedAtUtc));

            var adapter = _createAdapter();

            IEnumerable<PmsReservationPayload> reservations;
            if (!hasCheckpoint)
            {
                _log(string.Format(
                    "[ReservaImport][{0}] Carga inicial por relevância da estadia | Checkpoint ausente",
                    correlationId));
                reservations = adapter.FetchRelevantReservations(correlationId);
            }
            else
            {
                reservations = adapter.FetchReservationsSince(sinceUtc.Value, correlationId);
            }

            // A null result from the adapter counts as empty. Copying into a list also enumerates
            // a lazy sequence once, before counting and sending.
            var list = new List<PmsReservationPayload>(reservations ?? Enumerable.Empty<PmsReservationPayload>());
            _log(string.Format("[ReservaImport][{0}] {1} reservas encontradas no PMS", correlationId, list.Count));

            if (list.Count == 0)
            {
                _log(string.Format(
                    "[ReservaImport][{0}] Nenhuma alteração encontrada | Persistindo checkpoint candidato {1:O}",
                    correlationId, cycleStartedAtUtc));
                // Persisting the cycle start rather than the current time keeps changes made while
                // this cycle ran after the checkpoint, so the next fetch includes them.
                PersistCheckpoint(correlationId, cycleStartedAtUtc, "sem alterações");
                return;
            }

            _log(string.Format(
                "[ReservaImport][{0}] Enviando {1} reservas em lotes de até {2} para {3}...",
                correlationId, list.Count, ReservationImportSender.BatchSize, _webServerUrl));

            var sendResult = _send(list, correlationId);

            _log(string.Format(
                "[ReservaImport][{0}] Envio concluído | Aceitas={1} | FalhasDefinitivas={2} | Lotes={3} | Persistindo checkpoint candidato {4:O}",
                correlationId, sendResult.AcceptedCount, sendResult.DefinitiveFailureCount,
                sendResult.BatchCount, cycleStartedAtUtc));

            // Persisted even when some reservations ended as definitive failures; the sender logs
            // those, and the next window does not fetch them again.
            PersistCheckpoint(correlationId, cycleStartedAtUtc, "lotes de envio concluídos");
        }

        private void PersistCheckpoint(string correlationId, DateTime checkpointUtc, string reason)
        {
            // A failed persist only logs. The old checkpoint remains, so the next cycle refetches
            // and may resend the same reservations.
            if (_checkpoint.Persist(checkpointUtc))
            {
                _log(string.Format(
                    "[ReservaImport][{0}] Checkpoint persistido | Valor={1:O} | Motivo={2}",
                    correlationId, checkpointUtc, reason));
            }
            else
            {
                _logError(string.Format(
                    "[ReservaImport][{0}] Falha ao persistir checkpoint | Valor={1:O} | Motivo={2}; próximo ciclo poderá reenviar",
                    correlationId, checkpointUtc, reason));
            }
        }
    }
}
