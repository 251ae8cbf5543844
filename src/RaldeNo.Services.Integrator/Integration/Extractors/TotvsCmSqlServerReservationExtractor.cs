/*
 * Finds reservations in a SQL Server PMS database that changed since a given time, loads one row
 * per reservation guest and turns those rows into reservation payloads. It also writes guest data
 * back into the same database. ResolveLocalityIds runs first: it looks up the guest's person id
 * and finds or creates the country, state, city, profession and nationality rows. Those ids are
 * collected in a ResolvedPmsIds, which WriteGuestToPms then uses to update or insert the guest,
 * person, address, phone, stay and document rows inside one transaction. Each public step opens
 * its own connection from the company's integration connection string, and the small query helpers
 * share that connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Transactions;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// TOTVS Consulting (CM) reservation extractor — SQL Server variant.
    ///
    /// Reservation status codes are translated via the shared
    /// <see cref="TotvsCmSyncAdapterBase.MapStatus"/>.
    /// </summary>
    public class TotvsCmSqlServerReservationExtractor : TotvsCmSyncAdapterBase
    {
        /// <summary>
        /// The company's IntegrationConfiguration.ConnectionString is read on every call to open a
        /// fresh connection, so no connection is held between calls.
        /// </summary>
        public TotvsCmSqlServerReservationExtractor(Company company)
            : base(company) { }

        /// <inheritdoc />
        protected override List<string> FetchChangedReservationIds(DateTime sinceUtc)
        {
            // A HashSet removes duplicate ids. The same reservation can match more than one branch
            // of the query, and ids are compared as text.
            var ids = new HashSet<string>();
            using (var conn = new SqlConnection(_company.IntegrationConfiguration.ConnectionString))
            {
                conn.Open();
                // The four UNION ALL branches pick reservations created since the cutoff,
                // reservations with a guest movement created since then, reservations updated
                // since then, and reservations with a guest movement updated since then. A
                // reservation counts as changed if any one of these holds.
                var sql = @"
                SELECT DISTINCT IDRESERVASFRONT
                FROM (
                    SELECT IDRESERVASFRONT FROM RESERVASFRONT
                    WHERE TRGDTINCLUSAO >= @dateTime
                    UNION ALL
                    SELECT IDRESERVASFRONT FROM RESERVASFRONT
                    WHERE IDRESERVASFRONT IN (
                        SELECT IDRESERVASFRONT FROM MOVIMENTOHOSPEDES
                        WHERE TRGDTINCLUSAO >= @dateTime2
                    )
                    UNION ALL
                    SELECT IDRESERVASFRONT FROM RESERVASFRONT
                    WHERE TRGDTALTERACAO >= @dateTime3
                    UNION ALL
                    SELECT IDRESERVASFRONT FROM RESERVASFRONT
                    WHERE IDRESERVASFRONT IN (
                        SELECT IDRESERVASFRONT FROM MOVIMENTOHOSPEDES
                        WHERE TRGDTALTERACAO >= @dateTime4
                    )
                ) AS src";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    // Each of the four placeholders has its own parameter name, but all four get
                    // the same cutoff value. The value is passed as given, with no time-zone
                    // conversion here.
                    cmd.Parameters.AddWithValue("@dateTime",  sinceUtc);
                    cmd.Parameters.AddWithValue("@dateTime2", sinceUtc);
                    cmd.Parameters.AddWithValue("@dateTime3", sinceUtc);
                    cmd.Parameters.AddWithValue("@dateTime4", sinceUtc);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            if (!r.IsDBNull(0)) ids.Add(r.GetValue(0).ToString());
                }
            }
            // The returned order follows the set's enumeration order, which is not sorted.
            return new List<string>(ids);
        }

        /// <inheritdoc />
        protected override List<PmsReservationPayload> FetchReservationDetails(List<string> ids)
        {
            // Returning early on a null or empty list keeps an empty IN () list out of the SQL,
            // which SQL Server would reject.
            if (ids == null || ids.Count == 0)
                return new List<PmsReservationPayload>();

            // Each id is wrapped in single quotes, and any quote inside it is doubled. For
            // example, ids 12 and O'B give '12','O''B'. A null id becomes ''.
            var joined = string.Join(",", ids.Select(id => "'" + (id ?? string.Empty).Replace("'", "''") + "'"));
            var rows = new List<PmsReservationGuestRow>();

            // A single query fetches the rows for every requested id at once, and they are read in
            // the query's ORDER BY order.
            var sql = BuildReservationDetailsSql(joined);
            using (var conn = new SqlConnection(_company.IntegrationConfiguration.ConnectionString))
            {
                conn.Open();
                using (var cmd = new SqlCommand(sql, conn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) rows.Add(ReadReservationGuestRow(r));
            }

            // The flat reservation-guest rows are passed to GroupReservationRows, and its result
            // is materialised as a list.
            return GroupReservationRows(rows).ToList();
        }

        /// <summary>
        /// The reader ordinals must match the SELECT column order in BuildReservationDetailsSql.
        /// Reordering or adding columns there shifts every index used here.
        /// </summary>
        internal static PmsReservationGuestRow ReadReservationGuestRow(IDataReader reader)
        {
            // These three values are read first because FullName and DocumentType are derived from
            // them as well as stored.
            var firstName = SafeString(reader, 7);
            var lastName = SafeString(reader, 8);
            var documentNumber = SafeString(reader, 9);

            // A guest is principal only when the flag is "S" (any case). FullName joins the
            // non-blank name parts, so "Ana" plus a null last name gives "Ana". DocumentType is 0
            // when a document number is present and null otherwise.
            return new PmsReservationGuestRow
            {
                ReservationId = SafeString(reader, 0),
                Locator = SafeString(reader, 13),
                RoomNumber = SafeString(reader, 1),
                CheckInExpected = SafeDateTime(reader, 2),
                CheckOutExpected = SafeDateTime(reader, 3),
                // Map the PMS status codes onto the canonical statuses.
                Status = MapStatus(SafeString(reader, 4)),
                GuestId = SafeString(reader, 5),
                IsPrincipal = string.Equals(SafeString(reader, 6), "S", StringComparison.OrdinalIgnoreCase),
                FirstName = firstName,
                LastName = lastName,
                FullName = string.Join(" ", new[] { firstName, lastName }.Where(x => !string.IsNullOrWhiteSpace(x))),
                DocumentNumber = documentNumber,
                DocumentType = string.IsNullOrEmpty(documentNumber) ? (int?)null : 0,
                Birthdate = SafeDateTime(reader, 10),
                Email = SafeString(reader, 11),
                Phone = SafeString(reader, 12)
            };
        }

        /// <summary>
        /// Builds one row per reservation-guest pair by joining the reservation to its guest
        /// movements, the guest and the person. The caller must pass idList already quoted and
        /// comma-separated. Phone comes from a subquery that takes one CELULAR from the person's
        /// ENDPESS rows. Because of the ORDER BY, rows for the same reservation are next to each
        /// other, sorted by check-in date, then reservation id, then guest id.
        /// </summary>
        internal static string BuildReservationDetailsSql(string idList)
        {
            return $@"
                SELECT
                    R.IDRESERVASFRONT,
                    R.CODUH,
                    R.DTENTRADA,
                    R.DTSAIDA,
                    R.STATUSRESERVA,
                    M.IDHOSPEDE,
                    M.PRINCIPAL,
                    P.NOMEPRIMEIRO,
                    P.NOMELAST,
                    P.NUMDOCUMENTO,
                    P.DTNASCIMENTO,
                    P.EMAIL,
                    (SELECT TOP 1 PE.CELULAR
                     FROM ENDPESS PE
                     WHERE PE.IDPESSOA = P.IDPESSOA) AS CELULAR,
                    R.CODREFERENCIA
                FROM RESERVASFRONT R
                INNER JOIN MOVIMENTOHOSPEDES M ON M.IDRESERVASFRONT = R.IDRESERVASFRONT
                INNER JOIN HOSPEDE H ON H.IDHOSPEDE = M.IDHOSPEDE
                INNER JOIN PESSOA P ON P.IDPESSOA = H.IDPESSOA
                WHERE R.IDRESERVASFRONT IN ({idList})
                ORDER BY R.DTENTRADA ASC, R.IDRESERVASFRONT ASC, M.IDHOSPEDE ASC";
        }

        /// <summary>
        /// SQL Server locality resolution. Reads existing entries by normalized name
        /// and inserts the missing ones.
        /// </summary>
        protected override ResolvedPmsIds ResolveLocalityIds(PmsGuestExportPayload guest)
        {
            // The fields of this object are filled in dependency order: country, then state, then
            // city. Each later lookup reads ids stored by the earlier ones.
            var ids = new ResolvedPmsIds();

            using (var conn = new SqlConnection(_company.IntegrationConfiguration.ConnectionString))
            {
                conn.Open();

                // The person id is read from the guest row. If no guest matches, the method
                // returns null and creates no locality rows.
                ids.IdPessoa = QueryScalar(conn, "SELECT idpessoa FROM hospede WHERE idhospede = @id",
                    "@id", guest.PmsGuestId);

                if (ids.IdPessoa == null) return null;

                // A PMS country id that is already known is used directly. Otherwise EnsureCountry
                // looks the country up or creates it. It returns null when the name is blank or
                // there is no local id.
                if (!string.IsNullOrEmpty(guest.AddressCountryPmsId))
                    ids.IdPais = guest.AddressCountryPmsId;
                else
                    ids.IdPais = EnsureCountry(conn, guest.AddressCountryName, guest.AddressCountryLocalId, ids);

                // When the state's PMS id is known, its code is taken from the guest's UF field.
                // Otherwise EnsureState writes both IdEstado and CodEstado into ids itself instead
                // of returning them.
                if (!string.IsNullOrEmpty(guest.AddressStatePmsId))
                {
                    ids.IdEstado = guest.AddressStatePmsId;
                    ids.CodEstado = guest.AddressStateUF;
                }
                else
                    EnsureState(conn, guest.AddressStateName, guest.AddressStateUF, guest.AddressStateLocalId, ids.IdPais, ids);

                // EnsureCity only creates a city when both a country id and a state id are known.
                // Without them it can only match an existing city by name, or it returns null.
                if (!string.IsNullOrEmpty(guest.AddressCityPmsId))
                    ids.IdCidades = guest.AddressCityPmsId;
                else
                    ids.IdCidades = EnsureCity(conn, guest.AddressCityName, guest.AddressCityLocalId, ids.IdPais, ids.IdEstado, ids);

                // Profession — only attempted when the name has text.
                if (!string.IsNullOrEmpty(guest.ProfessionPmsId))
                    ids.IdProfiss = guest.ProfessionPmsId;
                else if (HasText(guest.ProfessionName))
                    ids.IdProfiss = EnsureProfession(conn, guest.ProfessionName, guest.ProfessionLocalId, ids);

                // Nationality tracks countries.
                if (!string.IsNullOrEmpty(guest.NationalityCountryPmsId))
                    ids.IdNacionalidade = guest.NationalityCountryPmsId;
                else
                    ids.IdNacionalidade = EnsureCountry(conn, guest.NationalityCountryName, guest.NationalityCountryLocalId, ids);
            }

            // IdProfiss and IdNacionalidade can still be null at this point, and later writes pass
            // them as NULL.
            return ids;
        }

        /// <summary>
        /// Every write below runs on one connection inside one TransactionScope. Opening the
        /// connection inside the scope enlists it, so all the updates and inserts commit together
        /// at Complete. Any exception before then rolls them all back.
        /// </summary>
        protected override void WriteGuestToPms(PmsGuestExportPayload guest, ResolvedPmsIds ids)
        {
            // The stamp uses local server time and is written into hospede.observacao, replacing
            // whatever note was there.
            var syncStamp = DateTime.Now.ToString("dd/MM/yyyy 'as' HH:mm:ss");
            var syncLine = string.Format("Atualizado via JalbeZo em {0}", syncStamp);
            // Dates are sent as yyyy-MM-dd text and turned into DATE in SQL with CONVERT. A
            // missing value becomes NULL.
            var birthdateText = guest.Birthdate.HasValue ? guest.Birthdate.Value.ToString("yyyy-MM-dd") : null;
            var checkInText = guest.CheckInExpected.HasValue ? guest.CheckInExpected.Value.ToString("yyyy-MM-dd") : null;
            var checkOutText = guest.CheckOutExpected.HasValue ? guest.CheckOutExpected.Value.ToString("yyyy-MM-dd") : null;

            using (var scope = new TransactionScope(TransactionScopeOption.Required,
                new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted }))
            using (var conn = new SqlConnection(_company.IntegrationConfiguration.ConnectionString))
            {
                conn.Open();

                // hospede (Guest)
                ExecuteNonQuery(conn, @"
                    UPDATE hospede SET
                        nome           = @nome,
                        sobrenome      = @sobrenome,
                        datanascimento = CONVERT(DATE, @datanasc),
                        modeloveiculo  = COALESCE(@modeloveiculo, modeloveiculo),
                        placaveiculo   = COALESCE(@placaveiculo, placaveiculo),
                        idprofiss      = COALESCE(@idprofiss, idprofiss),
                        idcidades      = @idcidades,
                        observacao     = @obs
                    WHERE idhospede = @idhospede",
                    SqlParam("@nome",        Safe(NormalizeCmName(guest.FirstName), 50)),
                    SqlParam("@sobrenome",   Safe(NormalizeCmName(guest.LastName), 50)),
                    SqlParam("@datanasc",    birthdateText),
                    SqlParam("@modeloveiculo", Safe(OptionalText(guest.VehicleModel), 20)),
                    SqlParam("@placaveiculo",  Safe(OptionalText(guest.LicensePlate), 10)),
                    SqlParam("@idprofiss",   ids.IdProfiss),
                    SqlParam("@idcidades",   ids.IdCidades),
                    SqlParam("@obs",         syncLine),
                    SqlParam("@idhospede",   guest.PmsGuestId));

                // pessoa
                ExecuteNonQuery(conn, @"
                    UPDATE pessoa SET
                        nomeprimeiro = @nomeprimeiro,
                        nomelast     = @nomelast,
                        numdocumento = @numdocumento,
                        iddocumento  = @iddocumento,
                        email        = @email
                    WHERE idpessoa = @idpessoa",
                    SqlParam("@nomeprimeiro",   Safe(NormalizeCmName(guest.FirstName), 50)),
                    SqlParam("@nomelast",       Safe(NormalizeCmName(guest.LastName), 50)),
                    SqlParam("@numdocumento",   OnlyDigits(guest.DocumentNumber)),
                    SqlParam("@iddocumento",    guest.DocumentTypePmsCode?.ToString()),
                    SqlParam("@email",          guest.Email),
                    SqlParam("@idpessoa",       ids.IdPessoa));

                // pessoafisica — preserves existing row; INSERTs only when missing
                if (guest.DocumentTypePmsCode != -1)
                {
                    // A document type code of -1 skips pessoafisica entirely. A null code is not
                    // -1, so it still goes through this block.
                    var existingPf = QueryScalar(conn, "SELECT TOP 1 idpessoa FROM pessoafisica WHERE idpessoa = @id",
                        "@id", ids.IdPessoa);
                    if (existingPf != null)
                    {
                        // The existing row is updated. Profession is kept when the new one is
                        // null, and the state code is cut to 3 characters.
                        ExecuteNonQuery(conn, @"
                            UPDATE pessoafisica SET
                                idprofiss       = COALESCE(@idprofiss, idprofiss),
                                idcidades       = @idcidades,
                                idpais          = @idpais,
                                codestado       = @codestado,
                                datanasc        = CONVERT(DATE, @datanasc),
                                idestado        = @idestado,
                                idnacionalidade = @idnacionalidade,
                                sexo            = @sexo
                            WHERE idpessoa = @idpessoa",
                            SqlParam("@idprofiss",       ids.IdProfiss),
                            SqlParam("@idcidades",       ids.IdCidades),
                            SqlParam("@idpais",          ids.IdPais),
                            SqlParam("@codestado",       Safe(ids.CodEstado, 3)),
                            SqlParam("@datanasc",        birthdateText),
                            SqlParam("@idestado",        ids.IdEstado),
                            SqlParam("@idnacionalidade", ids.IdNacionalidade),
                            SqlParam("@sexo",            guest.GenderCode),
                            SqlParam("@idpessoa",        ids.IdPessoa));
                    }
                    else
                    {
                        // No pessoafisica row exists for this person, so one is inserted keyed by
                        // the person id alone. No sequence value is needed.
                        ExecuteNonQuery(conn, @"
                            INSERT INTO pessoafisica (idpessoa, idprofiss, idcidades, idpais, codestado, datanasc, idestado, idnacionalidade, sexo)
                            VALUES (@idpessoa, @idprofiss, @idcidades, @idpais, @codestado, CONVERT(DATE, @datanasc), @idestado, @idnacionalidade, @sexo)",
                            SqlParam("@idpessoa",       ids.IdPessoa),
                            SqlParam("@idprofiss",      ids.IdProfiss),
                            SqlParam("@idcidades",      ids.IdCidades),
                            SqlParam("@idpais",         ids.IdPais),
                            SqlParam("@codestado",      Safe(ids.CodEstado, 3)),
                            SqlParam("@datanasc",       birthdateText),
                            SqlParam("@idestado",       ids.IdEstado),
                            SqlParam("@idnacionalidade", ids.IdNacionalidade),
                            SqlParam("@sexo",           guest.GenderCode));
                    }
                }

                // endpess — UPDATE existing row; INSERT only if missing AND we have address data
                var existingEnd = QueryScalar(conn, "SELECT TOP 1 idpessoa FROM endpess WHERE idpessoa = @id",
                    "@id", ids.IdPessoa);
                // UPDATE TOP (1) changes a single address row even if the person has several. In
                // that case the row that gets changed is not defined by this statement.
                if (existingEnd != null)
                {
                    ExecuteNonQuery(conn, @"
                        UPDATE TOP (1) endpess SET
                            idcidades   = @idcidades,
                            idpais      = @idpais,
                            codestado   = @codestado,
                            logradouro  = @logradouro,
                            numero      = @numero,
                            complemento = @complemento,
                            bairro      = @bairro,
                            cep         = @cep
                        WHERE idpessoa = @idpessoa",
                        SqlParam("@idcidades",    ids.IdCidades),
                        SqlParam("@idpais",       ids.IdPais),
                        SqlParam("@codestado",    Safe(ids.CodEstado, 3)),
                        SqlParam("@logradouro",   Safe(guest.AddressStreet, 60)),
                        SqlParam("@numero",       Safe(guest.AddressNumber, 8)),
                        SqlParam("@complemento",  Safe(guest.AddressComplement, 60)),
                        SqlParam("@bairro",       Safe(guest.AddressNeighborhood, 50)),
                        SqlParam("@cep",          Safe(PmsPostalCode.Format(guest), 8)),
                        SqlParam("@idpessoa",     ids.IdPessoa));
                }
                else if (HasAddressData(guest))
                {
                    // A new address row is only inserted when HasAddressData finds something to
                    // store. Its id comes from SEQENDPESS, or from MAX(idendereco)+1 when that
                    // sequence cannot be used.
                    var endpessId = NextSequenceValue(conn, "SEQENDPESS", "endpess", "idendereco");
                    ExecuteNonQuery(conn, @"
                        INSERT INTO endpess (idendereco, idpessoa, idcidades, idpais, codestado, logradouro, numero, complemento, bairro, cep)
                        VALUES (@idendereco, @idpessoa, @idcidades, @idpais, @codestado, @logradouro, @numero, @complemento, @bairro, @cep)",
                        SqlParam("@idendereco",  endpessId),
                        SqlParam("@idpessoa",    ids.IdPessoa),
                        SqlParam("@idcidades",   ids.IdCidades),
                        SqlParam("@idpais",      ids.IdPais),
                        SqlParam("@codestado",   Safe(ids.CodEstado, 3)),
                        SqlParam("@logradouro",  Safe(guest.AddressStreet, 60)),
                        SqlParam("@numero",      Safe(guest.AddressNumber, 8)),
                        SqlParam("@complemento", Safe(guest.AddressComplement, 60)),
                        SqlParam("@bairro",      Safe(guest.AddressNeighborhood, 50)),
                        SqlParam("@cep",         Safe(PmsPostalCode.Format(guest), 8)));
                }

                // telendpess
                SplitPhone(guest.Phone, out var ddi, out var ddd, out var numero);
                // The phone is split before the lookup. An existing phone row is updated even when
                // the guest has no phone, which sets ddi, ddd and numero to NULL.
                var existingTel = QueryScalar(conn, "SELECT TOP 1 idpessoa FROM telendpess WHERE idpessoa = @id",
                    "@id", ids.IdPessoa);
                if (existingTel != null)
                {
                    ExecuteNonQuery(conn, @"
                        UPDATE TOP (1) telendpess SET ddi = @ddi, ddd = @ddd, numero = @numero
                        WHERE idpessoa = @idpessoa",
                        SqlParam("@ddi",      ddi),
                        SqlParam("@ddd",      ddd),
                        SqlParam("@numero",   numero),
                        SqlParam("@idpessoa", ids.IdPessoa));
                }
                else if (!string.IsNullOrWhiteSpace(guest.Phone))
                {
                    // A new phone row is inserted only for a non-blank phone, with an id from
                    // SEQTELENDPESS or the MAX+1 fallback.
                    var telId = NextSequenceValue(conn, "SEQTELENDPESS", "telendpess", "idtelefone");
                    ExecuteNonQuery(conn, @"
                        INSERT INTO telendpess (idtelefone, idpessoa, ddi, ddd, numero)
                        VALUES (@idtelefone, @idpessoa, @ddi, @ddd, @numero)",
                        SqlParam("@idtelefone", telId),
                        SqlParam("@idpessoa",   ids.IdPessoa),
                        SqlParam("@ddi",        ddi),
                        SqlParam("@ddd",        ddd),
                        SqlParam("@numero",     numero));
                }

                // historicoestada — UPDATE in place; INSERT when missing
                var existingHist = QueryScalar(conn, "SELECT TOP 1 idhistoricoestada FROM historicoestada WHERE idhospede = @id ORDER BY idhistoricoestada DESC",
                    "@id", guest.PmsGuestId);
                // The stay row picked is the one with the highest id for this guest. It is updated
                // in place, so earlier stays are never touched.
                if (existingHist != null)
                {
                    ExecuteNonQuery(conn, @"
                        UPDATE historicoestada SET
                            coduh            = @coduh,
                            datachegprevista = CONVERT(DATE, @datachegprevista),
                            datapartprevista = CONVERT(DATE, @datapartprevista),
                            statusestada     = @status
                        WHERE idhistoricoestada = @idhistoricoestada",
                        SqlParam("@coduh",            guest.RoomNumber),
                        SqlParam("@datachegprevista", checkInText),
                        SqlParam("@datapartprevista", checkOutText),
                        SqlParam("@status",           guest.ReservationStatusCode.ToString()),
                        SqlParam("@idhistoricoestada", existingHist));
                }
                else
                {
                    // A guest with no stay history gets a new row, and the reservation status code
                    // is stored as its ToString text.
                    var idHistorico = NextSequenceValue(conn, "SEQHISTORICOESTADA", "historicoestada", "idhistoricoestada");
                    ExecuteNonQuery(conn, @"
                        INSERT INTO historicoestada (idhistoricoestada, idhospede, coduh, datachegprevista, datapartprevista, statusestada)
                        VALUES (@idhistoricoestada, @idhospede, @coduh, CONVERT(DATE, @datachegprevista), CONVERT(DATE, @datapartprevista), @status)",
                        SqlParam("@idhistoricoestada", idHistorico),
                        SqlParam("@idhospede",         guest.PmsGuestId),
                        SqlParam("@coduh",             guest.RoomNumber),
                        SqlParam("@datachegprevista",  checkInText),
                        SqlParam("@datapartprevista",  checkOutText),
                        SqlParam("@status",            guest.ReservationStatusCode.ToString()));
                }

                // docpessoa
                var existingDoc = QueryScalar(conn, "SELECT TOP 1 idpessoa FROM docpessoa WHERE idpessoa = @id",
                    "@id", ids.IdPessoa);
                // Document rows follow the same rule as phones: update whatever exists, and insert
                // only when there is a document number.
                if (existingDoc != null)
                {
                    ExecuteNonQuery(conn, @"
                        UPDATE TOP (1) docpessoa SET iddocumento = @iddocumento, numdocumento = @numdocumento
                        WHERE idpessoa = @idpessoa",
                        SqlParam("@iddocumento",  guest.DocumentTypePmsCode?.ToString()),
                        SqlParam("@numdocumento", OnlyDigits(guest.DocumentNumber)),
                        SqlParam("@idpessoa",     ids.IdPessoa));
                }
                else if (!string.IsNullOrWhiteSpace(guest.DocumentNumber))
                {
                    ExecuteNonQuery(conn, @"
                        INSERT INTO docpessoa (idpessoa, iddocumento, numdocumento)
                        VALUES (@idpessoa, @iddocumento, @numdocumento)",
                        SqlParam("@idpessoa",     ids.IdPessoa),
                        SqlParam("@iddocumento",  guest.DocumentTypePmsCode?.ToString()),
                        SqlParam("@numdocumento", OnlyDigits(guest.DocumentNumber)));
                }

                // Nothing is committed unless this line is reached. Leaving the using block
                // without it rolls back every write above.
                scope.Complete();
            }
        }

        /// <summary>
        /// The address complement is not checked. A complement on its own does not count as address
        /// data, so no endpess row is created for it.
        /// </summary>
        private static bool HasAddressData(PmsGuestExportPayload guest)
        {
            return !string.IsNullOrWhiteSpace(guest.AddressStreet) ||
                   !string.IsNullOrWhiteSpace(guest.AddressNumber) ||
                   !string.IsNullOrWhiteSpace(guest.AddressNeighborhood) ||
                   !string.IsNullOrWhiteSpace(guest.AddressZipCode);
        }

        // ---------------------------------------------------------------
        // Locality helpers — read existing then INSERT missing (never UPDATE)
        // ---------------------------------------------------------------

        private string EnsureCountry(SqlConnection conn, string name, int? localId, ResolvedPmsIds ids)
        {
            // Without a local id the method does not even look for an existing country, because
            // every result is recorded against that local id.
            if (string.IsNullOrWhiteSpace(name) || !localId.HasValue) return null;

            // The match ignores case and accents through the Latin1_General_CI_AI collation. If
            // several countries match, the lowest idpais is used.
            var existing = QueryScalar(conn,
                "SELECT TOP 1 idpais FROM pais WHERE UPPER(nomepais) COLLATE Latin1_General_CI_AI = UPPER(@name) COLLATE Latin1_General_CI_AI ORDER BY idpais",
                "@name", NormalizeCmName(name));
            // Recording the local-to-PMS id pair in ids keeps the mapping available to whoever
            // reads ResolvedPmsIds after resolution.
            if (existing != null) { ids.AddDiscovered(TotvsCmOracleSyncAdapter.LocalityKindCountry, localId.Value, existing); return existing; }

            // The country id is allocated client-side via NextSequenceValue.
            var idPais = NextSequenceValue(conn, "SEQPAIS", "pais", "idpais");
            // The same normalised name, cut to 60 characters, is used as both the country name and
            // the nationality name.
            var capName = Safe(NormalizeCmName(name), 60);
            try
            {
                ExecuteNonQuery(conn,
                    "INSERT INTO pais (idpais, nomepais, nomenacionalidade) VALUES (@id, @nome, @nomenac)",
                    SqlParam("@id",      idPais),
                    SqlParam("@nome",    capName),
                    SqlParam("@nomenac", capName));
            }
            catch (Exception ex)
            {
                // Any insert failure is wrapped with the locality kind and the raw name. This
                // stops the whole resolution instead of returning null.
                throw new LocalityCreationException("Country", name, ex);
            }

            ids.AddDiscovered(TotvsCmOracleSyncAdapter.LocalityKindCountry, localId.Value, idPais);
            return idPais;
        }

        private void EnsureState(SqlConnection conn, string name, string uf, int? localId, string idPais, ResolvedPmsIds ids)
        {
            // A state is neither looked up nor created without a name and a country id. In that
            // case ids.IdEstado keeps its earlier value.
            if (string.IsNullOrWhiteSpace(name)) return;
            if (idPais == null) return;

            string existingCod;
            // The lookup is limited to the country and matched ignoring case and accents. It
            // returns the state id and, through the out parameter, its code.
            var existing = QueryScalarTwoColumns(conn,
                "SELECT TOP 1 idestado, codestado FROM estado WHERE UPPER(nomeestado) COLLATE Latin1_General_CI_AI = UPPER(@name) COLLATE Latin1_General_CI_AI AND idpais = @idpais ORDER BY idestado",
                "@name", NormalizeCmName(name),
                "@idpais", idPais,
                out existingCod);
            if (existing != null)
            {
                ids.IdEstado = existing;
                ids.CodEstado = existingCod;
                // An existing state is recorded as discovered only when a local id was given, but
                // IdEstado and CodEstado are set either way.
                if (localId.HasValue) ids.AddDiscovered(TotvsCmOracleSyncAdapter.LocalityKindState, localId.Value, existing);
                return;
            }

            // The new state id is drawn before the code is chosen.
            var idEstado = NextSequenceValue(conn, "SEQESTADO", "estado", "idestado");

            string ufTaken = null;
            // The UF is checked for a clash only when it is 2 or 3 characters long. ufTaken is "1"
            // if another state already uses that code and null if not.
            if (!string.IsNullOrEmpty(uf) && uf.Length >= 2 && uf.Length <= 3)
            {
                ufTaken = QueryScalar(conn,
                    "SELECT TOP 1 1 FROM estado WHERE codestado = @uf",
                    "@uf", uf);
            }

            string maxCode = null;
            // The highest numeric code is fetched only when the UF cannot be used as given: it is
            // missing, the wrong length, or already taken. For a free "SP", maxCode stays null and
            // only the clash check runs.
            if (ufTaken != null || string.IsNullOrEmpty(uf) || uf.Length < 2 || uf.Length > 3)
            {
                maxCode = QueryScalar(conn,
                    "SELECT MAX(CASE WHEN ISNUMERIC(codestado) = 1 THEN CAST(codestado AS INT) END) FROM estado");
            }

            // SelectCodEstadoCode picks the code from the UF, whether it was taken and the current
            // highest numeric code. The chosen code is stored in ids so later writes use the same
            // code.
            var effectiveCod = TotvsCmOracleSyncAdapter.SelectCodEstadoCode(uf, ufTaken != null, maxCode);

            try
            {
                ExecuteNonQuery(conn,
                    "INSERT INTO estado (idestado, codestado, idpais, nomeestado) VALUES (@id, @code, @idpais, @nome)",
                    SqlParam("@id",     idEstado),
                    SqlParam("@code",   effectiveCod),
                    SqlParam("@idpais", idPais),
                    SqlParam("@nome",   Safe(NormalizeCmName(name), 60)));
            }
            catch (Exception ex)
            {
                throw new LocalityCreationException("State", name, ex);
            }

            ids.IdEstado = idEstado;
            ids.CodEstado = effectiveCod;
            if (localId.HasValue) ids.AddDiscovered(TotvsCmOracleSyncAdapter.LocalityKindState, localId.Value, idEstado);
        }

        protected virtual string EnsureCity(SqlConnection conn, string name, int? localId, string idPais, string idEstado, ResolvedPmsIds ids)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            // The name is cut to 50 characters before the lookup as well as before the insert, so
            // the search compares against the same shortened text that would be stored.
            var normalized = Safe(NormalizeCmName(name), 50);

            string existing;
            if (idPais != null && idEstado != null)
            {
                // When both parent ids are known, the search is limited to that state and country.
                // Otherwise a city with the same name anywhere is accepted, and the lowest id
                // wins.
                existing = QueryScalarMulti(conn,
                    "SELECT TOP 1 idcidades FROM cidades WHERE UPPER(nome) COLLATE Latin1_General_CI_AI = UPPER(@name) COLLATE Latin1_General_CI_AI AND idestado = @idestado AND idpais = @idpais ORDER BY idcidades",
                    SqlParam("@name", normalized),
                    SqlParam("@idestado", idEstado),
                    SqlParam("@idpais", idPais));
            }
            else
            {
                existing = QueryScalar(conn,
                    "SELECT TOP 1 idcidades FROM cidades WHERE UPPER(nome) COLLATE Latin1_General_CI_AI = UPPER(@name) COLLATE Latin1_General_CI_AI ORDER BY idcidades",
                    "@name", normalized);
            }
            if (existing != null)
            {
                if (localId.HasValue) ids.AddDiscovered(TotvsCmOracleSyncAdapter.LocalityKindCity, localId.Value, existing);
                return existing;
            }

            // A city is never created without both parent ids, because the insert needs them.
            if (idPais == null || idEstado == null)
                return null;

            var idCidades = NextSequenceValue(conn, "SEQCIDADES", "cidades", "idcidades");
            try
            {
                ExecuteNonQuery(conn,
                    "INSERT INTO cidades (idcidades, nome, idestado, idpais) VALUES (@id, @nome, @idestado, @idpais)",
                    SqlParam("@id",       idCidades),
                    SqlParam("@nome",     normalized),
                    SqlParam("@idestado", idEstado),
                    SqlParam("@idpais",   idPais));
            }
            catch (Exception ex)
            {
                throw new LocalityCreationException("City", name, ex);
            }

            if (localId.HasValue) ids.AddDiscovered(TotvsCmOracleSyncAdapter.LocalityKindCity, localId.Value, idCidades);
            return idCidades;
        }

        protected virtual string EnsureProfession(SqlConnection conn, string name, int? localId, ResolvedPmsIds ids)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            // Professions are matched on their description, cut to 60 characters, ignoring case
            // and accents.
            var normalized = Safe(NormalizeCmName(name), 60);
            var existing = QueryScalar(conn,
                "SELECT TOP 1 idprofiss FROM profiss WHERE UPPER(descricao) COLLATE Latin1_General_CI_AI = UPPER(@name) COLLATE Latin1_General_CI_AI ORDER BY idprofiss",
                "@name", normalized);
            if (existing != null)
            {
                if (localId.HasValue) ids.AddDiscovered(TotvsCmOracleSyncAdapter.LocalityKindProfession, localId.Value, existing);
                return existing;
            }

            string idProfiss;
            try
            {
                // NextSequenceValue already falls back to MAX+1 itself. This catch only runs if
                // that fallback also throws, and then it tries MAX+1 again directly.
                idProfiss = NextSequenceValue(conn, "SEQPROFISS", "profiss", "idprofiss");
            }
            catch (Exception ex)
            {
                RaldeNo.Services.Core.ErrorsLogger.LogError("TotvsCmSqlServerReservationExtractor",
                    $"[EnsureProfession] SEQPROFISS não disponível, usando MAX fallback para '{name}'", ex);
                // On an empty table ISNULL turns the MAX into 0, so the first id is "1".
                idProfiss = QueryScalar(conn, "SELECT CAST(ISNULL(MAX(idprofiss), 0) + 1 AS VARCHAR(20)) FROM profiss");
            }

            try
            {
                ExecuteNonQuery(conn,
                    "INSERT INTO profiss (idprofiss, descricao) VALUES (@id, @nome)",
                    SqlParam("@id",   idProfiss),
                    SqlParam("@nome", normalized));
            }
            catch (Exception ex)
            {
                // Unlike the other locality helpers, a failed insert here is logged and returns
                // null instead of throwing. A missing profession therefore does not stop the guest
                // write, and the COALESCE calls keep the stored profession.
                RaldeNo.Services.Core.ErrorsLogger.LogError("TotvsCmSqlServerReservationExtractor",
                    $"[EnsureProfession] Falha ao criar profissão '{name}'", ex);
                return null;
            }

            if (localId.HasValue) ids.AddDiscovered(TotvsCmOracleSyncAdapter.LocalityKindProfession, localId.Value, idProfiss);
            return idProfiss;
        }

        /// <summary>
        /// SQL Server lacks Oracle's `&lt;table&gt;.NEXTVAL` syntax; the canonical path is
        /// `NEXT VALUE FOR &lt;SequenceName&gt;`. Sequences may not exist on every
        /// database — fall back to MAX(col)+1.
        /// </summary>
        protected virtual string NextSequenceValue(SqlConnection conn, string sequenceName, string tableName, string idColumn)
        {
            // The sequence and table names are inserted directly into the SQL text, so only fixed
            // identifiers from this class may be passed in.
            try
            {
                return QueryScalar(conn, $"SELECT CAST(NEXT VALUE FOR {sequenceName} AS VARCHAR(20))");
            }
            catch (Exception ex)
            {
                RaldeNo.Services.Core.ErrorsLogger.LogError("TotvsCmSqlServerReservationExtractor",
                    $"[NextSequenceValue] NEXT VALUE FOR {sequenceName} indisponível, usando MAX fallback", ex);
                // If the sequence cannot be used, the next id is MAX(idColumn)+1 returned as text.
                // An empty table gives "1".
                return QueryScalar(conn, $"SELECT CAST(ISNULL(MAX({idColumn}), 0) + 1 AS VARCHAR(20)) FROM {tableName}");
            }
        }

        /// <summary>
        /// Every parameter value in these helpers is a string. A null value is sent as DBNull by
        /// the executing helpers.
        /// </summary>
        private static SqlParamValue SqlParam(string name, string value)
            => new SqlParamValue(name, value);

        /// <summary>
        /// Pairs a parameter name with its string value for QueryScalarMulti and ExecuteNonQuery.
        /// </summary>
        protected struct SqlParamValue
        {
            public readonly string Name;
            public readonly string Value;
            public SqlParamValue(string name, string value) { Name = name; Value = value; }
        }

        /// <summary>
        /// Binds at most one parameter, and a null value is sent as DBNull. The first column of the
        /// first row comes back as text, and both "no row" and a NULL value come back as null. The
        /// clash check "SELECT TOP 1 1" therefore returns "1" when a row exists.
        /// </summary>
        protected virtual string QueryScalar(SqlConnection conn, string sql, string paramName = null, string paramValue = null)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                if (paramName != null)
                    cmd.Parameters.AddWithValue(paramName, paramValue ?? (object)DBNull.Value);
                var r = cmd.ExecuteScalar();
                return r == null || r == DBNull.Value ? null : r.ToString();
            }
        }

        /// <summary>
        /// Reads only the first row. With no row, both the return value and secondColumn are null.
        /// Null parameter values are sent as DBNull.
        /// </summary>
        protected virtual string QueryScalarTwoColumns(SqlConnection conn, string sql,
            string param1Name, string param1Value, string param2Name, string param2Value,
            out string secondColumn)
        {
            secondColumn = null;
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue(param1Name, (object)param1Value ?? DBNull.Value);
                cmd.Parameters.AddWithValue(param2Name, (object)param2Value ?? DBNull.Value);
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        var first = r.IsDBNull(0) ? null : r.GetValue(0)?.ToString();
                        secondColumn = r.IsDBNull(1) ? null : r.GetValue(1)?.ToString();
                        return first;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Works like QueryScalar but binds any number of string parameters in the order given.
        /// </summary>
        protected virtual string QueryScalarMulti(SqlConnection conn, string sql, params SqlParamValue[] parameters)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                foreach (var p in parameters)
                    cmd.Parameters.AddWithValue(p.Name, (object)p.Value ?? DBNull.Value);
                var r = cmd.ExecuteScalar();
                return r == null || r == DBNull.Value ? null : r.ToString();
            }
        }

        /// <summary>
        /// Runs on the caller's connection, so inside WriteGuestToPms it takes part in the open
        /// transaction. The affected row count is discarded.
        /// </summary>
        protected virtual void ExecuteNonQuery(SqlConnection conn, string sql, params SqlParamValue[] parameters)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                foreach (var p in parameters)
                    cmd.Parameters.AddWithValue(p.Name, (object)p.Value ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Cuts a string to at most maxLength characters and passes null through. For example, a
        /// 55-character name with a limit of 50 keeps its first 50 characters.
        /// </summary>
        private static string Safe(string s, int maxLength)
        {
            if (s == null) return null;
            return s.Length <= maxLength ? s : s.Substring(0, maxLength);
        }

        /// <summary>
        /// Splits a phone number into the ddi, ddd and numero columns using only its digits. For
        /// example, "+55 (11) 98765-4321" has 13 digits starting with 55, which gives "+55", "11"
        /// and "987654321".
        /// </summary>
        private static void SplitPhone(string phone, out string ddi, out string ddd, out string numero)
        {
            if (string.IsNullOrEmpty(phone)) { ddi = null; ddd = null; numero = null; return; }
            var digits = OnlyDigits(phone);
            if (digits != null && digits.Length >= 12 && digits.StartsWith("55"))
            {
                ddi = "+55";
                ddd = digits.Substring(2, 2);
                numero = digits.Substring(4);
                return;
            }
            // Ten or more digits without the 55 prefix are read as area code plus number. For
            // example, "11 98765-4321" gives a null ddi, "11" and "987654321".
            if (digits != null && digits.Length >= 10)
            {
                ddi = null;
                ddd = digits.Substring(0, 2);
                numero = digits.Substring(2);
                return;
            }
            // Fewer than ten digits cannot be split safely, so everything goes into numero and ddi
            // and ddd are left null.
            ddi = null; ddd = null; numero = digits;
        }
    }
}
