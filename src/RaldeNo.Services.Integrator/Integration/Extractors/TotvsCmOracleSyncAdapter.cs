/*
 * Reads reservation and guest data for one configured hotel from an Oracle hotel database, and
 * writes guest registration data back into that database's guest, person, document, locality,
 * address and phone tables. Imports run an id query first, then a batched detail query whose rows
 * are mapped by column position. ExportGuestToPms opens one connection and, in LIVE mode, one
 * transaction that each helper receives, so the writes commit or roll back together. In preview
 * mode the same path runs, but DML is only logged, sequence reads return negative simulated values
 * and non-SELECT reads are rejected. During an export, Oracle failures are collected and logged
 * when the export ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Diagnostics;
using RaldeNo.Services.Integrator.Integration.Entities;
using Oracle.ManagedDataAccess.Client;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    public class TotvsCmOracleSyncAdapter : TotvsCmSyncAdapterBase
    {
        /// <summary>
        /// Each detail query binds one name per id in an IN list, and Oracle accepts at most 1000
        /// expressions in such a list. 2500 ids therefore run as batches of 1000, 1000 and 500,
        /// each on its own connection.
        /// </summary>
        internal const int ReservationDetailBatchSize = 1000;
        /// <summary>
        /// Kind codes passed to ResolvedPmsIds.AddDiscovered, tagging which locality table a found
        /// or created PMS id belongs to, next to the local id it maps. Country and nationality both
        /// use the country kind.
        /// </summary>
        internal const int LocalityKindCountry = 0;
        internal const int LocalityKindState = 1;
        internal const int LocalityKindCity = 2;
        internal const int LocalityKindProfession = 3;
        /// <summary>
        /// Counts guest-movement rows that link the given guest to the given reservation within the
        /// hotel. EnsureGuestBelongsToHotel treats a count below one, or a non-numeric result, as
        /// the guest lying outside the hotel's scope.
        /// </summary>
        internal const string GuestHotelScopeSql = @"
                SELECT COUNT(*)
                FROM RESERVASFRONT R
                INNER JOIN MOVIMENTOHOSPEDES M
                    ON M.IDRESERVASFRONT = R.IDRESERVASFRONT
                   AND M.IDHOTEL = R.IDHOTEL
                WHERE R.IDHOTEL = :hotelId
                  AND R.IDRESERVASFRONT = :reservationId
                  AND M.IDHOSPEDE = :guestId";

        /// <summary>
        /// Both fields are static, so every adapter instance in the process shares them. The
        /// dictionary remembers, per company id, the last mode key that was logged. The lock
        /// serializes access because Dictionary does not support concurrent writers.
        /// </summary>
        private static readonly object ModeLogLock = new object();
        private static readonly Dictionary<int, string> LastLoggedModes = new Dictionary<int, string>();

        private readonly CmOracleExportSettings _exportSettings;
        /// <summary>
        /// True only while ExportGuestToPms runs. While it is set, LogOracleError stores failures
        /// in _exportExceptions and on the exception's Data instead of logging them at once.
        /// </summary>
        private bool _exportInProgress;
        /// <summary>
        /// Next value handed out for a simulated sequence read in preview. It starts at -1 and
        /// decreases, so the simulated ids within one adapter are distinct negative numbers.
        /// </summary>
        private int _nextPreviewSequenceValue = -1;
        /// <summary>
        /// Filled by LogOracleError during an export and emptied in ExportGuestToPms's finally
        /// block.
        /// </summary>
        private readonly List<Exception> _exportExceptions = new List<Exception>();
        /// <summary>
        /// A journal object for the company is requested again on each access.
        /// </summary>
        protected override GuestExportJournal ExportJournal
        {
            get { return GuestExportJournal.ForCompany(_company); }
        }

        /// <summary>
        /// The public constructors load the export settings. The two-argument form also passes an
        /// acknowledgement credential to the base; the others pass none.
        /// </summary>
        public TotvsCmOracleSyncAdapter(Company company)
            : this(company, CmOracleExportSettings.Load())
        {
        }

        public TotvsCmOracleSyncAdapter(Company company, InternalApiCredential ackCredential)
            : this(company, CmOracleExportSettings.Load(), ackCredential)
        {
        }

        internal TotvsCmOracleSyncAdapter(Company company, CmOracleExportSettings exportSettings)
            : this(company, exportSettings, null)
        {
        }

        /// <summary>
        /// Null settings fall back to LIVE. The mode banner is logged once per company for each
        /// distinct combination of mode and parameter-value flag. Building adapters again with the
        /// same settings logs nothing more, while switching a company from preview to LIVE, or
        /// turning parameter values on, logs again.
        /// </summary>
        internal TotvsCmOracleSyncAdapter(Company company, CmOracleExportSettings exportSettings, InternalApiCredential ackCredential)
            : base(company, ackCredential)
        {
            _exportSettings = exportSettings ?? CmOracleExportSettings.Live();
            lock (ModeLogLock)
            {
                // The key joins Mode and IncludeParameterValues with a colon, so a change in
                // either one counts as a new mode.
                var modeKey = _exportSettings.Mode + ":" + _exportSettings.IncludeParameterValues;
                string lastModeKey;
                if (!LastLoggedModes.TryGetValue(company.Id, out lastModeKey) || lastModeKey != modeKey)
                {
                    ErrorsLogger.Log(string.Format(
                        "[GuestExport][{0}] Modo de exportação CM Oracle: {1} | ValoresDeParâmetros={2}",
                        CurrentCorrelationIdOrFallback(),
                        _exportSettings.IsPreview
                            ? "PREVIEW (nenhum DML, sequence ou ACK será executado)"
                            : "LIVE",
                        _exportSettings.IncludeParameterValues
                            ? "ATIVADOS — atenção: podem conter PII"
                            : "mascarados"));
                    // Recorded inside the lock, right after logging, so two constructors for the
                    // same company cannot both see the old key.
                    LastLoggedModes[company.Id] = modeKey;
                }
            }
        }

        protected override bool IsExportPreview
        {
            get { return _exportSettings.IsPreview; }
        }

        /// <summary>
        /// :sinceUtc is bound as an Oracle DATE holding a UTC time. The expression tags it as UTC,
        /// converts it to the session time zone and casts it back to DATE before comparing it with
        /// the trigger columns. For example, with a session zone of -03:00, a sinceUtc of 12:00
        /// becomes 09:00. Both branches repeat the same bind names, which works because commands
        /// bind by name. UNION ALL can return a reservation twice, once per source table. The extra
        /// columns carry the database clock and time zones for the diagnostics reader.
        /// </summary>
        internal static string BuildChangedReservationIdsSql()
        {
            var sinceLocal = "CAST((FROM_TZ(CAST(" + ":sinceUtc" + " AS TIMESTAMP), 'UTC') AT TIME ZONE SESSIONTIMEZONE) AS DATE)";
            return @"
                SELECT IDRESERVASFRONT,
                       'RESERVASFRONT.TRGDTALTERACAO' AS ORIGEM,
                       TRGDTALTERACAO AS DATA_EVENTO,
                       " + sinceLocal + @" AS LIMITE_ORACLE,
                       SYSDATE AS AGORA_BANCO,
                       SESSIONTIMEZONE AS FUSO_SESSAO,
                       DBTIMEZONE AS FUSO_BANCO,
                       TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:MI:SS TZH:TZM') AS TIMESTAMP_BANCO
                FROM RESERVASFRONT
                WHERE IDHOTEL = :hotelId
                  AND TRGDTALTERACAO >= " + sinceLocal + @"
                UNION ALL
                SELECT M.IDRESERVASFRONT,
                       'MOVIMENTOHOSPEDES.TRGDTINCLUSAO' AS ORIGEM,
                       M.TRGDTINCLUSAO AS DATA_EVENTO,
                       " + sinceLocal + @" AS LIMITE_ORACLE,
                       SYSDATE AS AGORA_BANCO,
                       SESSIONTIMEZONE AS FUSO_SESSAO,
                       DBTIMEZONE AS FUSO_BANCO,
                       TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:MI:SS TZH:TZM') AS TIMESTAMP_BANCO
                FROM MOVIMENTOHOSPEDES M
                WHERE M.IDHOTEL = :hotelId
                  AND M.TRGDTINCLUSAO >= " + sinceLocal;
        }

        /// <summary>
        /// Selects the hotel's reservations whose expected departure falls on or after two days
        /// before the database's current date. TRUNC drops the time, so a departure at any hour of
        /// that day qualifies.
        /// </summary>
        internal static string BuildRelevantReservationIdsSql()
        {
            return @"
                SELECT IDRESERVASFRONT
                FROM RESERVASFRONT
                WHERE IDHOTEL = :hotelId
                  AND DATAPARTPREVISTA >= TRUNC(SYSDATE) - 2";
        }

        /// <summary>
        /// The hotel and since parameters are built, and RequireHotelId is checked, before
        /// FetchReservationIds runs. A missing hotel id therefore throws before any connection
        /// opens.
        /// </summary>
        protected override List<string> FetchChangedReservationIds(DateTime sinceUtc)
        {
            return FetchReservationIds(
                "FetchChangedReservationIds",
                BuildChangedReservationIdsSql(),
                sinceUtc,
                NumberParameter("hotelId", RequireHotelId()),
                DateParameter("sinceUtc", sinceUtc));
        }

        protected override List<string> FetchRelevantReservationIds()
        {
            return FetchReservationIds(
                "FetchRelevantReservationIds",
                BuildRelevantReservationIdsSql(),
                null,
                NumberParameter("hotelId", RequireHotelId()));
        }

        /// <summary>
        /// ids is replaced by the set that ReadIds returns, and rawCount receives the number of
        /// rows read. The logged duplicate figure is rawCount minus the distinct ids: 12 rows
        /// covering 9 reservations log 12 found and 3 removed. Blank ids are dropped only after
        /// logging, so the returned list can be shorter than the logged distinct count.
        /// CmHotelId.Value is read without a check because the callers already passed
        /// RequireHotelId while building their parameters.
        /// </summary>
        private List<string> FetchReservationIds(string queryName, string sql, DateTime? sinceUtc, params OracleParameter[] parameters)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rawCount = 0;
            var startedAt = DateTime.UtcNow;
            using (var connection = OpenConnection(queryName))
            {
                ReadRows(connection, null, queryName, sql, delegate(OracleDataReader reader)
                {
                    ids = CmOracleReservationImportDiagnostics.ReadIds(
                        reader,
                        sinceUtc,
                        _company.IntegrationConfiguration.CmHotelId.Value,
                        CurrentCorrelationIdOrFallback(),
                        ErrorsLogger.Log,
                        out rawCount);
                }, parameters);
            }

            ErrorsLogger.Log(string.Format(
                "[ReservaImport][{0}] Query de IDs concluída | IDs encontrados={1} | Duplicados removidos={2} | Duração={3}ms",
                CurrentCorrelationIdOrFallback(),
                rawCount,
                rawCount - ids.Count,
                ElapsedMilliseconds(startedAt)));
            // The filter runs over the set, so the result holds no duplicates, but its order is
            // the set's enumeration order rather than the query's row order.
            return ids.Where(delegate(string id) { return !string.IsNullOrWhiteSpace(id); }).ToList();
        }

        /// <summary>
        /// For example, a count of 3 gives ":reservationId0,:reservationId1,:reservationId2". These
        /// names must match the ones bound in FetchReservationDetails, which uses the same prefix
        /// and zero-based index. A count of 0 gives an empty string, but the batching loop only
        /// passes non-empty batches.
        /// </summary>
        internal static string BuildReservationDetailsParameterList(int count)
        {
            return string.Join(",", Enumerable.Range(0, count).Select(delegate(int index)
            {
                return ":reservationId" + index;
            }));
        }

        /// <summary>
        /// Null or empty input returns an empty list without touching the database. Rows from every
        /// batch accumulate in one list, and the base grouping runs once over all of them after the
        /// last batch.
        /// </summary>
        protected override List<PmsReservationPayload> FetchReservationDetails(List<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return new List<PmsReservationPayload>();
            }

            var hotelId = RequireHotelId();
            var rows = new List<PmsReservationGuestRow>();
            var batchNumber = 0;
            for (var offset = 0; offset < ids.Count; offset += ReservationDetailBatchSize)
            {
                // Skip and Take re-enumerate the list from the start for each batch. The last
                // batch holds whatever remains, for example 500 of 2500 ids.
                var batch = ids.Skip(offset).Take(ReservationDetailBatchSize).ToList();
                batchNumber++;
                var startedAt = DateTime.UtcNow;
                var parameterList = BuildReservationDetailsParameterList(batch.Count);
                using (var connection = OpenConnection("FetchReservationDetails"))
                {
                    // Select's index overload numbers each id from zero to match the placeholder
                    // list. hotelId is appended last; the order does not matter because binding is
                    // by name.
                    OracleParameter[] parameters = batch
                        .Select(delegate(string id, int index) { return TextParameter("reservationId" + index, id); })
                        .Concat(new[] { NumberParameter("hotelId", hotelId) })
                        .ToArray();

                    ReadRows(connection, null, "FetchReservationDetails", BuildReservationDetailsSql(parameterList), delegate(OracleDataReader reader)
                    {
                        while (reader.Read())
                        {
                            rows.Add(ReadReservationGuestRow(reader));
                        }
                    }, parameters);
                }

                ErrorsLogger.Log(string.Format(
                    "[ReservaImport][{0}] Lote de detalhes processado | Lote={1} Tamanho={2} | Duração={3}ms",
                    CurrentCorrelationIdOrFallback(),
                    batchNumber,
                    batch.Count,
                    ElapsedMilliseconds(startedAt)));
            }

            ErrorsLogger.Log(string.Format(
                "[ReservaImport][{0}] Lotes de detalhes concluídos | TotalLotes={1} | TotalLinhas={2}",
                CurrentCorrelationIdOrFallback(),
                batchNumber,
                rows.Count));

            // Grouping is left to the base class. This method only supplies the flat rows, ordered
            // by the query's ORDER BY.
            return TotvsCmSyncAdapterBase.GroupReservationRows(rows).ToList();
        }

        /// <summary>
        /// Ordinals follow the column order of BuildReservationDetailsSql: 0 reservation id, 1
        /// room, 2 and 3 expected arrival and departure, 4 status, 5 guest id, 6 principal flag, 7
        /// and 8 first and last name, 9 document number, 10 document type, 11 birth date, 12 email,
        /// 13 phone, 14 locator, 15 hotel, 16 reservation number. Reordering that SELECT without
        /// updating these ordinals breaks the mapping silently.
        /// </summary>
        internal static PmsReservationGuestRow ReadReservationGuestRow(IDataReader reader)
        {
            var firstName = TotvsCmSyncAdapterBase.SafeString(reader, 7);
            var lastName = TotvsCmSyncAdapterBase.SafeString(reader, 8);
            var documentNumber = TotvsCmSyncAdapterBase.SafeString(reader, 9);
            // IsPrincipal is true only for "S" in either case. FullName skips blank parts, so a
            // first name "Ana" with no last name yields "Ana", with no trailing space.
            return new PmsReservationGuestRow
            {
                ReservationId = TotvsCmSyncAdapterBase.SafeString(reader, 0),
                ReservationNumber = TotvsCmSyncAdapterBase.SafeString(reader, 16),
                Locator = TotvsCmSyncAdapterBase.SafeString(reader, 14),
                RoomNumber = TotvsCmSyncAdapterBase.SafeString(reader, 1),
                CheckInExpected = TotvsCmSyncAdapterBase.SafeDateTime(reader, 2),
                CheckOutExpected = TotvsCmSyncAdapterBase.SafeDateTime(reader, 3),
                Status = TotvsCmSyncAdapterBase.MapStatus(TotvsCmSyncAdapterBase.SafeString(reader, 4)),
                GuestId = TotvsCmSyncAdapterBase.SafeString(reader, 5),
                IsPrincipal = string.Equals(TotvsCmSyncAdapterBase.SafeString(reader, 6), "S", StringComparison.OrdinalIgnoreCase),
                FirstName = firstName,
                LastName = lastName,
                FullName = string.Join(" ", new[] { firstName, lastName }.Where(delegate(string value) { return !string.IsNullOrWhiteSpace(value); })),
                DocumentNumber = documentNumber,
                DocumentType = MapImportedDocumentType(TotvsCmSyncAdapterBase.SafeInt(reader, 10)),
                Birthdate = TotvsCmSyncAdapterBase.SafeDateTime(reader, 11),
                Email = TotvsCmSyncAdapterBase.SafeString(reader, 12),
                Phone = TotvsCmSyncAdapterBase.SafeString(reader, 13),
                HotelId = TotvsCmSyncAdapterBase.SafeString(reader, 15)
            };
        }

        /// <summary>
        /// Import maps document type codes through the same method the diagnostic helper uses.
        /// </summary>
        internal static int? MapImportedDocumentType(int? pmsCode)
        {
            return TotvsCmOracleDiagnostic.MapDocumentType(pmsCode);
        }

        /// <summary>
        /// The phone column takes one phone of type 'L' from the person's residential address.
        /// ROWNUM = 1 without ORDER BY returns whichever matching row Oracle reads first. The IN
        /// list is formatted into the text but holds only bind names, so the ids are still passed
        /// as values. Ordering by arrival, hotel, reservation and guest keeps each reservation's
        /// rows next to each other.
        /// </summary>
        internal static string BuildReservationDetailsSql(string parameterList)
        {
            return string.Format(@"
                SELECT
                    R.IDRESERVASFRONT,
                    R.CODUH,
                    R.DATACHEGPREVISTA,
                    R.DATAPARTPREVISTA,
                    R.STATUSRESERVA,
                    M.IDHOSPEDE,
                    M.PRINCIPAL,
                    H.NOME,
                    H.SOBRENOME,
                    P.NUMDOCUMENTO,
                    P.IDDOCUMENTO,
                    H.DATANASCIMENTO,
                    P.EMAIL,
                    (SELECT NVL(T.DDI, '') || NVL(T.DDD, '') || NVL(T.NUMERO, '')
                     FROM ENDPESS E
                     INNER JOIN TELENDPESS T ON T.IDENDERECO = E.IDENDERECO
                     WHERE E.IDENDERECO = P.IDENDRESIDENCIAL
                       AND E.IDPESSOA = P.IDPESSOA
                       AND T.TIPO = 'L'
                       AND ROWNUM = 1) AS CELULAR,
                    R.CODREFERENCIA,
                    R.IDHOTEL,
                    R.NUMRESERVA
                FROM RESERVASFRONT R
                INNER JOIN MOVIMENTOHOSPEDES M
                    ON M.IDRESERVASFRONT = R.IDRESERVASFRONT
                   AND R.IDHOTEL = M.IDHOTEL
                INNER JOIN HOSPEDE H ON H.IDHOSPEDE = M.IDHOSPEDE
                INNER JOIN PESSOA P ON P.IDPESSOA = H.IDHOSPEDE
                WHERE R.IDRESERVASFRONT IN ({0})
                  AND R.IDHOTEL = :hotelId
                ORDER BY R.DATACHEGPREVISTA ASC, R.IDHOTEL ASC,
                         R.IDRESERVASFRONT ASC, M.IDHOSPEDE ASC", parameterList);
        }

        /// <summary>
        /// Sets _exportInProgress so LogOracleError defers logging. In finally, each collected
        /// exception is logged unless it is the failure being rethrown or one of that failure's
        /// inner exceptions, since the rethrown failure already carries the diagnostic text in its
        /// Data. On success, every collected exception is logged, for example a unique-key conflict
        /// that a locality lookup recovered from. The list and the flag are reset whether the
        /// export succeeds or fails.
        /// </summary>
        protected override ResolvedPmsIds ExportGuestToPms(PmsGuestExportPayload guest)
        {
            _exportInProgress = true;
            Exception failure = null;
            try
            {
                return ExportGuestTransaction(guest);
            }
            catch (Exception ex)
            {
                failure = ex;
                throw;
            }
            finally
            {
                foreach (var innerException in _exportExceptions)
                {
                    var alreadyIncluded = false;
                    // Walks the rethrown exception's InnerException chain by reference. When the
                    // export succeeded, failure is null, the loop body does not run and
                    // alreadyIncluded stays false.
                    for (var current = failure; current != null; current = current.InnerException)
                    {
                        if (ReferenceEquals(current, innerException))
                        {
                            alreadyIncluded = true;
                        }
                    }

                    if (!alreadyIncluded)
                    {
                        ErrorsLogger.LogError("TotvsCmOracleSyncAdapter", "Falha tratada durante exportação Oracle", innerException);
                    }
                }

                _exportExceptions.Clear();
                _exportInProgress = false;
            }
        }

        /// <summary>
        /// Steps run in order: hotel-scope check, check-in guard, locality resolution, writes, then
        /// commit. Everything runs on one connection and, in LIVE mode, one transaction passed into
        /// every helper. In preview the transaction stays null. Returns null without writing when
        /// the PMS guest has no PESSOA row.
        /// </summary>
        private ResolvedPmsIds ExportGuestTransaction(PmsGuestExportPayload guest)
        {
            var hotelId = RequireHotelId();
            var startedAt = DateTime.UtcNow;
            // Preview é estritamente somente leitura; LIVE serializa exportações.
            using (_exportSettings.IsPreview ? null : CmOracleExportLock.Acquire(_company.IntegrationConfiguration.ConnectionString))
            using (var connection = OpenConnection("ExportGuest"))
            {
                // transactionEnded marks that a commit or rollback was already issued, so the
                // catch block does not roll back twice. committed is set just before Commit, so a
                // Commit that throws is reported as PmsWriteUncertainException: the database may
                // or may not have applied the changes.
                OracleTransaction transaction = null;
                var transactionEnded = false;
                var committed = false;
                try
                {
                    if (!_exportSettings.IsPreview)
                    {
                        transaction = connection.BeginTransaction();
                    }
                    else
                    {
                        ErrorsLogger.Log(string.Format(
                            "[GuestExport][{0}] PREVIEW: transação de escrita não será iniciada | ReservaId={1} GuestRegistrationId={2}",
                            CurrentCorrelationIdOrFallback(),
                            guest.ReservationId,
                            guest.GuestRegistrationId));
                    }
                    ErrorsLogger.Log(string.Format(
                        "[GuestExport][{0}] {1} | ReservaId={2} GuestRegistrationId={3}",
                        CurrentCorrelationIdOrFallback(),
                        _exportSettings.IsPreview ? "PREVIEW: processamento sem escrita" : "Transação Oracle iniciada",
                        guest.ReservationId,
                        guest.GuestRegistrationId));

                    // Runs before any lookup or write, so a guest from another hotel is rejected
                    // with nothing touched.
                    EnsureGuestBelongsToHotel(connection, transaction, guest, hotelId);

                    // For protocol version 2 or later and non-manual requests, a reservation with
                    // status 2 aborts the export with PmsCheckInCompletedException before any
                    // write. A status that is null or not an integer lets the export continue.
                    if (guest.ExportProtocolVersion >= 2
                        && string.IsNullOrEmpty(guest.ManualRequestId)
                        && int.TryParse(QueryScalar(connection, transaction, "CheckInStatus",
                            "SELECT STATUSRESERVA FROM RESERVASFRONT WHERE IDHOTEL = :hotelId AND IDRESERVASFRONT = :reservationId",
                            NumberParameter("hotelId", hotelId), TextParameter("reservationId", guest.PmsReservationId)), NumberStyles.Integer, CultureInfo.InvariantCulture, out int status)
                        && status == 2)
                    {
                        throw new PmsCheckInCompletedException();
                    }

                    // ids is null only when no PESSOA row joins the guest id. That path rolls back
                    // in LIVE mode and returns null to the caller.
                    var ids = ResolveLocalityIds(connection, transaction, guest);
                    if (ids == null)
                    {
                        if (!_exportSettings.IsPreview)
                        {
                            Rollback(transaction, "hóspede PMS não encontrado");
                        }
                        transactionEnded = true;
                        return null;
                    }

                    // Writes receive the same connection and transaction as the lookups, so
                    // locality rows created during resolution commit together with the guest data.
                    WriteGuestToPms(connection, transaction, guest, ids);
                    if (_exportSettings.IsPreview)
                    {
                        ErrorsLogger.Log(string.Format(
                            "[GuestExport][{0}] PREVIEW concluído: nenhuma alteração foi enviada ao Oracle | ReservaId={1} GuestRegistrationId={2} | Duração={3}ms",
                            CurrentCorrelationIdOrFallback(),
                            guest.ReservationId,
                            guest.GuestRegistrationId,
                            ElapsedMilliseconds(startedAt)));
                    }
                    else
                    {
                        committed = true;
                        transaction.Commit();
                        transactionEnded = true;
                        ErrorsLogger.Log(string.Format(
                            "[GuestExport][{0}] Commit Oracle concluído | ReservaId={1} GuestRegistrationId={2} | Duração={3}ms",
                            CurrentCorrelationIdOrFallback(),
                            guest.ReservationId,
                            guest.GuestRegistrationId,
                            ElapsedMilliseconds(startedAt)));
                    }

                    // Preview has no transaction, so this only marks it as ended; the catch block
                    // already skips rollback in preview.
                    if (_exportSettings.IsPreview)
                    {
                        transactionEnded = true;
                    }

                    return ids;
                }
                catch (Exception ex)
                {
                    // A rollback is attempted only in LIVE mode while the transaction is still
                    // open. After a Commit that threw, transactionEnded is still false, so a
                    // rollback is attempted before the uncertain-write exception is raised.
                    // Rollback logs and swallows its own failure, so the exception that propagates
                    // stays the original one, or its wrapper.
                    if (!_exportSettings.IsPreview && !transactionEnded && transaction != null)
                    {
                        Rollback(transaction, "erro na exportação");
                    }
                    if (committed && !transactionEnded)
                    {
                        throw new PmsWriteUncertainException(ex);
                    }
                    throw;
                }
                finally
                {
                    // Disposal runs after the commit or rollback. The connection is then disposed
                    // by its using block, and the export lock last, since it was acquired first.
                    if (transaction != null)
                    {
                        transaction.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// A guest without a PMS guest id skips the check. A guest id with no reservation id fails
        /// at once. Otherwise both ids are trimmed and the count must be at least 1. For example, a
        /// guest who only appears on another hotel's reservation gives 0 and throws
        /// GuestOutsideHotelScopeException.
        /// </summary>
        protected virtual void EnsureGuestBelongsToHotel(OracleConnection connection, OracleTransaction transaction, PmsGuestExportPayload guest, int hotelId)
        {
            if (string.IsNullOrWhiteSpace(guest.PmsGuestId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(guest.PmsReservationId))
            {
                throw new GuestOutsideHotelScopeException(guest, hotelId);
            }

            if (!int.TryParse(QueryScalar(connection, transaction, "EnsureGuestHotelScope", GuestHotelScopeSql,
                NumberParameter("hotelId", hotelId),
                TextParameter("reservationId", guest.PmsReservationId.Trim()),
                TextParameter("guestId", guest.PmsGuestId.Trim())), NumberStyles.Integer, CultureInfo.InvariantCulture, out int matchingRows)
                || matchingRows < 1)
            {
                throw new GuestOutsideHotelScopeException(guest, hotelId);
            }
        }

        /// <summary>
        /// Standalone variant: it opens its own connection and, in LIVE mode, its own transaction,
        /// then commits after resolving so that created localities persist. RequireHotelId is
        /// called here only for its check.
        /// </summary>
        protected override ResolvedPmsIds ResolveLocalityIds(PmsGuestExportPayload guest)
        {
            RequireHotelId();
            using (var connection = OpenConnection("ResolveLocalityIds"))
            {
                OracleTransaction transaction = null;
                try
                {
                    if (!_exportSettings.IsPreview)
                    {
                        transaction = connection.BeginTransaction();
                    }
                    var ids = ResolveLocalityIds(connection, transaction, guest);
                    if (!_exportSettings.IsPreview)
                    {
                        transaction.Commit();
                    }
                    return ids;
                }
                finally
                {
                    if (transaction != null)
                    {
                        transaction.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Each locality either reuses a PMS id already saved on the payload or is resolved against
        /// the database. Order matters: the state needs the country id and the city needs both.
        /// When the country resolves to null, the state is skipped and the city logs
        /// SKIP_MISSING_SCOPE. Nationality is resolved as a second, independent country. Reusing a
        /// saved state id takes the code from the normalized UF, or from the raw UF when it does
        /// not normalize: "sp" gives "SP", while "Paraná" stays as is and is later cut to "Par".
        /// </summary>
        private ResolvedPmsIds ResolveLocalityIds(OracleConnection connection, OracleTransaction transaction, PmsGuestExportPayload guest)
        {
            var ids = new ResolvedPmsIds();

            // The guest id must match a HOSPEDE row that joins to PESSOA. The person id found here
            // keys every later PESSOA, PESSOAFISICA, DOCPESSOA and ENDPESS statement.
            ids.IdPessoa = QueryScalar(connection, transaction, "ResolveGuestPerson", "SELECT P.IDPESSOA FROM PESSOA P INNER JOIN HOSPEDE H ON P.IDPESSOA = H.IDHOSPEDE WHERE H.IDHOSPEDE = :id", TextParameter("id", guest.PmsGuestId));
            if (ids.IdPessoa == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(guest.AddressCountryPmsId))
            {
                ids.IdPais = guest.AddressCountryPmsId;
                LogLocality("REUSE_BY_SAVED_MAPPING", "PAIS", ids.IdPais);
            }
            else
            {
            ids.IdPais = EnsureCountry(connection, transaction,
                guest.AddressCountryName,
                guest.AddressCountryLocalId,
                ids);
            }

            if (!string.IsNullOrEmpty(guest.AddressStatePmsId))
            {
                ids.IdEstado = guest.AddressStatePmsId;
                ids.CodEstado = NormalizeStateCode(guest.AddressStateUF) ?? guest.AddressStateUF;
                LogLocality("REUSE_BY_SAVED_MAPPING", "ESTADO", ids.IdEstado);
            }
            else
            {
            EnsureState(connection, transaction,
                guest.AddressStateName,
                guest.AddressStateUF,
                guest.AddressStateLocalId,
                ids.IdPais,
                ids);
            }

            if (!string.IsNullOrEmpty(guest.AddressCityPmsId))
            {
                ids.IdCidades = guest.AddressCityPmsId;
                LogLocality("REUSE_BY_SAVED_MAPPING", "CIDADES", ids.IdCidades);
            }
            else
            {
            ids.IdCidades = EnsureCity(connection, transaction,
                guest.AddressCityName,
                guest.AddressCityLocalId,
                ids.IdPais,
                ids.IdEstado,
                ids);
            }

            if (!string.IsNullOrEmpty(guest.ProfessionPmsId))
            {
                ids.IdProfiss = guest.ProfessionPmsId;
                LogLocality("REUSE_BY_SAVED_MAPPING", "PROFISS", ids.IdProfiss);
            }
            else
            {
            ids.IdProfiss = EnsureProfession(connection, transaction,
                guest.ProfessionName,
                guest.ProfessionLocalId,
                ids);
            }

            if (!string.IsNullOrEmpty(guest.NationalityCountryPmsId))
            {
                ids.IdNacionalidade = guest.NationalityCountryPmsId;
                LogLocality("REUSE_BY_SAVED_MAPPING", "PAIS (nacionalidade)", ids.IdNacionalidade);
            }
            else
            {
                ids.IdNacionalidade = EnsureCountry(connection, transaction,
                    guest.NationalityCountryName,
                    guest.NationalityCountryLocalId,
                    ids);
            }

            return ids;
        }

        /// <summary>
        /// Standalone write with its own connection and, in LIVE mode, its own transaction,
        /// committed only when every write returns without throwing.
        /// </summary>
        protected override void WriteGuestToPms(PmsGuestExportPayload guest, ResolvedPmsIds ids)
        {
            using (var connection = OpenConnection("WriteGuestToPms"))
            {
                OracleTransaction transaction = null;
                try
                {
                    if (!_exportSettings.IsPreview)
                    {
                        transaction = connection.BeginTransaction();
                    }
                    WriteGuestToPms(connection, transaction, guest, ids);
                    if (!_exportSettings.IsPreview)
                    {
                        transaction.Commit();
                    }
                }
                finally
                {
                    if (transaction != null)
                    {
                        transaction.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// In preview no acknowledgement is posted, so the registration is left pending, as the log
        /// line states. In LIVE mode the base posting runs unchanged.
        /// </summary>
        protected override void PostExportAck(int pmsType, PmsExportAckPayload ack)
        {
            if (_exportSettings.IsPreview)
            {
                ErrorsLogger.Log(string.Format(
                    "[GuestExport][{0}] PREVIEW: ACK não enviado; ficha permanecerá pendente | ReservaId={1} GuestRegistrationId={2}",
                    CurrentCorrelationIdOrFallback(),
                    ack.ReservationId,
                    ack.GuestRegistrationId));
                return;
            }

            base.PostExportAck(pmsType, ack);
        }

        /// <summary>
        /// The full path writes in a fixed order: HOSPEDE, PESSOA, DOCPESSOA, PESSOAFISICA, then
        /// the address and finally the phone, which needs ids.IdEndereco set by EnsureAddress. NVL
        /// keeps the stored vehicle model, plate and profession when the payload value is null,
        /// while IDCIDADES is overwritten even with null. Names are cut to 50 characters, the model
        /// to 20 and the plate to 10.
        /// </summary>
        private void WriteGuestToPms(OracleConnection connection, OracleTransaction transaction, PmsGuestExportPayload guest, ResolvedPmsIds ids)
        {
            if (guest.ReducedDataSet)
            {
                WriteReducedGuestToPms(connection, transaction, guest, ids);
                return;
            }

            ExecuteNonQuery(connection, transaction, "UpdateGuest", @"
                    UPDATE HOSPEDE SET
                        NOME = :nome,
                        SOBRENOME = :sobrenome,
                        DATANASCIMENTO = :datanasc,
                        MODELOVEICULO = NVL(:modeloveiculo, MODELOVEICULO),
                        PLACAVEICULO = NVL(:placaveiculo, PLACAVEICULO),
                        IDPROFISS = NVL(:idprofiss, IDPROFISS),
                        IDCIDADES = :idcidades
                    WHERE IDHOSPEDE = :idhospede",
                TextParameter("nome", Safe(NormalizeCmName(guest.FirstName), 50)),
                TextParameter("sobrenome", Safe(NormalizeCmName(guest.LastName), 50)),
                DateParameter("datanasc", guest.Birthdate),
                TextParameter("modeloveiculo", Safe(OptionalText(guest.VehicleModel), 20)),
                TextParameter("placaveiculo", Safe(OptionalText(guest.LicensePlate), 10)),
                TextParameter("idprofiss", ids.IdProfiss),
                TextParameter("idcidades", ids.IdCidades),
                TextParameter("idhospede", guest.PmsGuestId));

            LogAction("UPDATE", "HOSPEDE", guest);
            WritePerson(connection, transaction, guest, ids, true);
            LogAction("UPDATE", "PESSOA", guest);
            WriteDocumentToPerson(connection, transaction, guest, ids);
            WriteNaturalPerson(connection, transaction, guest, ids, true);
            EnsureAddress(connection, transaction, guest, ids);
            WritePhone(connection, transaction, guest, ids);
        }

        /// <summary>
        /// The reduced data set touches only the names and birth date on HOSPEDE, PESSOA without
        /// email, the document, and PESSOAFISICA without address localities. No address or phone is
        /// written.
        /// </summary>
        private void WriteReducedGuestToPms(OracleConnection connection, OracleTransaction transaction, PmsGuestExportPayload guest, ResolvedPmsIds ids)
        {
            ExecuteNonQuery(connection, transaction, "UpdateReducedGuest", @"
                    UPDATE HOSPEDE SET
                        NOME = :nome,
                        SOBRENOME = :sobrenome,
                        DATANASCIMENTO = :datanasc
                    WHERE IDHOSPEDE = :idhospede",
                TextParameter("nome", Safe(NormalizeCmName(guest.FirstName), 50)),
                TextParameter("sobrenome", Safe(NormalizeCmName(guest.LastName), 50)),
                DateParameter("datanasc", guest.Birthdate),
                TextParameter("idhospede", guest.PmsGuestId));

            LogAction("UPDATE", "HOSPEDE (reduzido)", guest);
            WritePerson(connection, transaction, guest, ids, false);
            LogAction("UPDATE", "PESSOA (reduzido)", guest);
            WriteDocumentToPerson(connection, transaction, guest, ids);
            WriteNaturalPerson(connection, transaction, guest, ids, false);
        }

        private void WriteNaturalPerson(OracleConnection connection, OracleTransaction transaction, PmsGuestExportPayload guest, ResolvedPmsIds ids, bool includeLocalities)
        {
            // Document type code -1 skips PESSOAFISICA entirely; the log labels this case as CNPJ.
            if (guest.DocumentTypePmsCode == -1)
            {
                LogAction("SKIP", "PESSOAFISICA (CNPJ)", guest);
                return;
            }

            // An existing row is updated and a missing one inserted. The reduced SQL stores the
            // nationality id in both IDPAIS and IDNACIONALIDADE; with binding by name, the single
            // :idnacionalidade value fills both.
            if (QueryScalar(connection, transaction, "FindNaturalPerson", "SELECT IDPESSOA FROM PESSOAFISICA WHERE IDPESSOA = :id", TextParameter("id", ids.IdPessoa)) != null)
            {
                ExecuteNonQuery(connection, transaction, "UpdateNaturalPerson", includeLocalities
                    ? @"
                    UPDATE PESSOAFISICA SET
                        IDPROFISS = NVL(:idprofiss, IDPROFISS),
                        IDCIDADES = :idcidades,
                        IDPAIS = :idpais,
                        CODESTADO = :codestado,
                        DATANASC = :datanasc,
                        IDESTADO = :idestado,
                        IDNACIONALIDADE = :idnacionalidade,
                        SEXO = :sexo
                    WHERE IDPESSOA = :idpessoa"
                    : @"
                    UPDATE PESSOAFISICA SET
                        DATANASC = :datanasc,
                        IDPAIS = :idnacionalidade,
                        IDNACIONALIDADE = :idnacionalidade,
                        SEXO = :sexo
                    WHERE IDPESSOA = :idpessoa", NaturalPersonParameters(guest, ids, includeLocalities));
                LogAction("UPDATE", "PESSOAFISICA", guest);
            }
            else
            {
                ExecuteNonQuery(connection, transaction, "InsertNaturalPerson", includeLocalities
                    ? @"
                    INSERT INTO PESSOAFISICA
                        (IDPESSOA, IDPROFISS, IDCIDADES, IDPAIS, CODESTADO, DATANASC,
                         IDESTADO, IDNACIONALIDADE, SEXO)
                    VALUES
                        (:idpessoa, :idprofiss, :idcidades, :idpais, :codestado, :datanasc,
                         :idestado, :idnacionalidade, :sexo)"
                    : @"
                    INSERT INTO PESSOAFISICA
                        (IDPESSOA, DATANASC, IDPAIS, IDNACIONALIDADE, SEXO)
                    VALUES
                        (:idpessoa, :datanasc, :idnacionalidade, :idnacionalidade, :sexo)", NaturalPersonParameters(guest, ids, includeLocalities));
                LogAction("INSERT", "PESSOAFISICA", guest);
            }
        }

        /// <summary>
        /// The list holds exactly the binds used by the chosen statement: four common ones, plus
        /// five locality binds when includeLocalities is true. The state code is cut to 3
        /// characters.
        /// </summary>
        private static OracleParameter[] NaturalPersonParameters(PmsGuestExportPayload guest, ResolvedPmsIds ids, bool includeLocalities)
        {
            var parameters = new List<OracleParameter>
            {
                TextParameter("idpessoa", ids.IdPessoa),
                DateParameter("datanasc", guest.Birthdate),
                TextParameter("idnacionalidade", ids.IdNacionalidade),
                TextParameter("sexo", guest.GenderCode)
            };
            if (includeLocalities)
            {
                parameters.Add(TextParameter("idprofiss", ids.IdProfiss));
                parameters.Add(TextParameter("idcidades", ids.IdCidades));
                parameters.Add(TextParameter("idpais", ids.IdPais));
                parameters.Add(TextParameter("codestado", Safe(ids.CodEstado, 3)));
                parameters.Add(TextParameter("idestado", ids.IdEstado));
            }
            return parameters.ToArray();
        }

        /// <summary>
        /// Skipped unless HasValidDocument passes. Rows are keyed by person and document type, so a
        /// guest with two document types keeps one row per type. An existing row of the same type
        /// has its number replaced.
        /// </summary>
        private void WriteDocumentToPerson(OracleConnection connection, OracleTransaction transaction, PmsGuestExportPayload guest, ResolvedPmsIds ids)
        {
            if (!HasValidDocument(guest))
            {
                LogAction("SKIP", "DOCPESSOA (documento ausente ou inválido)", guest);
                return;
            }

            var documentNumber = NormalizeDocumentNumber(guest);
            if (QueryScalar(connection, transaction, "FindPersonDocument", @"
                    SELECT IDPESSOA
                    FROM DOCPESSOA
                    WHERE IDPESSOA = :idpessoa
                      AND IDDOCUMENTO = :iddocumento",
                TextParameter("idpessoa", ids.IdPessoa),
                NumberParameter("iddocumento", guest.DocumentTypePmsCode.Value)) != null)
            {
                ExecuteNonQuery(connection, transaction, "UpdatePersonDocument", @"
                    UPDATE DOCPESSOA SET
                        NUMDOCUMENTO = :numdocumento
                    WHERE IDPESSOA = :idpessoa
                      AND IDDOCUMENTO = :iddocumento",
                    TextParameter("numdocumento", documentNumber),
                    TextParameter("idpessoa", ids.IdPessoa),
                    NumberParameter("iddocumento", guest.DocumentTypePmsCode.Value));
                LogAction("UPDATE", "DOCPESSOA", guest);
            }
            else
            {
                ExecuteNonQuery(connection, transaction, "InsertPersonDocument", @"
                    INSERT INTO DOCPESSOA (IDPESSOA, IDDOCUMENTO, NUMDOCUMENTO)
                    VALUES (:idpessoa, :iddocumento, :numdocumento)",
                    TextParameter("idpessoa", ids.IdPessoa),
                    NumberParameter("iddocumento", guest.DocumentTypePmsCode.Value),
                    TextParameter("numdocumento", documentNumber));
                LogAction("INSERT", "DOCPESSOA", guest);
            }
        }

        /// <summary>
        /// Reads the person's four address pointers and confirms that the residential one belongs
        /// to the person. A second lookup runs when there is no usable residential pointer, when it
        /// is not owned, or when it is shared with the commercial, billing or delivery pointer.
        /// That lookup finds the lowest-id address of the person whose TIPOENDERECO contains 'R'.
        /// ResidentialAddressPlanner.Plan combines these facts with whether the guest has address
        /// data and a phone. ids.IdEndereco stays null when the plan yields nothing usable, which
        /// makes WritePhone skip.
        /// </summary>
        private void EnsureAddress(OracleConnection connection, OracleTransaction transaction, PmsGuestExportPayload guest, ResolvedPmsIds ids)
        {
            var pointers = ReadPersonAddressPointers(connection, transaction, ids.IdPessoa);
            string existingResidential = null;
            if (ResidentialAddressPlanner.HasUsablePmsId(pointers.Residential))
            {
                existingResidential = QueryScalar(connection, transaction, "FindOwnedAddress", @"
                    SELECT IDENDERECO
                    FROM ENDPESS
                    WHERE IDENDERECO = :idendereco
                      AND IDPESSOA = :idpessoa",
                    TextParameter("idendereco", pointers.Residential),
                    TextParameter("idpessoa", ids.IdPessoa));
            }

            string existingTyped = null;
            if (!ResidentialAddressPlanner.HasUsablePmsId(pointers.Residential)
                || !ResidentialAddressPlanner.HasUsablePmsId(existingResidential)
                || ResidentialAddressPlanner.IsShared(existingResidential, pointers.Commercial, pointers.Billing, pointers.Delivery))
            {
                existingTyped = QueryScalar(connection, transaction, "FindResidentialAddressByType", @"
                    SELECT IDENDERECO
                    FROM (
                        SELECT IDENDERECO
                        FROM ENDPESS
                        WHERE IDPESSOA = :idpessoa
                          AND INSTR(TIPOENDERECO, 'R') > 0
                        ORDER BY IDENDERECO
                    )
                    WHERE ROWNUM = 1",
                    TextParameter("idpessoa", ids.IdPessoa));
            }

            var plan = ResidentialAddressPlanner.Plan(
                pointers.Residential,
                existingResidential,
                pointers.Commercial,
                pointers.Billing,
                pointers.Delivery,
                existingTyped,
                HasGuestAddressData(guest),
                ShouldWritePhone(guest.Phone));

            // A new address gets the next SEQENDPESS value (a negative simulated value in
            // preview), is inserted with type 'R', and the residential pointer is moved to it.
            if (plan.CreateNew)
            {
                ids.IdEndereco = QueryScalar(connection, transaction, "NextAddressId", "SELECT SEQENDPESS.NEXTVAL FROM DUAL");
                ExecuteNonQuery(connection, transaction, "InsertGuestAddress", @"
                    INSERT INTO ENDPESS
                        (IDENDERECO, IDPESSOA, IDCIDADES, IDPAIS, CODESTADO,
                         LOGRADOURO, NUMERO, COMPLEMENTO, BAIRRO, CEP, TIPOENDERECO)
                    VALUES
                        (:idendereco, :idpessoa, :idcidades, :idpais, :codestado,
                         :logradouro, :numero, :complemento, :bairro, :cep, 'R')", AddressParameters(guest, ids));
                LogAction("INSERT", "ENDPESS IDENDERECO=" + ids.IdEndereco, guest);
                MoveResidentialPointer(connection, transaction, guest, ids);
                return;
            }

            // Nothing to reuse and nothing to create: the address step ends with ids.IdEndereco
            // left as it was.
            if (!ResidentialAddressPlanner.HasUsablePmsId(plan.ExistingAddressId))
            {
                LogAction("SKIP", "ENDPESS", guest);
                return;
            }

            ids.IdEndereco = plan.ExistingAddressId;
            LogAction("REUSE", "ENDPESS IDENDERECO=" + ids.IdEndereco, guest);
            if (plan.UpdateFields)
            {
                var updatedRows = ExecuteNonQuery(connection, transaction, "UpdateGuestAddress", @"
                    UPDATE ENDPESS SET
                        IDCIDADES = :idcidades,
                        IDPAIS = :idpais,
                        CODESTADO = :codestado,
                        LOGRADOURO = :logradouro,
                        NUMERO = :numero,
                        COMPLEMENTO = :complemento,
                        BAIRRO = :bairro,
                        CEP = :cep
                    WHERE IDENDERECO = :idendereco
                      AND IDPESSOA = :idpessoa", AddressParameters(guest, ids));
                // The WHERE clause includes IDPESSOA, so zero rows means the address does not
                // belong to the person. Throwing makes the export transaction roll back. In
                // preview ExecuteNonQuery returns 1, so this check does not fire there.
                if (updatedRows == 0)
                {
                    throw new InvalidOperationException("Atualização do endereço residencial não afetou nenhuma linha.");
                }
                LogAction("UPDATE", "ENDPESS IDENDERECO=" + ids.IdEndereco, guest);
            }
            if (plan.MovePointer)
            {
                MoveResidentialPointer(connection, transaction, guest, ids);
            }
        }

        /// <summary>
        /// Points PESSOA.IDENDRESIDENCIAL at ids.IdEndereco, which the caller sets before calling.
        /// </summary>
        private void MoveResidentialPointer(OracleConnection connection, OracleTransaction transaction, PmsGuestExportPayload guest, ResolvedPmsIds ids)
        {
            ExecuteNonQuery(connection, transaction, "UpdateResidentialPointer", @"
                    UPDATE PESSOA SET
                        IDENDRESIDENCIAL = :idendereco
                    WHERE IDPESSOA = :idpessoa",
                TextParameter("idendereco", ids.IdEndereco),
                TextParameter("idpessoa", ids.IdPessoa));
            LogAction("UPDATE", "PESSOA.IDENDRESIDENCIAL=" + ids.IdEndereco, guest);
        }

        /// <summary>
        /// The four address id columns of a PESSOA row, held as strings. Each is null when its
        /// column is NULL or when the person row does not exist.
        /// </summary>
        private sealed class PersonAddressPointers
        {
            public string Residential { get; set; }
            public string Commercial { get; set; }
            public string Billing { get; set; }
            public string Delivery { get; set; }
        }

        /// <summary>
        /// Reads at most one row. When the person is missing, the object comes back with every
        /// pointer null instead of throwing.
        /// </summary>
        private PersonAddressPointers ReadPersonAddressPointers(OracleConnection connection, OracleTransaction transaction, string idPessoa)
        {
            var pointers = new PersonAddressPointers();
            ReadRows(connection, transaction, "FindPersonAddressPointers", @"
                    SELECT IDENDRESIDENCIAL, IDENDCOMERCIAL, IDENDCOBRANCA, IDENDENTREGA
                    FROM PESSOA
                    WHERE IDPESSOA = :idpessoa",
                delegate(OracleDataReader reader)
                {
                    if (!reader.Read())
                    {
                        return;
                    }

                    pointers.Residential = ReadId(reader, 0);
                    pointers.Commercial = ReadId(reader, 1);
                    pointers.Billing = ReadId(reader, 2);
                    pointers.Delivery = ReadId(reader, 3);
                },
                TextParameter("idpessoa", idPessoa));
            return pointers;
        }

        private static string ReadId(OracleDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal).ToString();
        }

        /// <summary>
        /// Skipped when the phone is blank or no address was resolved. The lowest-id 'L' phone at
        /// the address is updated; otherwise a new one is inserted with the next SEQTELENDPESS
        /// value. Only that one row is touched, so other 'L' phones at the address keep their
        /// numbers.
        /// </summary>
        private void WritePhone(OracleConnection connection, OracleTransaction transaction, PmsGuestExportPayload guest, ResolvedPmsIds ids)
        {
            if (!ShouldWritePhone(guest.Phone))
            {
                LogAction("SKIP", "TELENDPESS (telefone vazio)", guest);
                return;
            }

            if (ids.IdEndereco == null)
            {
                LogAction("SKIP", "TELENDPESS (endereço ausente)", guest);
                return;
            }

            string ddi, ddd, number;
            // For example, a digit string "5511999990000" splits into "+55", "11" and "999990000".
            SplitPhone(guest.Phone, out ddi, out ddd, out number);

            var idTelefone = QueryScalar(connection, transaction, "FindGuestPhone", @"
                    SELECT IDTELEFONE
                    FROM (
                        SELECT IDTELEFONE
                        FROM TELENDPESS
                        WHERE IDENDERECO = :idendereco
                          AND TIPO = 'L'
                        ORDER BY IDTELEFONE
                    )
                    WHERE ROWNUM = 1",
                TextParameter("idendereco", ids.IdEndereco));

            if (idTelefone != null)
            {
                ExecuteNonQuery(connection, transaction, "UpdateGuestPhone", @"
                    UPDATE TELENDPESS SET
                        DDI = :ddi,
                        DDD = :ddd,
                        NUMERO = :numero
                    WHERE IDENDERECO = :idendereco
                      AND IDTELEFONE = :idtelefone",
                    TextParameter("ddi", ddi),
                    TextParameter("ddd", ddd),
                    TextParameter("numero", number),
                    TextParameter("idendereco", ids.IdEndereco),
                    TextParameter("idtelefone", idTelefone));
                LogAction("UPDATE", "TELENDPESS IDTELEFONE=" + idTelefone, guest);
                return;
            }

            idTelefone = QueryScalar(connection, transaction, "NextPhoneId", "SELECT SEQTELENDPESS.NEXTVAL FROM DUAL");
            ExecuteNonQuery(connection, transaction, "InsertGuestPhone", @"
                    INSERT INTO TELENDPESS
                        (IDTELEFONE, IDENDERECO, DDI, DDD, NUMERO, TIPO)
                    VALUES
                        (:idtelefone, :idendereco, :ddi, :ddd, :numero, 'L')",
                TextParameter("idtelefone", idTelefone),
                TextParameter("idendereco", ids.IdEndereco),
                TextParameter("ddi", ddi),
                TextParameter("ddd", ddd),
                TextParameter("numero", number));
            LogAction("INSERT", "TELENDPESS IDTELEFONE=" + idTelefone, guest);
        }

        /// <summary>
        /// One array serves both the INSERT and the UPDATE of ENDPESS, since every placeholder
        /// appears in each. Lengths: state code 3, street 60, number 8, complement 60, neighborhood
        /// 50, postal code 8.
        /// </summary>
        private static OracleParameter[] AddressParameters(PmsGuestExportPayload guest, ResolvedPmsIds ids)
        {
            return new[]
            {
                TextParameter("idendereco", ids.IdEndereco),
                TextParameter("idpessoa", ids.IdPessoa),
                TextParameter("idcidades", ids.IdCidades),
                TextParameter("idpais", ids.IdPais),
                TextParameter("codestado", Safe(ids.CodEstado, 3)),
                TextParameter("logradouro", Safe(guest.AddressStreet, 60)),
                TextParameter("numero", Safe(guest.AddressNumber, 8)),
                TextParameter("complemento", Safe(guest.AddressComplement, 60)),
                TextParameter("bairro", Safe(guest.AddressNeighborhood, 50)),
                TextParameter("cep", Safe(PmsPostalCode.Format(guest), 8))
            };
        }

        /// <summary>
        /// Returns null when the name is blank or localId is missing. The state, city and
        /// profession helpers differ: they only need localId to record a discovery. The insert
        /// stores the name as both the country name and the nationality name.
        /// </summary>
        protected virtual string EnsureCountry(OracleConnection connection, OracleTransaction transaction,
            string name, int? localId, ResolvedPmsIds ids)
        {
            if (string.IsNullOrWhiteSpace(name) || localId == null)
            {
                return null;
            }

            var safeName = Safe(NormalizeCmName(name), 50);
            // The lookup compares trimmed names with NLSSORT BINARY_AI, which ignores case and
            // accents, so "PERU" and "Perú" match the same row. When several rows match, the
            // lowest IDPAIS wins.
            var id = FindCountry(connection, transaction, safeName);
            if (id != null)
            {
                ids.AddDiscovered(LocalityKindCountry, localId.Value, id);
                LogLocality("REUSE_BY_NORMALIZED_NAME", "PAIS", id);
                return id;
            }

            // In preview this id is a simulated negative value and the insert is only logged, so
            // the returned id does not exist in the database.
            var newId = QueryScalar(connection, transaction, "NextCountryId", "SELECT SEQPAIS.NEXTVAL FROM DUAL");
            try
            {
                ExecuteNonQuery(connection, transaction, "InsertCountry", "INSERT INTO PAIS (IDPAIS, NOMEPAIS, NOMENACIONALIDADE) VALUES (:id, :nome, :nomenac)",
                    TextParameter("id", newId), TextParameter("nome", safeName), TextParameter("nomenac", safeName));
            }
            catch (Exception ex)
            {
                // A unique-key violation is recovered by looking the name up again. Oracle undoes
                // only the failed statement, so the open transaction can still run the lookup. Any
                // other failure, or a conflict with no matching row, becomes
                // LocalityCreationException.
                if (IsUniqueConstraintViolation(ex))
                {
                    id = FindCountry(connection, transaction, safeName);
                    if (id != null)
                    {
                        ids.AddDiscovered(LocalityKindCountry, localId.Value, id);
                        LogLocality("REUSE_AFTER_UNIQUE_CONFLICT", "PAIS", id);
                        return id;
                    }
                }
                throw new LocalityCreationException("Country", name, ex);
            }

            ids.AddDiscovered(LocalityKindCountry, localId.Value, newId);
            LogLocality("INSERT", "PAIS", newId);
            return newId;
        }

        private string FindCountry(OracleConnection connection, OracleTransaction transaction, string safeName)
        {
            return QueryScalar(connection, transaction, "FindCountry", @"
                    SELECT IDPAIS
                    FROM (
                        SELECT IDPAIS
                        FROM PAIS
                        WHERE NLSSORT(TRIM(NOMEPAIS), 'NLS_SORT=BINARY_AI')
                            = NLSSORT(TRIM(:name), 'NLS_SORT=BINARY_AI')
                        ORDER BY IDPAIS
                    )
                    WHERE ROWNUM = 1",
                TextParameter("name", safeName));
        }

        /// <summary>
        /// Needs a name and a country id; localId only decides whether the discovery is recorded.
        /// An existing state is looked for by code and then by name. Otherwise a new row gets the
        /// next SEQESTADO value and a code from SelectCodEstadoCode, with the name cut to 30
        /// characters. Each branch stores ids.CodEstado trimmed, or null.
        /// </summary>
        protected virtual void EnsureState(OracleConnection connection, OracleTransaction transaction,
            string name, string uf, int? localId, string idPais, ResolvedPmsIds ids)
        {
            if (string.IsNullOrWhiteSpace(name) || idPais == null)
            {
                return;
            }

            string existingCode;
            string matchSource;
            var normalizedUf = NormalizeStateCode(uf);
            // The same lookup runs again after a unique conflict, with the same normalized UF, so
            // both passes apply one matching rule.
            var existingId = FindExistingState(connection, transaction, name, normalizedUf, idPais, out existingCode, out matchSource);
            if (existingId != null)
            {
                ids.IdEstado = existingId;
                ids.CodEstado = existingCode == null ? null : existingCode.Trim();
                if (localId != null)
                {
                    ids.AddDiscovered(LocalityKindState, localId.Value, existingId);
                }
                LogLocality("REUSE_" + matchSource, "ESTADO", existingId);
                return;
            }

            var newId = QueryScalar(connection, transaction, "NextStateId", "SELECT SEQESTADO.NEXTVAL FROM DUAL");
            string maxNumericCode = null;
            // Existing codes are read only when the UF is unusable, since SelectCodEstadoCode
            // falls back to numbers only then. Example: codes "SP", "001" and "007" give a maximum
            // of "7", so the new code is "8".
            if (normalizedUf == null)
            {
                var existingCodes = QueryColumn(connection, transaction, "FindStateCodes", "SELECT CODESTADO FROM ESTADO WHERE IDPAIS = :idpais", TextParameter("idpais", idPais));
                maxNumericCode = FindMaxNumericStateCode(existingCodes);
            }
            var codEstado = SelectCodEstadoCode(normalizedUf, maxNumericCode);
            try
            {
                ExecuteNonQuery(connection, transaction, "InsertState", "INSERT INTO ESTADO (IDESTADO, CODESTADO, IDPAIS, NOMEESTADO) VALUES (:id, :code, :idpais, :nome)",
                    TextParameter("id", newId),
                    TextParameter("code", codEstado),
                    TextParameter("idpais", idPais),
                    TextParameter("nome", Safe(NormalizeCmName(name), 30)));
            }
            catch (Exception ex)
            {
                if (IsUniqueConstraintViolation(ex))
                {
                    // Reverifica e reutiliza o estado existente
                    var recheckId = FindExistingState(connection, transaction, name, normalizedUf, idPais, out existingCode, out matchSource);
                    if (recheckId != null)
                    {
                        ids.IdEstado = recheckId;
                        ids.CodEstado = existingCode == null ? null : existingCode.Trim();
                        if (localId != null)
                        {
                            ids.AddDiscovered(LocalityKindState, localId.Value, recheckId);
                        }
                        LogLocality("REUSE_AFTER_UNIQUE_CONFLICT_" + matchSource, "ESTADO", recheckId);
                        return;
                    }
                }
                throw new LocalityCreationException("State", name, ex);
            }

            ids.IdEstado = newId;
            ids.CodEstado = codEstado == null ? null : codEstado.Trim();
            if (localId != null)
            {
                ids.AddDiscovered(LocalityKindState, localId.Value, newId);
            }
            LogLocality("INSERT", "ESTADO", newId);
        }

        /// <summary>
        /// matchSource records which lookup hit, BY_CODE or BY_NORMALIZED_NAME, and is appended to
        /// the log action. existingCode receives the second column, already right-trimmed by the
        /// query. Both lookups are scoped to the country and take the lowest IDESTADO when several
        /// rows match.
        /// </summary>
        private string FindExistingState(OracleConnection connection, OracleTransaction transaction,
            string name, string normalizedUf, string idPais, out string existingCode, out string matchSource)
        {
            existingCode = null;
            matchSource = null;
            var safeName = Safe(NormalizeCmName(name), 30);

            // 1. Por CODESTADO normalizado (compara com RTRIM pois CM usa CHAR padding)
            if (normalizedUf != null)
            {
                var byCodeId = QueryScalarTwoColumns(connection, transaction, "FindStateByCode", @"
                        SELECT IDESTADO, CODESTADO
                        FROM (
                            SELECT IDESTADO, RTRIM(CODESTADO) AS CODESTADO
                            FROM ESTADO
                            WHERE IDPAIS = :idpais
                              AND RTRIM(UPPER(CODESTADO)) = :uf
                            ORDER BY IDESTADO
                        )
                        WHERE ROWNUM = 1",
                    out existingCode,
                    TextParameter("idpais", idPais),
                    TextParameter("uf", normalizedUf));
                if (byCodeId != null)
                {
                    matchSource = "BY_CODE";
                    return byCodeId;
                }
            }

            // 2. Por NOMEESTADO normalizado
            var byNameId = QueryScalarTwoColumns(connection, transaction, "FindStateByName", @"
                    SELECT IDESTADO, CODESTADO
                    FROM (
                        SELECT IDESTADO, RTRIM(CODESTADO) AS CODESTADO
                        FROM ESTADO
                        WHERE IDPAIS = :idpais
                          AND NLSSORT(TRIM(NOMEESTADO), 'NLS_SORT=BINARY_AI')
                              = NLSSORT(TRIM(:name), 'NLS_SORT=BINARY_AI')
                        ORDER BY IDESTADO
                    )
                    WHERE ROWNUM = 1",
                out existingCode,
                TextParameter("idpais", idPais),
                TextParameter("name", safeName));
            if (byNameId != null)
            {
                matchSource = "BY_NORMALIZED_NAME";
                return byNameId;
            }

            return null;
        }

        /// <summary>
        /// A blank name returns null. A missing country or state id logs SKIP_MISSING_SCOPE and
        /// returns null, which leaves IDCIDADES to be written as null by the full write path. The
        /// name is cut to 50 characters before both the lookup and the insert, so the lookup
        /// compares what would be stored.
        /// </summary>
        protected virtual string EnsureCity(OracleConnection connection, OracleTransaction transaction,
            string name, int? localId, string idPais, string idEstado, ResolvedPmsIds ids)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            var safeName = Safe(NormalizeCmName(name), 50);

            if (idPais == null || idEstado == null)
            {
                LogLocality("SKIP_MISSING_SCOPE", "CIDADES", null);
                return null;
            }

            var existing = FindCity(connection, transaction, safeName, idPais, idEstado);
            if (existing != null)
            {
                if (localId != null)
                {
                    ids.AddDiscovered(LocalityKindCity, localId.Value, existing);
                }
                LogLocality("REUSE_BY_NORMALIZED_NAME", "CIDADES", existing);
                return existing;
            }

            // The city is created under the resolved state and country. The unique-conflict
            // re-lookup below uses the same three keys.
            var id = QueryScalar(connection, transaction, "NextCityId", "SELECT SEQCIDADES.NEXTVAL FROM DUAL");
            try
            {
                ExecuteNonQuery(connection, transaction, "InsertCity", "INSERT INTO CIDADES (IDCIDADES, NOME, IDESTADO, IDPAIS) VALUES (:id, :nome, :idestado, :idpais)",
                    TextParameter("id", id),
                    TextParameter("nome", safeName),
                    TextParameter("idestado", idEstado),
                    TextParameter("idpais", idPais));
            }
            catch (Exception ex)
            {
                if (IsUniqueConstraintViolation(ex))
                {
                    existing = FindCity(connection, transaction, safeName, idPais, idEstado);
                    if (existing != null)
                    {
                        if (localId != null)
                        {
                            ids.AddDiscovered(LocalityKindCity, localId.Value, existing);
                        }
                        LogLocality("REUSE_AFTER_UNIQUE_CONFLICT", "CIDADES", existing);
                        return existing;
                    }
                }
                throw new LocalityCreationException("City", name, ex);
            }

            if (localId != null)
            {
                ids.AddDiscovered(LocalityKindCity, localId.Value, id);
            }
            LogLocality("INSERT", "CIDADES", id);
            return id;
        }

        private string FindCity(OracleConnection connection, OracleTransaction transaction, string safeName, string idPais, string idEstado)
        {
            return QueryScalar(connection, transaction, "FindCity", @"
                    SELECT IDCIDADES
                    FROM (
                        SELECT IDCIDADES
                        FROM CIDADES
                        WHERE IDPAIS = :idpais
                          AND IDESTADO = :idestado
                          AND NLSSORT(TRIM(NOME), 'NLS_SORT=BINARY_AI')
                              = NLSSORT(TRIM(:name), 'NLS_SORT=BINARY_AI')
                        ORDER BY IDCIDADES
                    )
                    WHERE ROWNUM = 1",
                TextParameter("idpais", idPais), TextParameter("idestado", idEstado), TextParameter("name", safeName));
        }

        /// <summary>
        /// Unlike the other localities, a failed insert that the re-lookup does not recover is
        /// logged and turned into null, so the export continues without a profession. NVL in the
        /// update statements then keeps the stored profession. Names are cut to 60 characters.
        /// </summary>
        protected virtual string EnsureProfession(OracleConnection connection, OracleTransaction transaction,
            string name, int? localId, ResolvedPmsIds ids)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            var safeName = Safe(NormalizeCmName(name), 60);

            var id = FindProfession(connection, transaction, safeName);
            if (id != null)
            {
                if (localId != null)
                {
                    ids.AddDiscovered(LocalityKindProfession, localId.Value, id);
                }
                LogLocality("REUSE", "PROFISS", id);
                return id;
            }

            string newId;
            try
            {
                // When the sequence query throws, the next id is the current maximum plus one, or
                // 1 for an empty table. In preview the sequence read is simulated.
                newId = QueryScalar(connection, transaction, "NextProfessionId", "SELECT SEQPROFISS.NEXTVAL FROM DUAL");
            }
            catch (Exception)
            {
                newId = QueryScalar(connection, transaction, "FallbackProfessionId", "SELECT NVL(MAX(IDPROFISS), 0) + 1 FROM PROFISS");
            }

            try
            {
                ExecuteNonQuery(connection, transaction, "InsertProfession", "INSERT INTO PROFISS (IDPROFISS, DESCRICAO) VALUES (:id, :nome)",
                    TextParameter("id", newId), TextParameter("nome", safeName));
            }
            catch (Exception ex)
            {
                if (IsUniqueConstraintViolation(ex))
                {
                    id = FindProfession(connection, transaction, safeName);
                    if (id != null)
                    {
                        if (localId != null)
                        {
                            ids.AddDiscovered(LocalityKindProfession, localId.Value, id);
                        }
                        LogLocality("REUSE_AFTER_UNIQUE_CONFLICT", "PROFISS", id);
                        return id;
                    }
                }
                // The exception passed here is logged directly rather than rethrown, so an export
                // whose only problem is the profession still commits.
                ErrorsLogger.LogError("TotvsCmOracleSyncAdapter", string.Format("[GuestExport][{0}] SKIP profissão após falha de criação | Query=InsertProfession", CurrentCorrelationIdOrFallback()), ex);
                return null;
            }

            if (localId != null)
            {
                ids.AddDiscovered(LocalityKindProfession, localId.Value, newId);
            }
            LogLocality("INSERT", "PROFISS", newId);
            return newId;
        }

        private string FindProfession(OracleConnection connection, OracleTransaction transaction, string safeName)
        {
            return QueryScalar(connection, transaction, "FindProfession", @"
                    SELECT IDPROFISS
                    FROM (
                        SELECT IDPROFISS
                        FROM PROFISS
                        WHERE NLSSORT(TRIM(DESCRICAO), 'NLS_SORT=BINARY_AI')
                            = NLSSORT(TRIM(:name), 'NLS_SORT=BINARY_AI')
                        ORDER BY IDPROFISS
                    )
                    WHERE ROWNUM = 1",
                TextParameter("name", safeName));
        }

        /// <summary>
        /// Choose the CODESTADO (max 3 chars, CHAR padded) for a new ESTADO row.
        /// Prefers the natural UF code (SP/RJ/MG — also the CM convention) when it fits.
        /// Otherwise falls back to a numeric sequence computed from the max existing
        /// numeric CODESTADO within the same country (CM's "001", "002" convention).
        /// </summary>
        internal static string SelectCodEstadoCode(string uf, string maxExistingNum)
        {
            // Examples: uf "SP" is returned unchanged. With uf null, a max of "7" gives "8" and a
            // null max gives "1". A max of "999" gives 1000, whose last three characters, "000",
            // are returned. A uf of 1 character, or more than 3, falls through to the numeric
            // code.
            if (!string.IsNullOrEmpty(uf))
            {
                if (uf.Length == 2 || uf.Length == 3)
                {
                    return uf;
                }
            }

            int nextNum = 0;
            int parsed;
            if (maxExistingNum != null && int.TryParse(maxExistingNum, out parsed))
            {
                nextNum = parsed;
            }
            var next = (nextNum + 1).ToString(CultureInfo.InvariantCulture);
            if (next.Length > 3)
            {
                return next.Substring(next.Length - 3);
            }
            return next;
        }

        /// <summary>
        /// When the UF already exists in the country, the numeric code is used instead: a colliding
        /// "SP" with a max of "12" gives "13".
        /// </summary>
        internal static string SelectCodEstadoCode(string uf, bool ufCollidesWithExisting, string maxExistingNum)
        {
            if (!ufCollidesWithExisting)
            {
                return SelectCodEstadoCode(uf, maxExistingNum);
            }

            return SelectCodEstadoCode(null, maxExistingNum);
        }

        /// <summary>
        /// Normaliza o CODESTADO: aceita apenas códigos de 2 ou 3 caracteres, em caixa alta.
        /// </summary>
        internal static string NormalizeStateCode(string uf)
        {
            // For example, " sp " becomes "SP", while "S", "" and "ABCD" give null.
            var normalized = (uf ?? string.Empty).Trim().ToUpperInvariant();
            return normalized.Length >= 2 && normalized.Length <= 3 ? normalized : null;
        }

        /// <summary>
        /// Only codes of one to three digits after trimming count: "SP", "1A" and "1000" are
        /// ignored, and " 012" counts as 12. Returns null when no code qualifies, including for
        /// null or empty input. The result drops leading zeros, so "007" yields "7".
        /// </summary>
        internal static string FindMaxNumericStateCode(IEnumerable<string> stateCodes)
        {
            long maxNumeric = 0;
            var found = false;
            foreach (var code in stateCodes ?? Enumerable.Empty<string>())
            {
                var normalized = (code ?? string.Empty).Trim();
                if (normalized.Length >= 1 && normalized.Length <= 3
                    && normalized.All(delegate(char character) { return character >= '0' && character <= '9'; })
                    && long.TryParse(normalized, NumberStyles.None, CultureInfo.InvariantCulture, out long parsed)
                    && (!found || parsed > maxNumeric))
                {
                    maxNumeric = parsed;
                    found = true;
                }
            }

            return found ? maxNumeric.ToString(CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// ORA-00001 is Oracle's unique-constraint error. The whole InnerException chain is
        /// searched because a wrapping exception may carry it.
        /// </summary>
        protected virtual bool IsUniqueConstraintViolation(Exception exception)
        {
            // Percorre a cadeia de InnerException em busca de OracleException.
            for (var current = exception; current != null; current = current.InnerException)
            {
                var oracle = current as OracleException;
                if (oracle != null && oracle.Number == 1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null or non-positive hotel id throws MissingHotelScopeException. Every query here that
        /// filters by hotel obtains its id through this method.
        /// </summary>
        private int RequireHotelId()
        {
            var hotelId = _company.IntegrationConfiguration.CmHotelId;
            if (!hotelId.HasValue || hotelId.Value < 1)
            {
                throw new MissingHotelScopeException();
            }
            return hotelId.Value;
        }

        /// <summary>
        /// The caller owns the returned open connection and disposes it. A failed Open disposes the
        /// connection, logs the error and rethrows.
        /// </summary>
        private OracleConnection OpenConnection(string operation)
        {
            var connection = new OracleConnection(_company.IntegrationConfiguration.ConnectionString);
            var startedAt = DateTime.UtcNow;
            try
            {
                connection.Open();
                ErrorsLogger.Log(string.Format("[CM Oracle][{0}] Conexão aberta | Operação={1} Duração={2}ms", CurrentCorrelationIdOrFallback(), operation, ElapsedMilliseconds(startedAt)));
                return connection;
            }
            catch (Exception ex)
            {
                connection.Dispose();
                LogOracleError(operation, startedAt, ex);
                throw;
            }
        }

        /// <summary>
        /// In preview, a NEXTVAL read returns a simulated value without touching the sequence, and
        /// any other SQL must start with SELECT. ExecuteScalar yields the first column of the first
        /// row. No row, or a NULL value, becomes null; any other value is returned as its ToString
        /// text.
        /// </summary>
        protected virtual string QueryScalar(OracleConnection connection, OracleTransaction transaction, string queryName, string sql, params OracleParameter[] parameters)
        {
            if (_exportSettings.IsPreview && IsSequenceNextValueSql(sql))
            {
                return NextPreviewSequenceValue(queryName, sql, parameters);
            }

            EnsureReadOnlyQueryAllowed(queryName, sql);
            using (var command = CreateCommand(connection, transaction, sql, parameters))
            {
                var startedAt = DateTime.UtcNow;
                try
                {
                    var value = command.ExecuteScalar();
                    LogQueryDuration(queryName, startedAt);
                    return value == null || value == DBNull.Value ? null : value.ToString();
                }
                catch (Exception ex)
                {
                    LogOracleError(queryName, startedAt, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Works like QueryScalar for a single row but also returns the second column. It has no
        /// NEXTVAL interception, and the code here uses it only for state lookups. No row leaves
        /// both results null.
        /// </summary>
        protected virtual string QueryScalarTwoColumns(OracleConnection connection, OracleTransaction transaction, string queryName, string sql, out string secondColumn, params OracleParameter[] parameters)
        {
            secondColumn = null;
            EnsureReadOnlyQueryAllowed(queryName, sql);
            using (var command = CreateCommand(connection, transaction, sql, parameters))
            {
                var startedAt = DateTime.UtcNow;
                try
                {
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            LogQueryDuration(queryName, startedAt);
                            return null;
                        }
                        var first = reader.IsDBNull(0) ? null : reader.GetValue(0)?.ToString();
                        secondColumn = reader.IsDBNull(1) ? null : reader.GetValue(1)?.ToString();
                        LogQueryDuration(queryName, startedAt);
                        return first;
                    }
                }
                catch (Exception ex)
                {
                    LogOracleError(queryName, startedAt, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Collects the first column of every row, in row order, with NULLs kept as null entries.
        /// </summary>
        protected virtual List<string> QueryColumn(OracleConnection connection, OracleTransaction transaction, string queryName, string sql, params OracleParameter[] parameters)
        {
            var values = new List<string>();
            ReadRows(connection, transaction, queryName, sql, delegate(OracleDataReader reader)
            {
                while (reader.Read())
                {
                    values.Add(reader.IsDBNull(0) ? null : reader.GetValue(0)?.ToString());
                }
            }, parameters);
            return values;
        }

        /// <summary>
        /// The callback decides how many rows to read. The duration is logged after the reader
        /// closes. Any failure, including one thrown by the callback, is logged and rethrown.
        /// </summary>
        private void ReadRows(OracleConnection connection, OracleTransaction transaction, string queryName, string sql, Action<OracleDataReader> read, params OracleParameter[] parameters)
        {
            EnsureReadOnlyQueryAllowed(queryName, sql);
            using (var command = CreateCommand(connection, transaction, sql, parameters))
            {
                var startedAt = DateTime.UtcNow;
                try
                {
                    using (var reader = command.ExecuteReader())
                    {
                        read(reader);
                    }
                    LogQueryDuration(queryName, startedAt);
                }
                catch (Exception ex)
                {
                    LogOracleError(queryName, startedAt, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// In preview nothing runs: the statement and its parameters are logged, and 1 is returned
        /// as the affected-row count. This keeps row-count checks, such as the one after the
        /// address update, from failing. No SELECT check is applied here, since no statement is
        /// sent.
        /// </summary>
        protected virtual int ExecuteNonQuery(OracleConnection connection, OracleTransaction transaction, string queryName, string sql, params OracleParameter[] parameters)
        {
            if (_exportSettings.IsPreview)
            {
                LogPreviewSuppressedMutation(queryName, sql, parameters);
                return 1;
            }

            using (var command = CreateCommand(connection, transaction, sql, parameters))
            {
                var startedAt = DateTime.UtcNow;
                try
                {
                    var result = command.ExecuteNonQuery();
                    LogQueryDuration(queryName, startedAt);
                    return result;
                }
                catch (Exception ex)
                {
                    LogOracleError(queryName, startedAt, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Matches ".NEXTVAL" anywhere in the text, ignoring case, as in "SELECT SEQPAIS.NEXTVAL
        /// FROM DUAL".
        /// </summary>
        internal static bool IsSequenceNextValueSql(string sql)
        {
            return !string.IsNullOrWhiteSpace(sql)
                && sql.IndexOf(".NEXTVAL", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Values start at -1 and drop by one per call on this instance, so a preview export that
        /// creates a country and then a city logs them as -1 and -2.
        /// </summary>
        private string NextPreviewSequenceValue(
            string queryName,
            string sql,
            IEnumerable<OracleParameter> parameters)
        {
            var simulatedValue = _nextPreviewSequenceValue.ToString(CultureInfo.InvariantCulture);
            _nextPreviewSequenceValue--;
            ErrorsLogger.Log(string.Format(
                "[CM Oracle][{0}] PREVIEW: sequence não consumida | Query={1} | SQL={2} | Parâmetros={3} | ValorSimulado={4}",
                CurrentCorrelationIdOrFallback(),
                queryName,
                NormalizeSqlForLog(sql),
                FormatParametersForLog(parameters),
                simulatedValue));
            return simulatedValue;
        }

        /// <summary>
        /// Active only in preview. The statement text, after leading whitespace, must start with
        /// SELECT; anything else throws before a command is created.
        /// </summary>
        private void EnsureReadOnlyQueryAllowed(string queryName, string sql)
        {
            if (!_exportSettings.IsPreview)
            {
                return;
            }

            var normalized = (sql ?? string.Empty).TrimStart();
            if (!normalized.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    string.Format(
                        "Modo PREVIEW bloqueou a query {0} porque ela não foi reconhecida como somente leitura.",
                        queryName));
            }
        }

        private void LogPreviewSuppressedMutation(
            string queryName,
            string sql,
            IEnumerable<OracleParameter> parameters)
        {
            ErrorsLogger.Log(string.Format(
                "[CM Oracle][{0}] PREVIEW: DML não executado | Query={1} | SQL={2} | Parâmetros={3} | ResultadoSimulado=1",
                CurrentCorrelationIdOrFallback(),
                queryName,
                NormalizeSqlForLog(sql),
                FormatParametersForLog(parameters)));
        }

        /// <summary>
        /// Null or empty input logs "(nenhum)".
        /// </summary>
        private string FormatParametersForLog(IEnumerable<OracleParameter> parameters)
        {
            var values = (parameters ?? Enumerable.Empty<OracleParameter>())
                .Select(FormatParameterForLog)
                .ToArray();
            return values.Length == 0 ? "(nenhum)" : string.Join(", ", values);
        }

        /// <summary>
        /// When parameter values are excluded, sensitive-looking names show only the name and type,
        /// as in "nome:Varchar2=&lt;mascarado&gt;". Other values, such as idpais, are shown in
        /// invariant culture inside quotes.
        /// </summary>
        private string FormatParameterForLog(OracleParameter parameter)
        {
            if (parameter == null)
            {
                return "(parâmetro nulo)";
            }

            var name = parameter.ParameterName ?? "(sem-nome)";
            var type = parameter.OracleDbType.ToString();
            if (!_exportSettings.IncludeParameterValues && IsSensitiveParameter(name))
            {
                return string.Format("{0}:{1}=<mascarado>", name, type);
            }

            return string.Format("{0}:{1}={2}", name, type, FormatParameterValue(parameter.Value));
        }

        private static string FormatParameterValue(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "NULL";
            }

            var formattable = value as IFormattable;
            var text = formattable == null
                ? value.ToString()
                : formattable.ToString(null, CultureInfo.InvariantCulture);
            return "'" + SanitizeLogText(text) + "'";
        }

        /// <summary>
        /// Leading and trailing colons are trimmed and the name is lowercased before matching.
        /// Substring rules also catch longer names such as "nomenac", "numdocumento",
        /// "placaveiculo" and "idtelefone". "numero", "ddi", "ddd", "obs" and "id" must match
        /// exactly, so "idpais" stays visible while the generic "id" bind used by lookups and
        /// locality inserts is masked.
        /// </summary>
        private static bool IsSensitiveParameter(string parameterName)
        {
            var normalized = (parameterName ?? string.Empty)
                .Trim(new[] { ':' })
                .ToLowerInvariant();
            return normalized.Contains("nome")
                || normalized.Contains("document")
                || normalized.Contains("email")
                || normalized.Contains("datanasc")
                || normalized.Contains("razaosocial")
                || normalized.Contains("logradouro")
                || normalized == "numero"
                || normalized.Contains("complement")
                || normalized.Contains("bairro")
                || normalized.Contains("cep")
                || normalized.Contains("telefone")
                || normalized == "ddi"
                || normalized == "ddd"
                || normalized.Contains("placa")
                || normalized.Contains("modelo")
                || normalized == "obs"
                || normalized == "id"
                || normalized.Contains("idhospede")
                || normalized.Contains("idpessoa")
                || normalized.Contains("idreserva");
        }

        /// <summary>
        /// Flattens the SQL onto one line before the shared sanitizing.
        /// </summary>
        private static string NormalizeSqlForLog(string sql)
        {
            return SanitizeLogText((sql ?? string.Empty)
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Replace('\t', ' '));
        }

        /// <summary>
        /// Replaces '|' with '/' because log lines use '|' between fields, and replaces line breaks
        /// and tabs so that a value cannot split an entry.
        /// </summary>
        private static string SanitizeLogText(string value)
        {
            return (value ?? string.Empty)
                .Replace('|', '/')
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Replace('\t', ' ');
        }

        /// <summary>
        /// BindByName is needed because ODP.NET binds by position by default. These statements
        /// reuse names, such as :hotelId in both UNION branches and :iddocumento twice in
        /// WritePerson, and add parameters in a different order from the SQL. The transaction is
        /// attached only when present; import reads and preview exports pass none.
        /// </summary>
        private static OracleCommand CreateCommand(OracleConnection connection, OracleTransaction transaction, string sql, IEnumerable<OracleParameter> parameters)
        {
            var command = connection.CreateCommand();
            command.BindByName = true;
            command.CommandText = sql;
            if (transaction != null)
            {
                command.Transaction = transaction;
            }
            foreach (var parameter in parameters ?? Enumerable.Empty<OracleParameter>())
            {
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private void LogAction(string action, string entity, PmsGuestExportPayload guest)
        {
            ErrorsLogger.Log(string.Format(
                "[GuestExport][{0}] Etapa concluída | Ação={1} Entidade={2} | ReservaId={3} GuestRegistrationId={4}",
                CurrentCorrelationIdOrFallback(), action, entity, guest.ReservationId, guest.GuestRegistrationId));
        }

        private void LogLocality(string action, string entity, string pmsId)
        {
            ErrorsLogger.Log(string.Format(
                "[GuestExport][{0}] Localidade | Ação={1} Entidade={2} PmsExternalId={3}",
                CurrentCorrelationIdOrFallback(), action, entity, SafeLogId(pmsId)));
        }

        private void LogQueryDuration(string queryName, DateTime startedAt)
        {
            ErrorsLogger.Log(string.Format(
                "[CM Oracle][{0}] Query concluída | Query={1} Duração={2}ms",
                CurrentCorrelationIdOrFallback(), queryName, ElapsedMilliseconds(startedAt)));
        }

        /// <summary>
        /// While an export runs, the failure is queued for ExportGuestToPms and its message
        /// appended to Data["CmOracleDiagnostic"]. The text accumulates when the same exception
        /// passes through several helpers. Otherwise the failure is logged immediately. A
        /// non-Oracle exception is logged with "(não Oracle)" as its code.
        /// </summary>
        private void LogOracleError(string queryName, DateTime startedAt, Exception exception)
        {
            var oracleError = exception as OracleException;
            var oracleNumber = oracleError == null ? "(não Oracle)" : oracleError.Number.ToString(CultureInfo.InvariantCulture);
            var log = string.Format(
                "[CM Oracle][{0}] Falha Oracle | Query={1} CodigoOracle={2} Duração={3}ms Mensagem={4} | RegistradoEm={5:O}",
                CurrentCorrelationIdOrFallback(), queryName, oracleNumber, ElapsedMilliseconds(startedAt),
                exception.Message, DateTime.UtcNow);
            if (_exportInProgress)
            {
                _exportExceptions.Add(exception);
                var previous = exception.Data["CmOracleDiagnostic"] as string;
                exception.Data["CmOracleDiagnostic"] = string.IsNullOrEmpty(previous) ? log : previous + Environment.NewLine + log;
            }
            else
            {
                ErrorsLogger.LogError("TotvsCmOracleSyncAdapter", log, exception);
            }
        }

        /// <summary>
        /// A failed rollback is logged, not thrown, so the exception that triggered it keeps
        /// propagating.
        /// </summary>
        private void Rollback(OracleTransaction transaction, string reason)
        {
            try
            {
                transaction.Rollback();
                ErrorsLogger.Log(string.Format(
                    "[GuestExport][{0}] Rollback Oracle concluído | Motivo={1}",
                    CurrentCorrelationIdOrFallback(), reason));
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError("TotvsCmOracleSyncAdapter", string.Format(
                    "[GuestExport][{0}] Falha no rollback Oracle | Motivo={1}",
                    CurrentCorrelationIdOrFallback(), reason), ex);
            }
        }

        private string CurrentCorrelationIdOrFallback()
        {
            return !string.IsNullOrWhiteSpace(CurrentCorrelationId) ? CurrentCorrelationId : "(sem-correlationId)";
        }

        /// <summary>
        /// A null value is bound as DBNull, so Oracle receives NULL; text is bound as Varchar2.
        /// </summary>
        private static OracleParameter TextParameter(string name, string value)
        {
            return new OracleParameter(name, OracleDbType.Varchar2) { Value = value == null ? (object)DBNull.Value : value };
        }

        /// <summary>
        /// A null date binds NULL; the non-null overload below forwards to this one.
        /// </summary>
        private static OracleParameter DateParameter(string name, DateTime? value)
        {
            return new OracleParameter(name, OracleDbType.Date) { Value = value.HasValue ? value.Value : (object)DBNull.Value };
        }

        private static OracleParameter DateParameter(string name, DateTime value)
        {
            return DateParameter(name, (DateTime?)value);
        }

        private static OracleParameter NumberParameter(string name, int value)
        {
            return new OracleParameter(name, OracleDbType.Int32) { Value = value };
        }

        /// <summary>
        /// For example, "Ana" and "Souza" give "Ana Souza", which is then normalized and cut to
        /// maxLength. Blank parts are skipped.
        /// </summary>
        private static string BuildFullName(PmsGuestExportPayload guest, int maxLength)
        {
            return Safe(NormalizeCmName(string.Join(" ", new[] { guest.FirstName, guest.LastName }.Where(value => !string.IsNullOrWhiteSpace(value))).Trim()), maxLength);
        }

        /// <summary>
        /// Requires a type code, a recognized type and a number that is non-blank after
        /// normalization. For example, a type-8 number made only of dashes normalizes to nothing
        /// and fails.
        /// </summary>
        internal static bool HasValidDocument(PmsGuestExportPayload guest)
        {
            return guest != null
                && guest.DocumentTypePmsCode.HasValue
                && TotvsCmOracleDiagnostic.IsRecognizedDocumentType(guest.DocumentTypePmsCode)
                && !string.IsNullOrWhiteSpace(NormalizeDocumentNumber(guest));
        }

        internal static string NormalizeDocumentNumber(PmsGuestExportPayload guest)
        {
            if (guest == null || string.IsNullOrWhiteSpace(guest.DocumentNumber))
            {
                return null;
            }

            // Type 8 keeps letters and digits in upper case, so " ab-123 " becomes "AB123". Every
            // other type goes through OnlyDigits.
            if (guest.DocumentTypePmsCode == 8)
            {
                return new string(guest.DocumentNumber.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            }

            return OnlyDigits(guest.DocumentNumber);
        }

        internal static bool ShouldWritePhone(string phone)
        {
            return HasText(phone);
        }

        /// <summary>
        /// NOME and RAZAOSOCIAL both get the full name cut to 60 characters. With a document,
        /// IDDOCUMENTO is filled only when it is null or 0. NUMDOCUMENTO is updated only when the
        /// stored type is empty or equals the guest's type. For example, a person stored with type
        /// 1 who receives a type-2 document keeps both columns, while DOCPESSOA still records the
        /// new document. Email is written only on the full path.
        /// </summary>
        private void WritePerson(OracleConnection connection, OracleTransaction transaction, PmsGuestExportPayload guest,
            ResolvedPmsIds ids, bool includeEmail)
        {
            var hasDocument = HasValidDocument(guest);
            string sql;
            if (includeEmail)
            {
                sql = hasDocument
                    ? @"
                    UPDATE PESSOA SET
                        NOME = :nome,
                        RAZAOSOCIAL = :razaosocial,
                        EMAIL = :email,
                            IDDOCUMENTO = CASE WHEN NVL(IDDOCUMENTO, 0) = 0 THEN :iddocumento ELSE IDDOCUMENTO END,
                            NUMDOCUMENTO = CASE WHEN NVL(IDDOCUMENTO, 0) = 0 OR IDDOCUMENTO = :iddocumento THEN :numdocumento ELSE NUMDOCUMENTO END
                    WHERE IDPESSOA = :idpessoa"
                    : @"
                    UPDATE PESSOA SET
                        NOME = :nome,
                        RAZAOSOCIAL = :razaosocial,
                        EMAIL = :email
                    WHERE IDPESSOA = :idpessoa";
            }
            else
            {
                sql = hasDocument
                    ? @"
                    UPDATE PESSOA SET
                        NOME = :nome,
                        RAZAOSOCIAL = :razaosocial,
                            IDDOCUMENTO = CASE WHEN NVL(IDDOCUMENTO, 0) = 0 THEN :iddocumento ELSE IDDOCUMENTO END,
                            NUMDOCUMENTO = CASE WHEN NVL(IDDOCUMENTO, 0) = 0 OR IDDOCUMENTO = :iddocumento THEN :numdocumento ELSE NUMDOCUMENTO END
                    WHERE IDPESSOA = :idpessoa"
                    : @"
                    UPDATE PESSOA SET
                        NOME = :nome,
                        RAZAOSOCIAL = :razaosocial
                    WHERE IDPESSOA = :idpessoa";
            }

            var parameters = new List<OracleParameter>
            {
                TextParameter("nome", BuildFullName(guest, 60)),
                TextParameter("razaosocial", BuildFullName(guest, 60))
            };
            if (includeEmail)
            {
                parameters.Add(TextParameter("email", guest.Email));
            }
            if (hasDocument)
            {
                parameters.Add(NumberParameter("iddocumento", guest.DocumentTypePmsCode.Value));
                parameters.Add(TextParameter("numdocumento", NormalizeDocumentNumber(guest)));
            }
            parameters.Add(TextParameter("idpessoa", ids.IdPessoa));

            ExecuteNonQuery(connection, transaction, includeEmail ? "UpdatePerson" : "UpdateReducedPerson", sql, parameters.ToArray());
        }

        /// <summary>
        /// Truncates to maxLength characters; null stays null.
        /// </summary>
        private static string Safe(string value, int maxLength)
        {
            if (value == null)
            {
                return null;
            }
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Decompõe "+5511999..." / "11999..." / "(11) 99999-0000" em DDI, DDD e resto.
        /// </summary>
        private static void SplitPhone(string phone, out string ddi, out string ddd, out string number)
        {
            if (string.IsNullOrEmpty(phone))
            {
                ddi = null;
                ddd = null;
                number = null;
                return;
            }

            // The first branch treats 12 or more digits starting with 55 as carrying a Brazilian
            // country code. "11999990000" (11 digits) takes the second branch, giving DDD "11" and
            // number "999990000". Fewer than 10 digits go whole into number.
            var digits = OnlyDigits(phone);
            if (digits != null && digits.Length >= 12 && digits.StartsWith("55", StringComparison.Ordinal))
            {
                ddi = "+55";
                ddd = digits.Substring(2, 2);
                number = digits.Substring(4);
                return;
            }

            if (digits != null && digits.Length >= 10)
            {
                ddi = null;
                ddd = digits.Substring(0, 2);
                number = digits.Substring(2);
                return;
            }

            ddi = null;
            ddd = null;
            number = digits;
        }

        /// <summary>
        /// Fractional milliseconds are truncated.
        /// </summary>
        private static long ElapsedMilliseconds(DateTime startedAt)
        {
            return (long)(DateTime.UtcNow - startedAt).TotalMilliseconds;
        }
    }
}
