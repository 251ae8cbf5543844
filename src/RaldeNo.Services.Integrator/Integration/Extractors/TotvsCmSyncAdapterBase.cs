/*
 * Reads reservations from a PMS and writes guest registrations back to it, with subclasses
 * supplying the PMS-specific queries and writes. A read sets a correlation id, asks the subclass
 * for reservation ids, then for their details, logs ids that came back without a payload, and
 * clears the id in a finally block. An export advances and flushes an optional journal first, then
 * runs ExportGuestToPms for each guest and turns the outcome or exception into an ack. Guests on
 * protocol version 2 or later go through the journal when one exists; the rest have their ack
 * posted directly. Static helpers group query rows into reservations, convert data-reader values
 * and normalize text, and three exception types carry locality and hotel-scope failures to ack
 * error codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Subclasses must implement id lookup, detail loading, locality resolution and the PMS write;
    /// the virtual members default to no journal, no preview mode, no check-in detection and direct
    /// ack posting.
    /// </summary>
    public abstract class TotvsCmSyncAdapterBase : Interfaces.IPmsSyncAdapter
    {
        /// <summary>
        /// Only assigned in this class and left for subclasses to read.
        /// </summary>
        protected readonly Company _company;
        /// <summary>
        /// May be null; each ack send then falls back to InternalApiCredential.FromBootstrapper()
        /// at the moment of sending.
        /// </summary>
        private readonly InternalApiCredential _ackCredential;
        /// <summary>
        /// Set at the start of every fetch or export and reset to null when it ends, so log lines
        /// and acks from one run share one id.
        /// </summary>
        protected string CurrentCorrelationId { get; private set; }

        /// <summary>
        /// Same as passing a null ack credential, which makes ack sends use the bootstrapper
        /// credential.
        /// </summary>
        protected TotvsCmSyncAdapterBase(Company company)
            : this(company, null)
        {
        }

        protected TotvsCmSyncAdapterBase(Company company, InternalApiCredential ackCredential)
        {
            _company = company;
            _ackCredential = ackCredential;
        }

        /// <summary>
        /// Generates a fresh correlation id, so every call gets its own log trail, and returns a
        /// list copy of the result.
        /// </summary>
        public IEnumerable<PmsReservationPayload> FetchReservationsSince(DateTime sinceUtc)
        {
            return FetchReservationsSince(sinceUtc, NewCorrelationId()).ToList();
        }

        /// <summary>
        /// A null id list from the subclass becomes an empty list; the mode text only labels the
        /// log lines.
        /// </summary>
        public IEnumerable<PmsReservationPayload> FetchReservationsSince(DateTime sinceUtc, string correlationId)
        {
            return FetchReservations(
                correlationId,
                () => FetchChangedReservationIds(sinceUtc) ?? new List<string>(),
                string.Format("Incremental | Desde: {0:O}", sinceUtc));
        }

        /// <summary>
        /// Initial load; unless overridden, the relevant ids are the ones changed in the last 30
        /// days.
        /// </summary>
        public IEnumerable<PmsReservationPayload> FetchRelevantReservations(string correlationId)
        {
            return FetchReservations(
                correlationId,
                () => FetchRelevantReservationIds() ?? new List<string>(),
                "Carga inicial por relevância da estadia");
        }

        /// <summary>
        /// Shared read pipeline: fetchIds picks the reservations, FetchReservationDetails builds
        /// them, and the method only logs around those steps, returning the subclass's list
        /// unchanged.
        /// </summary>
        private IEnumerable<PmsReservationPayload> FetchReservations(string correlationId, Func<List<string>> fetchIds, string mode)
        {
            // A null or blank id is replaced by a new GUID so the log lines still group together.
            CurrentCorrelationId = NormalizeCorrelationId(correlationId);
            var startedAt = DateTime.UtcNow;
            try
            {
                // Guarded again because fetchIds is any delegate, not only the two wrappers above.
                var ids = fetchIds() ?? new List<string>();
                ErrorsLogger.Log(string.Format("[ReservaImport][{0}] IDs de reservas encontrados: {1} | {2}", CurrentCorrelationId, ids.Count, mode));

                // The detail call is skipped when there are no ids; null details count as no
                // reservations.
                var reservations = ids.Count == 0
                    ? new List<PmsReservationPayload>()
                    : FetchReservationDetails(ids) ?? new List<PmsReservationPayload>();

                // Case-insensitive match, skipping null payloads: ids "A1" and "b2" with one
                // payload for "a1" leave only "b2" reported as missing.
                var returnedIds = new HashSet<string>(
                    reservations
                        .Where(reservation => reservation != null)
                        .Select(reservation => reservation.PmsReservationId),
                    StringComparer.OrdinalIgnoreCase);
                // Missing ids are only logged; the run still returns whatever was built.
                foreach (var selectedId in ids.Where(id => !returnedIds.Contains(id)))
                {
                    ErrorsLogger.LogError(string.Format("[ReservaImport][{0}] Reserva sem detalhes | ReservaPms={1} | ID selecionado no PMS não retornou payload; não será enviado neste ciclo", CurrentCorrelationId, selectedId));
                }

                ErrorsLogger.Log(string.Format("[ReservaImport][{0}] Leitura do PMS concluída | Reservas montadas: {1} | Duração: {2}ms", CurrentCorrelationId, reservations.Count, ElapsedMilliseconds(startedAt)));
                // Collected only for the principal/companion counts in the next log line.
                var guests = reservations
                    .Where(reservation => reservation != null && reservation.Guests != null)
                    .SelectMany(reservation => reservation.Guests)
                    .Where(guest => guest != null)
                    .ToList();
                ErrorsLogger.Log(string.Format("[ReservaImport][{0}] Hóspedes montados | Titulares={1} Acompanhantes={2}", CurrentCorrelationId, guests.Count(guest => guest.IsPrincipal), guests.Count(guest => !guest.IsPrincipal)));
                return reservations;
            }
            catch (Exception ex)
            {
                // Logs with the mode and duration, then rethrows with the original stack trace.
                ErrorsLogger.LogError(GetType().Name, string.Format("[ReservaImport][{0}] Falha na leitura do PMS | {1} | Duração: {2}ms", CurrentCorrelationId, mode, ElapsedMilliseconds(startedAt)), ex);
                throw;
            }
            finally
            {
                // Runs on success and on failure, so a later call never inherits this id.
                CurrentCorrelationId = null;
            }
        }

        /// <summary>
        /// Must return the PMS reservation ids changed since the given UTC time; null is allowed
        /// and means none.
        /// </summary>
        protected abstract List<string> FetchChangedReservationIds(DateTime sinceUtc);
        /// <summary>
        /// Payloads should carry PmsReservationId values matching the given ids, or those ids are
        /// logged as missing.
        /// </summary>
        protected abstract List<PmsReservationPayload> FetchReservationDetails(List<string> ids);

        /// <summary>
        /// Starts a new correlation id for this export run.
        /// </summary>
        public void ExportGuests(List<PmsGuestExportPayload> guests, int pmsType)
        {
            ExportGuests(guests, pmsType, NewCorrelationId());
        }

        /// <summary>
        /// Exports guests one at a time; a failure becomes a failed ack and the loop goes on to the
        /// next guest.
        /// </summary>
        public void ExportGuests(List<PmsGuestExportPayload> guests, int pmsType, string correlationId)
        {
            CurrentCorrelationId = NormalizeCorrelationId(correlationId);
            try
            {
                // Preview mode leaves the journal out, so nothing is recorded or flushed.
                var journal = IsExportPreview ? null : ExportJournal;
                var deliveryAvailable = true;
                if (journal != null)
                {
                    // The cycle advances before the flush, so pending acks are delivered under the
                    // new cycle before any guest is exported.
                    journal.AdvanceCycle();
                    // The flag from this flush decides whether later flushes in this run are
                    // tried; once it is false, results are still recorded but no longer flushed.
                    deliveryAvailable = journal.Flush(ack => TryDeliverExportAck(pmsType, ack, CurrentCorrelationId));
                }

                foreach (var guest in guests ?? new List<PmsGuestExportPayload>())
                {
                    if (guest == null)
                    {
                        continue;
                    }

                    // The journal protocol applies only when a journal exists and the payload is
                    // version 2 or later; other guests get a plain ack with no attempt id,
                    // revision, start time or version.
                    var hasProtocol = journal != null && guest.ExportProtocolVersion >= 2;
                    // The journal may hold a guest back, and then no export and no ack happen for
                    // it in this run.
                    if (hasProtocol && !journal.ShouldAttempt(guest))
                    {
                        continue;
                    }
                    var startedAt = DateTime.UtcNow;
                    // Non-positive registration ids are sent as null.
                    var result = new PmsExportAckPayload
                    {
                        AttemptId = hasProtocol ? Guid.NewGuid().ToString("N") : null,
                        ExportRevision = hasProtocol ? guest.ExportRevision : null,
                        StartedAtUtc = hasProtocol ? (DateTime?)startedAt : null,
                        IntegratorVersion = hasProtocol ? journal.Version : null,
                        ReservationId = guest.ReservationId,
                        GuestRegistrationId = guest.GuestRegistrationId > 0 ? (int?)guest.GuestRegistrationId : null,
                        DiscoveredMappings = new List<PmsLocalityMappingPayload>()
                    };
                    LogGuestStart(guest);
                    Exception exportError = null;
                    try
                    {
                        var resolvedIds = ExportGuestToPms(guest);
                        // Null means a required locality could not be resolved, which is not an
                        // exception, so exportError stays null and the protocol path reports
                        // Outcome "Failed" with this code and message kept.
                        if (resolvedIds == null)
                        {
                            result.Success = false;
                            result.ErrorCode = "LOCALITY_NOT_FOUND";
                            result.ErrorMessage = string.Format("Localidade obrigatória não encontrada no PMS para ficha {0} da reserva {1}", guest.GuestRegistrationId, guest.ReservationId);
                        }
                        else
                        {
                            result.Success = true;
                            result.DiscoveredMappings = resolvedIds.ToMappingPayloads();
                            ErrorsLogger.Log(string.Format("[GuestExport][{0}] {1} | ReservaId={2} GuestRegistrationId={3} | Duração: {4}ms", CurrentCorrelationId, IsExportPreview ? "PREVIEW concluído sem envio ao PMS" : "Ficha exportada", guest.ReservationId, guest.GuestRegistrationId, ElapsedMilliseconds(startedAt)));
                        }
                    }
                    catch (PmsCheckInCompletedException ex)
                    {
                        // Success is never set here; the outcome mapping below turns this
                        // exception into "BlockedByCheckIn" with no error category.
                        exportError = ex;
                        result.ErrorCode = "CHECKIN_COMPLETED";
                        result.ErrorMessage = ex.Message;
                        ErrorsLogger.Log(string.Format("[GuestExport][{0}] Envio automático encerrado: check-in confirmado | ReservaId={1} GuestRegistrationId={2}", CurrentCorrelationId, guest.ReservationId, guest.GuestRegistrationId));
                    }
                    catch (LocalityCreationException ex)
                    {
                        exportError = ex;
                        ErrorsLogger.LogError(GetType().Name, string.Format("[GuestExport][{0}] Falha ao criar localidade | ReservaId={1} GuestRegistrationId={2} | Tipo={3} | Duração: {4}ms", CurrentCorrelationId, guest.ReservationId, guest.GuestRegistrationId, ex.EntityType, ElapsedMilliseconds(startedAt)), ex);
                        result.Success = false;
                        result.ErrorCode = "LOCALITY_NOT_CREATED";
                        result.ErrorMessage = string.Format("Falha ao criar {0} '{1}' no TOTVS CM.", ex.EntityType, ex.AttemptedName);
                    }
                    catch (GuestOutsideHotelScopeException ex)
                    {
                        exportError = ex;
                        ErrorsLogger.LogError(GetType().Name, string.Format("[GuestExport][{0}] Ficha fora da unidade configurada; nada foi gravado | ReservaId={1} GuestRegistrationId={2} | Duração: {3}ms", CurrentCorrelationId, guest.ReservationId, guest.GuestRegistrationId, ElapsedMilliseconds(startedAt)), ex);
                        result.Success = false;
                        result.ErrorCode = GuestOutsideHotelScopeException.ErrorCode;
                        result.ErrorMessage = ex.Message;
                    }
                    catch (MissingHotelScopeException ex)
                    {
                        exportError = ex;
                        ErrorsLogger.LogError(GetType().Name, string.Format("[GuestExport][{0}] CmHotelId ausente ou inválido | ReservaId={1} GuestRegistrationId={2} | Duração: {3}ms", CurrentCorrelationId, guest.ReservationId, guest.GuestRegistrationId, ElapsedMilliseconds(startedAt)), ex);
                        result.Success = false;
                        result.ErrorCode = "HOTEL_SCOPE_NOT_CONFIGURED";
                        result.ErrorMessage = ex.Message;
                    }
                    catch (Exception ex)
                    {
                        // Also catches every exception type not handled above,
                        // PmsWriteUncertainException among them, which the outcome mapping below
                        // tells apart.
                        exportError = ex;
                        ErrorsLogger.LogError(GetType().Name, string.Format("[GuestExport][{0}] Falha ao exportar | ReservaId={1} GuestRegistrationId={2} | Duração: {3}ms", CurrentCorrelationId, guest.ReservationId, guest.GuestRegistrationId, ElapsedMilliseconds(startedAt)), ex);
                        result.Success = false;
                        result.ErrorCode = "PMS_ERROR";
                        result.ErrorMessage = "Falha ao exportar a ficha para o PMS; consulte o log do Integrator.";
                    }

                    if (hasProtocol)
                    {
                        // Order matters: success comes first, then check-in, then uncertain write,
                        // and anything else is "Failed".
                        result.Outcome = result.Success
                            ? "Committed"
                            : exportError is PmsCheckInCompletedException ? "BlockedByCheckIn"
                                : exportError is PmsWriteUncertainException ? "WriteUncertain"
                                : "Failed";
                        result.ManualRequestId = guest.ManualRequestId;
                        // Successes and check-in blocks get no category; every other failure is
                        // categorized from the exception and error code.
                        result.ErrorCategory = result.Success || exportError is PmsCheckInCompletedException
                            ? null
                            : GuestExportFailure.Category(exportError, result.ErrorCode);
                        if (exportError != null)
                        {
                            // For any caught exception the code, message and details are
                            // recomputed from the exception, and the fixed texts set in the catch
                            // blocks above can be replaced here.
                            result.ErrorCode = GuestExportFailure.Code(exportError, result.ErrorCode);
                            result.ErrorMessage = GuestExportFailure.Sanitize(exportError.Message, guest);
                            result.TechnicalDetails = GuestExportFailure.Sanitize(GuestExportFailure.TechnicalDetails(exportError), guest);
                        }
                        // Recorded before the count check, since the failure count is read from
                        // the result after this call.
                        journal.Record(guest, result);
                        // Equality means the warning is written once, on exactly the twentieth
                        // temporary failure, and not for data errors or check-in blocks.
                        if (result.TemporaryFailureCount == 20
                            && result.ErrorCategory != "Data"
                            && result.Outcome != "BlockedByCheckIn")
                        {
                            ErrorsLogger.Log(string.Format("[GuestExport][{0}] Atenção: vinte falhas temporárias; exportação continua | ReservaId={1} GuestRegistrationId={2}", CurrentCorrelationId, guest.ReservationId, guest.GuestRegistrationId));
                        }
                        if (deliveryAvailable)
                        {
                            // Flushes after each recorded guest until a flush reports delivery is
                            // unavailable.
                            deliveryAvailable = journal.Flush(ack => TryDeliverExportAck(pmsType, ack, CurrentCorrelationId));
                        }
                        // Protocol guests are acked only through the journal, never by the direct
                        // post below.
                        continue;
                    }

                    // Posted synchronously per guest; an exception thrown here is not caught by
                    // the per-guest handlers, so it ends the loop.
                    PostExportAck(pmsType, result, CurrentCorrelationId);
                }
            }
            finally
            {
                CurrentCorrelationId = null;
            }
        }

        /// <summary>
        /// Returning false means the check-in block in ExportGuestToPms never fires unless a
        /// subclass overrides this.
        /// </summary>
        protected virtual bool HasConfirmedPmsCheckIn(PmsGuestExportPayload guest)
        {
            return false;
        }

        /// <summary>
        /// Order of steps: the check-in guard, for protocol v2+ guests without a manual request,
        /// then locality resolution, then the write, which only runs once localities are resolved.
        /// </summary>
        protected virtual ResolvedPmsIds ExportGuestToPms(PmsGuestExportPayload guest)
        {
            if (guest.ExportProtocolVersion >= 2
                && string.IsNullOrEmpty(guest.ManualRequestId)
                && HasConfirmedPmsCheckIn(guest))
            {
                throw new PmsCheckInCompletedException();
            }

            var resolvedIds = ResolveLocalityIds(guest);
            if (resolvedIds == null)
            {
                return null;
            }

            WriteGuestToPms(guest, resolvedIds);
            return resolvedIds;
        }

        /// <summary>
        /// Returning null tells the caller a required locality is missing, which becomes the
        /// LOCALITY_NOT_FOUND ack.
        /// </summary>
        protected abstract ResolvedPmsIds ResolveLocalityIds(PmsGuestExportPayload guest);
        protected abstract void WriteGuestToPms(PmsGuestExportPayload guest, ResolvedPmsIds ids);
        protected virtual void PostExportAck(int pmsType, PmsExportAckPayload ack, string correlationId)
        {
            // The correlationId argument is dropped here; SendExportAck uses CurrentCorrelationId
            // instead.
            PostExportAck(pmsType, ack);
        }

        protected virtual void PostExportAck(int pmsType, PmsExportAckPayload ack)
        {
            SendExportAck(pmsType, ack);
        }

        protected virtual void SendExportAck(int pmsType, PmsExportAckPayload ack)
        {
            PmsExportAckClient.PostAck(_ackCredential ?? InternalApiCredential.FromBootstrapper(), pmsType, ack, CurrentCorrelationId);
        }

        /// <summary>
        /// Null by default, which turns off the journal protocol for every guest.
        /// </summary>
        protected virtual GuestExportJournal ExportJournal
        {
            get { return null; }
        }

        /// <summary>
        /// Used as the journal's flush delegate and passes the given correlation id through, unlike
        /// the direct post chain.
        /// </summary>
        protected virtual PmsExportAckDelivery TryDeliverExportAck(int pmsType, PmsExportAckPayload ack, string correlationId)
        {
            return PmsExportAckClient.DeliverAck(_ackCredential ?? InternalApiCredential.FromBootstrapper(), pmsType, ack, correlationId);
        }

        protected virtual bool IsExportPreview
        {
            get { return false; }
        }

        /// <summary>
        /// Logs only whether fields are present and their lengths, never the names, document, email
        /// or phone values themselves; PMS ids are cut to 64 characters.
        /// </summary>
        private void LogGuestStart(PmsGuestExportPayload guest)
        {
            ErrorsLogger.Log(string.Format("[GuestExport][{0}] Início | ReservaId={1} GuestRegistrationId={2} PmsReservationId={3} PmsGuestId={4} | Papel={5} Reduzido={6} | NomePresente={7} NomeTamanho={8} DocumentoPresente={9} DocumentoTamanho={10} EmailPresente={11} EmailTamanho={12} TelefonePresente={13} TelefoneTamanho={14} | EndereçoPresente={15}",
                CurrentCorrelationId,
                guest.ReservationId,
                guest.GuestRegistrationId,
                SafeLogId(guest.PmsReservationId),
                SafeLogId(guest.PmsGuestId),
                guest.Role,
                guest.ReducedDataSet,
                HasText(guest.FirstName) || HasText(guest.LastName),
                TextLength(guest.FirstName) + TextLength(guest.LastName),
                HasText(guest.DocumentNumber),
                TextLength(guest.DocumentNumber),
                HasText(guest.Email),
                TextLength(guest.Email),
                HasText(guest.Phone),
                TextLength(guest.Phone),
                HasGuestAddressData(guest)));
        }

        /// <summary>
        /// Looks back 30 days from the current UTC time.
        /// </summary>
        protected virtual List<string> FetchRelevantReservationIds()
        {
            return FetchChangedReservationIds(DateTime.UtcNow.AddDays(-30));
        }

        /// <summary>
        /// Builds one reservation per hotel and reservation id pair and keeps the order in which
        /// each reservation first appears in the rows.
        /// </summary>
        public static IList<PmsReservationPayload> GroupReservationRows(IEnumerable<PmsReservationGuestRow> rows)
        {
            var reservations = new List<PmsReservationPayload>();
            var byReservation = new Dictionary<string, PmsReservationPayload>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows ?? Enumerable.Empty<PmsReservationGuestRow>())
            {
                if (row == null)
                {
                    continue;
                }

                // The unit-separator character keeps pairs apart: hotel "1" with reservation "20"
                // and hotel "12" with reservation "0" would both give "120" if joined directly.
                // Null parts become empty and matching ignores case.
                var key = string.Format("{0}\u001F{1}", row.HotelId ?? string.Empty, row.ReservationId ?? string.Empty);
                PmsReservationPayload reservation;
                if (!byReservation.TryGetValue(key, out reservation))
                {
                    // Header fields come from the first row of each group; later rows only add
                    // guests.
                    reservation = new PmsReservationPayload
                    {
                        PmsReservationId = row.ReservationId,
                        PmsReservationNumber = row.ReservationNumber,
                        Locator = row.Locator,
                        RoomNumber = row.RoomNumber,
                        CheckInExpected = row.CheckInExpected,
                        CheckOutExpected = row.CheckOutExpected,
                        Status = row.Status,
                        Guests = new List<PmsGuestPayload>()
                    };
                    byReservation.Add(key, reservation);
                    reservations.Add(reservation);
                }

                string firstName = row.FirstName;
                string lastName = row.LastName;
                // Full-name splitting is used only when both parts are null; empty strings are
                // kept as given.
                if (firstName == null && lastName == null)
                {
                    SplitFullName(row.FullName, out firstName, out lastName);
                }

                reservation.Guests.Add(new PmsGuestPayload
                {
                    PmsGuestId = row.GuestId,
                    IsPrincipal = row.IsPrincipal,
                    FirstName = firstName,
                    LastName = lastName,
                    DocumentNumber = row.DocumentNumber,
                    DocumentType = row.DocumentType,
                    Birthdate = row.Birthdate,
                    Email = row.Email,
                    Phone = row.Phone
                });
            }

            foreach (var reservation in reservations)
            {
                // Fills the single-guest fields with the principal guest, or the first guest when
                // no guest is principal.
                var representative = SelectLegacyGuest(reservation.Guests);
                if (representative != null)
                {
                    reservation.PmsGuestId = representative.PmsGuestId;
                    reservation.Guest = representative;
                }
            }

            return reservations;
        }

        public static PmsGuestPayload SelectLegacyGuest(IList<PmsGuestPayload> guests)
        {
            if (guests == null)
            {
                return null;
            }

            // An empty list gives null.
            return guests.FirstOrDefault(g => g.IsPrincipal) ?? guests.FirstOrDefault();
        }

        /// <summary>
        /// Splits at the first space after trimming: "  Maria  da Silva " gives "Maria" and "da
        /// Silva"; a single word fills only the first name.
        /// </summary>
        protected static void SplitFullName(string fullName, out string firstName, out string lastName)
        {
            firstName = null;
            lastName = null;

            if (string.IsNullOrWhiteSpace(fullName))
            {
                return;
            }

            var trimmed = fullName.Trim();
            var firstSpace = trimmed.IndexOf(' ');
            if (firstSpace < 0)
            {
                firstName = trimmed;
                return;
            }

            firstName = trimmed.Substring(0, firstSpace);
            lastName = trimmed.Substring(firstSpace + 1).TrimStart();
        }

        protected static string SafeString(System.Data.IDataReader reader, int ordinal)
        {
            // DBNull becomes null; other values are turned into strings and trimmed.
            return reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal)?.ToString()?.Trim();
        }

        protected static DateTime? SafeDateTime(System.Data.IDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                return null;
            }

            var value = reader.GetValue(ordinal);
            // Non-DateTime values are parsed with the current culture, and unparseable ones give
            // null.
            if (value is DateTime)
            {
                return (DateTime)value;
            }

            DateTime parsed;
            return DateTime.TryParse(value?.ToString(), out parsed) ? parsed : (DateTime?)null;
        }

        protected static int? SafeInt(System.Data.IDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                return null;
            }

            var value = reader.GetValue(ordinal);
            if (value == null || value == DBNull.Value)
            {
                return null;
            }
            if (value is int)
            {
                return (int)value;
            }

            if (value is decimal)
            {
                // The decimal cast drops the fraction, so 12.9 becomes 12.
                return (int)(decimal)value;
            }

            if (value is long)
            {
                return (int)(long)value;
            }

            int parsed;
            // Other types are parsed from their text; unparseable text gives null.
            return int.TryParse(value.ToString(), out parsed) ? parsed : (int?)null;
        }

        /// <summary>
        /// Codes 0 through 8 pass through and everything else, null and non-numeric included, maps
        /// to 99: "3" gives 3, "9" and "abc" give 99.
        /// </summary>
        protected static int MapStatus(string statusReserva)
        {
            int existingStatus;
            if (!int.TryParse(statusReserva, out existingStatus))
            {
                return 99;
            }
            return existingStatus >= 0 && existingStatus <= 8 ? existingStatus : 99;
        }

        /// <summary>
        /// Null stays null and text with no digits gives an empty string: "(11) 98765-4321" gives
        /// "11987654321". char.IsDigit also accepts non-ASCII decimal digits.
        /// </summary>
        protected static string OnlyDigits(string value)
        {
            if (value == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            foreach (var ch in value)
            {
                if (char.IsDigit(ch))
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only street, number, complement, neighborhood and zip code count as address data.
        /// </summary>
        protected static bool HasGuestAddressData(PmsGuestExportPayload guest)
        {
            return guest != null && (
                HasText(guest.AddressStreet)
                || HasText(guest.AddressNumber)
                || HasText(guest.AddressComplement)
                || HasText(guest.AddressNeighborhood)
                || HasText(guest.AddressZipCode));
        }

        protected static bool HasText(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Trims, strips accents and upper-cases: "  São José " becomes "SAO JOSE", since FormD
        /// splits "ã" into "a" plus a combining mark that is then dropped.
        /// </summary>
        protected static string NormalizeCmName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var decomposed = value.Trim().Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(decomposed.Length);
            foreach (var c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(c);
                }
            }
            return builder.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
        }

        /// <summary>
        /// Blank text becomes null and other text is trimmed.
        /// </summary>
        protected static string OptionalText(string value)
        {
            return HasText(value) ? value.Trim() : null;
        }

        protected static int TextLength(string value)
        {
            return value == null ? 0 : value.Length;
        }

        /// <summary>
        /// Blank values log as "(vazio)" and longer ones are cut to their first 64 characters.
        /// </summary>
        protected static string SafeLogId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(vazio)";
            }

            return value.Length <= 64 ? value : value.Substring(0, 64);
        }

        /// <summary>
        /// A 32-character hex GUID with no hyphens.
        /// </summary>
        protected static string NewCorrelationId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Callers may pass null or blank to get a fresh id.
        /// </summary>
        private static string NormalizeCorrelationId(string correlationId)
        {
            return string.IsNullOrWhiteSpace(correlationId) ? NewCorrelationId() : correlationId;
        }

        private static long ElapsedMilliseconds(DateTime startedAt)
        {
            // Wall-clock UTC difference cut to whole milliseconds.
            return (long)(DateTime.UtcNow - startedAt).TotalMilliseconds;
        }
    }

    /// <summary>
    /// EntityType and AttemptedName feed the LOCALITY_NOT_CREATED ack message built in
    /// ExportGuests.
    /// </summary>
    public class LocalityCreationException : Exception
    {
        public string EntityType { get; private set; }
        public string AttemptedName { get; private set; }

        public LocalityCreationException(string entityType, string attemptedName, Exception innerException)
            : base(string.Format("Falha ao criar {0} '{1}'", entityType, attemptedName), innerException)
        {
            EntityType = entityType;
            AttemptedName = attemptedName;
        }
    }

    /// <summary>
    /// ExportGuests maps this to HOTEL_SCOPE_NOT_CONFIGURED and passes the message on as the ack
    /// text.
    /// </summary>
    public class MissingHotelScopeException : Exception
    {
        public MissingHotelScopeException()
            : base("CmHotelId não configurado ou inválido para esta empresa. Configure a unidade do PMS no Company Admin antes de importar reservas ou exportar FNRH.")
        {
        }
    }

    public class GuestOutsideHotelScopeException : Exception
    {
        /// <summary>
        /// Copied as-is into the ack error code before the protocol path recomputes it.
        /// </summary>
        public const string ErrorCode = "GUEST_OUTSIDE_HOTEL_SCOPE";

        /// <summary>
        /// A blank PmsReservationId shows as "(ausente)", while PmsGuestId shows that text only
        /// when null and is otherwise trimmed.
        /// </summary>
        public GuestOutsideHotelScopeException(PmsGuestExportPayload guest, int hotelId)
            : base(string.Format("A reserva {0} e o hóspede {1} do PMS não pertencem à unidade {2}; confira o CmHotelId da empresa.",
                string.IsNullOrWhiteSpace(guest.PmsReservationId) ? "(ausente)" : guest.PmsReservationId.Trim(),
                guest.PmsGuestId == null ? "(ausente)" : guest.PmsGuestId.Trim(),
                hotelId))
        {
        }
    }
}
