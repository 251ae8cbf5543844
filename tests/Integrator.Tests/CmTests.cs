/*
 * Tests for the CM integration on Oracle and SQL Server, at two levels. End-to-end runs start the
 * integrator with Program.StartSingleHotel against a StandIn web server, then check what reached
 * that server and what was appended to the day's log file. The remaining tests call single rules
 * directly: import batching and checkpointing, the export journal and its ACKs, guest query
 * choice, SQL alias uniqueness, reservation row grouping, address planning, export-mode settings,
 * the preview write guard, diagnostic verdicts, the self-check exit code, and the cross-thread
 * export lock. Each company id is used by one test, and export journals are deleted before and
 * after use so reruns start clean.
 */
using System.Data;
using System.IO;
using System.Text.Json.Nodes;
using RaldeNo.Integration.Service.Integration.Controllers;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator;
using RaldeNo.Services.Integrator.Integration.AccountStatementSources;
using RaldeNo.Services.Integrator.Integration.Diagnostics;
using RaldeNo.Services.Integrator.Integration.Entities;
using RaldeNo.Services.Integrator.Integration.Extractors;
using RaldeNo.Services.Integrator.Integration.Interfaces;
using StructureMap;
using Xunit;

namespace Integrator.Tests
{
    /// <summary>TOTVS CM on Oracle and SQL Server: the jobs as the start joins them, and the rules they rest on.</summary>
    public class CmTests
    {
        /// <summary>
        /// Port 1 on the loopback address is expected to have no listener, so every Oracle
        /// connection attempt throws and the failure paths run without any database.
        /// </summary>
        private const string UnreachableOracle = "Data Source=127.0.0.1:1/XE;User Id=x;Password=y";

        /// <summary>
        /// Pms 2 selects the Oracle variant and pms 3 the SQL Server variant; the third value is
        /// the driver exception type name that must show up in the log lines.
        /// </summary>
        [Theory]
        [InlineData(2, UnreachableOracle, "Oracle.ManagedDataAccess.Client.OracleException")]
        [InlineData(3, "Server=127.0.0.1,1;Database=cm;User Id=x;Password=y;Connect Timeout=1", "System.Data.SqlClient.SqlException")]
        public void UnreachableCmDatabaseFailsEachJobAndClosesNoAccess(int pms, string connectionString, string error)
        {
            using var s = new StandIn();
            // The ids are 42 and 43, so the two cases never share a journal file or company data
            // on the web server.
            int id = 40 + pms;
            DeleteJournal(id);
            // Pre-checkin and account statement are switched on so the export and statement jobs
            // run alongside the import and the PMS check.
            s.Configure(id, "{\"PreCheckinModuleEnabled\":true,\"EnableAccountStatement\":true,\"IntegrationConfiguration\":{\"Pms\":"
                + pms + ",\"ConnectionString\":\"" + connectionString + "\",\"CmHotelId\":1}}");
            // The repository comes from the static ObjectFactory container, and the same instance
            // is later passed to CreateController, so this is the access that Synchronize must
            // leave untouched.
            var accesses = ObjectFactory.GetInstance<IAccessRepository>();
            // An open access ending tomorrow; the end of the test checks that its stored Status is
            // still 0 after the failed synchronization.
            accesses.Add(new Access { Login = "101", Password = "silva", Apartment = 101, GuestName = "ana silva", Status = Status.Open,
                EndDate = DateTime.Now.AddDays(1), AdditionalInformation = new AdditionalInformation { IdReservation = 5, IdGuest = 9 } });
            // One queued guest export gives the export job work, so it has to post an ACK with
            // Success false.
            s.Post("admin/web/companies/" + id + "/pending-guest-exports?pmsType=" + pms,
                "{\"ReservationId\":11,\"GuestRegistrationId\":21,\"PmsReservationId\":\"500\",\"PmsGuestId\":\"900\",\"ExportProtocolVersion\":2,\"ExportRevision\":\"r1\"}");
            // Runs on the same day append to one log file, so only text written after this offset
            // is searched.
            long logStart = LogLength();

            // Disposing the started host stops the jobs before the controller is checked directly
            // below.
            using (Program.StartSingleHotel("1.0"))
            {
                // Polls for up to 60000 ms until all four signs appear: the import started with a
                // correlation id, the statement job logged the driver exception, the PMS check
                // reported Status=Error, and a failed ACK reached the web server.
                StandIn.WaitUntil(() =>
                {
                    var log = LogSince(logStart);
                    return log.Contains("[Empresa " + id + "] Import de reservas TOTVS CM | [correlationId=")
                        && log.Contains("[Empresa " + id + "] Extrato de conta | Problema na execução integração do extrato de contas | " + error)
                        && log.Contains("[Empresa " + id + "] Comunicação com PMS verificada | Status=Error")
                        && s.Get("admin/web/companies/" + id + "/export-acks").Contains("\"Success\":false");
                }, 60000);
            }

            // CreateController picks the controller type from the company's Pms value, as the next
            // assertion checks for both cases.
            var controller = Program.CreateController(ApplicationBootStrapper.Company, accesses);
            Assert.Equal(pms == 2 ? typeof(CmController) : typeof(SqlServerController), controller.GetType());
            // With the database unreachable, Synchronize returns false instead of throwing.
            Assert.False(pms == 2 ? ((CmController)controller).Synchronize() : ((SqlServerController)controller).Synchronize());
            // The abort message names the driver exception, which shows the failure stopped the
            // run before any access was closed.
            Assert.Contains("abortada sem fechar acessos. | " + error, LogSince(logStart));
            var stored = JsonNode.Parse(s.Get("admin/web/companies/" + id + "/accesses")).AsArray();
            // Single also proves that no access was added or removed on the web server.
            Assert.Equal(0, (int)stored.Single()["Status"]);
            // The cm-oracle journal (and with it exportCycle) is on for CM Oracle only; SQL Server posts its ACK directly.
            Assert.Equal(pms == 2, s.Get("admin/web/companies/" + id + "/pending-export-fetches").Contains("\"ExportCycle\":\"1\""));
            // Nothing was imported because every job failed at the database.
            Assert.Equal("[]", s.Get("admin/web/companies/" + id + "/reservations"));
            DeleteJournal(id);
        }

        /// <summary>
        /// 102 reservations whose last one has no guest id; the sender has to accept 101, give up
        /// on the last, and the checkpoint has to move forward on each run.
        /// </summary>
        [Fact]
        public void ImportCycleSendsInBatchesRetriesOneByOneAndAdvancesTheCheckpoint()
        {
            using var s = new StandIn();
            s.Configure(44, "{\"IntegrationConfiguration\":{\"Pms\":2}}");
            var rows = Enumerable.Range(1, 102).Select(i => new PmsReservationGuestRow
            {
                HotelId = "1", ReservationId = "r" + i, GuestId = i == 102 ? null : "g" + i, IsPrincipal = true, FullName = "Ana Silva"
            });
            // GroupReservationRows turns each row into its own reservation here, because every
            // ReservationId is different.
            var pms = new FakePms { Reservations = TotvsCmSyncAdapterBase.GroupReservationRows(rows).ToList() };
            var failures = new List<string>();
            // A fresh temporary directory means the first Execute finds no saved checkpoint.
            var checkpoint = new FilePmsSyncCheckpoint(Path.Combine(Directory.CreateTempSubdirectory().FullName, "pms-sync-state.ini"));
            ReservationImportSendResult sent = null;
            // The sender delegate keeps the result of the latest Send in sent, so the counts below
            // can be checked.
            var cycle = new ReservationImportCycle(() => pms, checkpoint,
                (list, cid) => sent = new ReservationImportSender(
                    new ReservationImportApi(s.BaseUrl, "44", "senha", IntegrationPms.TotvsCmOracle), new FailureLog(failures)).Send(list, cid),
                ErrorsLogger.Log, ErrorsLogger.LogError, s.BaseUrl);

            // The run time passed to Execute is the value the checkpoint has to store, not the
            // moment the run ends.
            var first = DateTime.UtcNow;
            cycle.Execute(IntegrationPms.TotvsCmOracle, "c1", first);

            // Since stays null, so the first run took FakePms's path without a time window because
            // no checkpoint existed.
            Assert.Null(pms.Since);
            // Counts are accepted 101, definitive failures 1 and batches 2.
            Assert.Equal(new[] { 101, 1, 2 }, new[] { sent.AcceptedCount, sent.DefinitiveFailureCount, sent.BatchCount });
            // The failing reservation is logged once, after 3 attempts, with its missing guest id
            // rendered as "(sem-id)" and the run's correlation id c1.
            Assert.Equal("r102|(sem-id)|3|c1", failures.Single());
            Assert.Equal(101, JsonNode.Parse(s.Get("admin/web/companies/44/reservations")).AsArray().Count);
            DateTime saved;
            Assert.True(checkpoint.TryLoad(out saved));
            // ToUniversalTime allows the loaded value to come back as local time while still
            // matching first exactly.
            Assert.Equal(first, saved.ToUniversalTime());

            // A second run with nothing to import still fetches since the saved checkpoint (first)
            // and then saves its own run time (first plus 2 minutes).
            pms.Reservations.Clear();
            cycle.Execute(IntegrationPms.TotvsCmOracle, "c2", first.AddMinutes(2));
            Assert.Equal(first, pms.Since.Value.ToUniversalTime());
            Assert.True(checkpoint.TryLoad(out saved));
            Assert.Equal(first.AddMinutes(2), saved.ToUniversalTime());
        }

        /// <summary>
        /// Three guests are exported while ACK delivery fails; their results have to wait in the
        /// journal and go out first on the next cycle.
        /// </summary>
        [Fact]
        public void ExportCycleJournalsAcksUntilTheWebServerTakesThem()
        {
            using var s = new StandIn();
            DeleteJournal(45);
            s.Configure(45, "{\"PreCheckinModuleEnabled\":true,\"IntegrationConfiguration\":{\"Pms\":2,\"ConnectionString\":\"" + UnreachableOracle + "\",\"CmHotelId\":1}}");
            var company = Program.LoadCompany();
            // Guest registrations 1, 2 and 3 go into the same reservation as one array, with PMS
            // guest ids 901 to 903.
            s.Post("admin/web/companies/45/pending-guest-exports?pmsType=2", "[" + string.Join(",", Enumerable.Range(1, 3).Select(g =>
                "{\"ReservationId\":11,\"GuestRegistrationId\":" + g + ",\"PmsReservationId\":\"500\",\"PmsGuestId\":\"90" + g + "\",\"ExportProtocolVersion\":2,\"ExportRevision\":\"r1\"}")) + "]");

            // This cycle fetches with a wrong password and has an adapter factory that throws, so
            // the test continues only if Execute returns normally without building an adapter.
            new GuestExportCycle(pms => GuestExportCycle.FetchPending(s.BaseUrl, "45", "errada", pms),
                () => throw new InvalidOperationException("sem hóspedes, sem adapter"), ErrorsLogger.Log, ErrorsLogger.LogError)
                .Execute(IntegrationPms.TotvsCmOracle, "401");

            AdapterWithoutDatabase adapter = null;
            // Each run reloads the journal, so FetchPending gets the next cycle number (Cycle + 1)
            // and the journal version; the web server records these as ExportCycle.
            Action<InternalApiCredential> run = credential =>
            {
                var journal = GuestExportJournal.ForCompany(company);
                new GuestExportCycle(pms => GuestExportCycle.FetchPending(s.BaseUrl, "45", "senha", pms, journal.Cycle + 1, journal.Version),
                    () => adapter = new AdapterWithoutDatabase(company, CmOracleExportSettings.Live(), credential),
                    ErrorsLogger.Log, ErrorsLogger.LogError).Execute(IntegrationPms.TotvsCmOracle, "x");
            };

            // Web server unreachable for ACKs: every result stays in the journal.
            run(new InternalApiCredential { BaseUrl = "http://127.0.0.1:1/", CompanyId = 45, Password = "senha" });
            // AdapterWithoutDatabase succeeds for guest 1, raises check-in-completed for 2 and
            // out-of-hotel-scope for 3, so all three are attempted.
            Assert.Equal(new[] { 1, 2, 3 }, adapter.Written);
            // The ACK credential points at port 1, so nothing reaches the web server and all three
            // outcomes stay in the journal.
            Assert.Equal("[]", s.Get("admin/web/companies/45/export-acks"));

            // Next cycle: the queued ACKs go first; only the data failure below its limit is tried again.
            run(InternalApiCredential.FromBootstrapper());
            // Guest 1 is committed and guest 2 is blocked, so neither is written again; only guest
            // 3, whose data failure count is under its limit, is retried.
            Assert.Equal(new[] { 3 }, adapter.Written);
            var acks = JsonNode.Parse(s.Get("admin/web/companies/45/export-acks")).AsArray().Select(a => a["Ack"]).ToList();
            // The first three ACKs come from the journal in their original order; the fourth is
            // guest 3's new failure. Out-of-scope maps to Failed with category Data, and check-in
            // completed maps to BlockedByCheckIn.
            Assert.Equal(new[] { "1:Committed:", "2:BlockedByCheckIn:", "3:Failed:Data", "3:Failed:Data" },
                acks.Select(a => a["GuestRegistrationId"] + ":" + a["Outcome"] + ":" + a["ErrorCategory"]));
            // The data failure count grows from 1 to 2 across the two ACKs for guest 3.
            Assert.Equal(new[] { 1, 2 }, acks.Skip(2).Select(a => (int)a["DataFailureCount"]));
            var pending = JsonNode.Parse(s.Get("admin/web/companies/45/pending-guest-exports")).AsArray().Where(p => (bool)p["Pending"]).ToList();
            // Guest 3 is the only export still pending, and the web server holds its failure count
            // of 2.
            Assert.Equal(3, (int)pending.Single()["Guest"]["GuestRegistrationId"]);
            Assert.Equal(2, (int)pending.Single()["Guest"]["DataFailureCount"]);
            Assert.Contains("\"ExportCycle\":\"2\"", s.Get("admin/web/companies/45/pending-export-fetches"));
            DeleteJournal(45);
        }

        /// <summary>
        /// CustomSelect wins over everything; otherwise a nonzero CmHotelId picks the
        /// hotel-filtered query with that id, and 0 falls back to the legacy query with no hotel
        /// parameter.
        /// </summary>
        [Fact]
        public void CmGuestQueryFollowsCustomSelectThenHotelAndReadsRows()
        {
            var configuration = new IntegrationConfiguration { CustomSelect = "SELECT 1 FROM DUAL", CmHotelId = 4 };
            var query = CmController.BuildGuestQuery(configuration);
            Assert.Equal(("SELECT 1 FROM DUAL", (int?)null), (query.Sql, query.HotelId));
            configuration.CustomSelect = null;
            query = CmController.BuildGuestQuery(configuration);
            Assert.Equal((CmController.HotelGuestsSql, (int?)4), (query.Sql, query.HotelId));
            configuration.CmHotelId = 0;
            query = CmController.BuildGuestQuery(configuration);
            Assert.Equal((CmController.LegacyGuestsSql, (int?)null), (query.Sql, query.HotelId));

            // A ":d" suffix makes a decimal column and ":s" a string column; only the part before
            // the colon becomes the column name.
            var table = new DataTable();
            foreach (var column in new[] { "numreserva:d", "coduh:s", "nome:s", "sobrenome:s", "idhospede:d", "email:s" })
                table.Columns.Add(column.Split(':')[0], column.EndsWith(":d") ? typeof(decimal) : typeof(string));
            // Ana's row ends with a DBNull email, and her surname field holds two words.
            table.Rows.Add(500m, "101", "Ana", "Maria Silva", 900m, DBNull.Value);
            table.Rows.Add(501m, "102", "Rui", "Costa", 901m, "rui@hotel.com");
            // ReadGuests works from the reader alone, so the repository argument can be null. Ana
            // becomes Name "Ana", Surname "Silva" (the last word of the surname field), FullName
            // "Ana Maria Silva" and an empty Email.
            var guests = new CmController(new Company { IntegrationConfiguration = configuration }, null).ReadGuests(table.CreateDataReader());

            Assert.Equal(new[] { "500|101|Ana|Silva|Ana Maria Silva|900|", "501|102|Rui|Costa|Rui Costa|901|rui@hotel.com" },
                guests.Select(g => string.Join("|", g.IdReservation, g.Apartment, g.Name, g.Surname, g.FullName, g.IdGuest, g.Email)));
            // TO_CHAR is an Oracle function, so it must not appear in the SQL Server statement
            // query.
            Assert.DoesNotContain("TO_CHAR", new SqlServerAccountStatement(new Company())._defaultSql);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AccountStatementDefaultQueryDeclaresEachAliasOnce(bool sqlServer)
        {
            var sql = sqlServer ? new SqlServerAccountStatement(new Company())._defaultSql : CmNetAccountStatementSource.DefaultSql;
            // Keeps only the text from the first FROM up to the first WHERE, which is where the
            // table aliases are declared.
            var from = sql.Substring(sql.IndexOf("FROM", StringComparison.Ordinal), sql.IndexOf("WHERE", StringComparison.Ordinal) - sql.IndexOf("FROM", StringComparison.Ordinal));
            // After each FROM, JOIN or comma, with an optional opening bracket, the regex captures
            // the second word. For example, "JOIN HOSPEDE H" yields "H"; names are upper-cased so
            // a case difference cannot hide a repeat.
            var aliases = System.Text.RegularExpressions.Regex.Matches(from, @"(?:FROM|JOIN|,)\s*\(?\s*\w+\s+(\w+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value.ToUpperInvariant()).ToList();

            // R, M, H, T, CF, L, U, PH, C, I, D, V, P
            Assert.Equal(13, aliases.Count);
            // The list equals its own Distinct only if no alias occurs twice.
            Assert.Equal(aliases.Distinct(), aliases);
        }

        /// <summary>
        /// The first two rows share reservation 10 and hotel 1, the third has reservation 10 in
        /// hotel 12, and a fourth row is built by hand.
        /// </summary>
        [Fact]
        public void ReservationRowsGroupByHotelAndReservationWithThePrincipalAsLegacyGuest()
        {
            var table = new DataTable();
            // 17 columns, all strings except column 10, which is decimal.
            for (int c = 0; c < 17; c++)
                table.Columns.Add("c" + c, c == 10 ? typeof(decimal) : typeof(string));
            table.Rows.Add("10", "101", null, null, "1", "100", "N", "Ana", "Silva", "123", -2m, null, null, null, "LOC", "1", "N10");
            table.Rows.Add("10", "101", null, null, "1", "101", "S", "Rui", "Costa", null, null, null, null, null, "LOC", "1", "N10");
            table.Rows.Add("10", "201", null, null, "12", "200", "N", "Eva", "Lima", "P9", 8m, null, null, null, null, "2", "N10");
            var reader = table.CreateDataReader();
            var rows = new List<PmsReservationGuestRow>();
            while (reader.Read())
                rows.Add(TotvsCmOracleSyncAdapter.ReadReservationGuestRow(reader));
            rows.Add(new PmsReservationGuestRow { HotelId = "1", ReservationId = "11", GuestId = "300", FullName = "Ana Maria Souza" });

            // Grouping uses both hotel and reservation, so the two reservation-10 groups stay
            // separate: "10|1|101|2" and "10|99|200|1".
            var reservations = TotvsCmSyncAdapterBase.GroupReservationRows(rows);

            // The first group's guest id is 101, from its second row, so the principal row
            // supplies the reservation's guest even when it is not first.
            Assert.Equal(new[] { "10|1|101|2", "10|99|200|1", "11|0|300|1" },
                reservations.Select(r => string.Join("|", r.PmsReservationId, r.Status, r.PmsGuestId, r.Guests.Count)));
            Assert.Equal(new int?[] { 0, null }, reservations[0].Guests.Select(g => g.DocumentType));
            Assert.Equal(3, reservations[1].Guest.DocumentType);
            // A full name with no separate parts is split into the first word and the rest: "Ana"
            // and "Maria Souza".
            Assert.Equal(("Ana", "Maria Souza"), (reservations[2].Guest.FirstName, reservations[2].Guest.LastName));
        }

        /// <summary>
        /// Each case gives the residential address id, the owned id, the commercial, billing,
        /// delivery and by-type ids, and the address and phone flags. The expected string reads
        /// create-new, update, move-pointer, then the existing id.
        /// </summary>
        [Theory]
        [InlineData("5", "5", null, null, null, null, true, false, "-U-:5")]
        [InlineData("5", "5.0", null, null, null, null, false, true, "---:5.0")]
        [InlineData("5", "5", null, null, "5", null, false, true, "C-M:")]
        [InlineData("5", "5", "5", null, null, null, false, false, "---:5")]
        [InlineData("5", "5", null, "5", null, "8", true, false, "-UM:8")]
        [InlineData("5", "5", null, "5", null, "8", false, false, "--M:8")]
        [InlineData(null, null, null, null, null, "8", true, false, "-UM:8")]
        [InlineData("0", null, null, "8", null, "8", false, false, "---:")]
        [InlineData("abc", null, null, null, null, null, false, true, "C-M:")]
        [InlineData(null, null, null, null, null, null, false, false, "---:")]
        public void ResidentialAddressIsReusedOnlyWhenOwnedAndNotShared(string residential, string owned, string commercial,
            string billing, string delivery, string byType, bool hasAddress, bool hasPhone, string expected)
        {
            // For example, "5" owned as "5" with an address to write gives "-U-:5" and reuses the
            // address; the same id also used for delivery gives "C-M:", a new address that the
            // pointer moves to.
            var plan = ResidentialAddressPlanner.Plan(residential, owned, commercial, billing, delivery, byType, hasAddress, hasPhone);
            Assert.Equal(expected, (plan.CreateNew ? "C" : "-") + (plan.UpdateFields ? "U" : "-") + (plan.MovePointer ? "M" : "-") + ":" + plan.ExistingAddressId);
        }

        /// <summary>
        /// With no file, or no Integration section, the mode is Live. Keys and values are trimmed
        /// and read case-insensitively, and "sim" switches on parameter values. A missing key, an
        /// unknown mode or a repeated key throws InvalidOperationException, which the test records
        /// as "erro".
        /// </summary>
        [Theory]
        [InlineData(null, "Live")]
        [InlineData("[Outra]\nCmOracleExportMode=Preview", "Live")]
        [InlineData("; teste\n[Integration]\nCmOracleExportMode = preview\nCmOracleExportPreviewIncludeParameterValues=sim", "Preview+valores")]
        [InlineData("[Integration]\n", "erro")]
        [InlineData("[Integration]\nCmOracleExportMode=Simulado", "erro")]
        [InlineData("[Integration]\nCmOracleExportMode=Live\nCmOracleExportMode=Preview", "erro")]
        public void ExportModeComesFromConfigInternal(string content, string expected)
        {
            // Each case gets its own temporary directory; when content is null the file is never
            // written, which exercises the missing-file case.
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "config-internal.ini");
            if (content != null)
                File.WriteAllText(path, content);
            string mode;
            try
            {
                var settings = CmOracleExportSettings.Load(path);
                mode = settings.Mode + (settings.IncludeParameterValues ? "+valores" : "");
            }
            catch (InvalidOperationException)
            {
                mode = "erro";
            }
            Assert.Equal(expected, mode);
        }

        [Fact]
        public void ShippedConfigIsLiveAndPreviewRefusesWritesWithoutTouchingOracle()
        {
            // The configuration shipped with the build has to load as Live.
            Assert.False(CmOracleExportSettings.Load().IsPreview);

            // The connection string is unreachable, so any answer below that needed Oracle would
            // have thrown instead.
            var company = new Company { Id = 46, IntegrationConfiguration = new IntegrationConfiguration { Pms = IntegrationPms.TotvsCmOracle, ConnectionString = UnreachableOracle, CmHotelId = 1 } };
            var preview = new AdapterWithoutDatabase(company, CmOracleExportSettings.Preview(), null);
            // Preview refuses UPDATE and DELETE, including lower-case SQL with leading spaces.
            Assert.Throws<InvalidOperationException>(() => preview.Scalar("UPDATE HOSPEDE SET NOME = :nome"));
            Assert.Throws<InvalidOperationException>(() => preview.Scalar("  delete from ENDPESS where IDENDERECO = :id"));
            // In preview, sequence NEXTVAL selects return negative numbers counting down from -1
            // across sequences, so made-up ids cannot clash with real ones.
            Assert.Equal(new[] { "-1", "-2" }, new[] { preview.Scalar("SELECT SEQPAIS.NEXTVAL FROM DUAL"), preview.Scalar("SELECT SEQENDPESS.NEXTVAL FROM DUAL") });
            // INSERT reports one affected row without running anything.
            Assert.Equal(1, preview.NonQuery("INSERT INTO PAIS (IDPAIS) VALUES (:id)"));
        }

        /// <summary>
        /// Each sample guest takes its hotel from the comma list, and the first withPhone guests
        /// get a phone. All in hotel 1 with every phone present gives Liberado; few phones gives
        /// warnings; no phones, a guest from another hotel, or a missing write privilege gives
        /// Bloqueado.
        /// </summary>
        [Theory]
        [InlineData("1,1", 2, false, ReleaseVerdict.Liberado)]
        [InlineData("1,1,1", 1, false, ReleaseVerdict.LiberadoComRessalvas)]
        [InlineData("1,1", 0, false, ReleaseVerdict.Bloqueado)]
        [InlineData("1,2", 2, false, ReleaseVerdict.Bloqueado)]
        [InlineData("1,1", 2, true, ReleaseVerdict.Bloqueado)]
        public void DiagnosticVerdictFollowsTheFacts(string sampleHotels, int withPhone, bool missingPrivilege, ReleaseVerdict expected)
        {
            var company = new Company { IntegrationConfiguration = new IntegrationConfiguration { Pms = IntegrationPms.TotvsCamareiroMor, CmHotelId = 1 } };
            var facts = new TotvsCmOracleDiagnosticFacts { HotelExists = true, ConfiguredHotelReservationCount = 5 };
            var hotels = sampleHotels.Split(',');
            for (int i = 0; i < hotels.Length; i++)
                facts.SampleGuests.Add(new DiagnosticGuestRow { HotelId = hotels[i], ReservationId = "r" + i, GuestId = "g" + i, FirstName = "A", LastName = "B", Phone = i < withPhone ? "5511999990000" : null });
            if (missingPrivilege)
                facts.MissingWritePrivileges.Add("INSERT em ENDPESS");

            var outcome = TotvsCmOracleDiagnostic.Evaluate(company, new DiagnosticSyncState(), facts);

            Assert.Equal(expected, outcome.Verdict);
            // Errors appear exactly when the verdict is Bloqueado, and warnings exactly when it is
            // LiberadoComRessalvas.
            Assert.Equal(expected == ReleaseVerdict.Bloqueado, outcome.Errors.Count > 0);
            Assert.Equal(expected == ReleaseVerdict.LiberadoComRessalvas, outcome.Warnings.Count > 0);
        }

        /// <summary>
        /// Oracle that cannot be reached, or a null CmHotelId, gives Bloqueado with exit code 1; a
        /// company on pms 3 is skipped with exit code 0.
        /// </summary>
        [Theory]
        [InlineData(2, "1", 1, "Veredito: Bloqueado", "Erro: Falha na consulta somente leitura usada pela importação.")]
        [InlineData(2, "null", 1, "Veredito: Bloqueado", "Erro: CmHotelId ausente ou inválido.")]
        [InlineData(3, "1", 0, "Veredito: Pulado", "Resumo: Pulado: a empresa não usa PMS Cm (Oracle).")]
        public void SelfCheckPrintsTheVerdictAndExitsWithTheReleaseGateCode(int pms, string cmHotelId, int exitCode, string verdict, string line)
        {
            using var s = new StandIn();
            s.Configure(47, "{\"IntegrationConfiguration\":{\"Pms\":" + pms + ",\"ConnectionString\":\"" + UnreachableOracle + "\",\"CmHotelId\":" + cmHotelId + "}}");
            // The console writer is restored in finally, so a SelfCheck that throws cannot leave
            // later tests writing into this StringWriter.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            int code;
            try { code = Program.SelfCheck(); }
            finally { Console.SetOut(console); }

            Assert.Equal(exitCode, code);
            Assert.Contains(verdict + Environment.NewLine, output.ToString());
            Assert.Contains(line, output.ToString());
            Assert.Contains("Código de saída: " + exitCode + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void SameOracleDatabaseSharesIdentityAndExportLock()
        {
            // A random host gives a mutex name of its own, so other runs holding a lock cannot
            // affect this test.
            var host = "cm-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var a = "Data Source=" + host.ToUpperInvariant() + ":1521/XE;User Id=CM;Password=um";
            var b = " user id = cm ;PASSWORD=dois; data source = " + host + ":1521/xe ";
            // The identity ignores key order, surrounding spaces, case and the password: data
            // source and user id lower-cased and joined by a pipe.
            Assert.Equal(host + ":1521/xe|cm", CmOracleConnectionIdentity.From(a));
            Assert.Equal(CmOracleConnectionIdentity.From(a), CmOracleConnectionIdentity.From(b));
            // A different user id on the same data source counts as a different identity.
            Assert.NotEqual(CmOracleConnectionIdentity.From(a), CmOracleConnectionIdentity.From("Data Source=" + host + ":1521/XE;User Id=OUTRO"));
            Assert.Equal(CmOracleExportLock.MutexName(a), CmOracleExportLock.MutexName(b));
            // The mutex name is derived from the identity, so a and b share one lock; its suffix
            // is 32 upper-case hex characters.
            Assert.Matches("^JalbeZoCmOracleExport_[0-9A-F]{32}$", CmOracleExportLock.MutexName(a));

            Exception waited = null;
            // Tries the lock on a new thread with a 200 ms wait and leaves either the exception or
            // null in waited.
            Action otherThread = () =>
            {
                // A thread of its own: the mutex is re-entrant for the thread that holds it.
                var thread = new Thread(() =>
                {
                    try { CmOracleExportLock.Acquire(b, TimeSpan.FromMilliseconds(200)).Dispose(); waited = null; }
                    catch (Exception ex) { waited = ex; }
                });
                thread.Start();
                thread.Join();
            };
            // While this thread holds a's lock, b's lock cannot be taken on the other thread and
            // times out; once it is released, the same attempt succeeds.
            using (CmOracleExportLock.Acquire(a))
            {
                otherThread();
                Assert.IsType<TimeoutException>(waited);
            }
            otherThread();
            Assert.Null(waited);
        }

        private static void DeleteJournal(int companyId)
        {
            // Journals live under export-state in the base directory as
            // cm-oracle-{companyId}.json.
            var path = Path.Combine(AppContext.BaseDirectory, "export-state", "cm-oracle-" + companyId + ".json");
            if (File.Exists(path))
                File.Delete(path);
        }

        private static string LogPath
        {
            // The log file name uses today's local date, so the tests read the file the integrator
            // writes to during the same day.
            get { return Path.Combine(AppContext.BaseDirectory, "Logs", string.Format("integrator-{0:yyyy-MM-dd}.log", DateTime.Now)); }
        }

        private static long LogLength()
        {
            return File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
        }

        private static string LogSince(long offset)
        {
            if (!File.Exists(LogPath))
                return string.Empty;
            // ReadWrite sharing lets the test read while the integrator still has the file open
            // for writing.
            using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(offset, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>The TOTVS CM Oracle adapter with its database work replaced: writes per guest id, preview SQL exposed.</summary>
        private sealed class AdapterWithoutDatabase : TotvsCmOracleSyncAdapter
        {
            /// <summary>
            /// Guest ids in the order ExportGuestToPms was called, including calls that then threw.
            /// </summary>
            public readonly List<int> Written = new List<int>();

            public AdapterWithoutDatabase(Company company, CmOracleExportSettings settings, InternalApiCredential credential)
                : base(company, settings, credential)
            {
            }

            /// <summary>
            /// Calls the protected QueryScalar with two null leading arguments, so the preview test
            /// passes only if preview answers without a database.
            /// </summary>
            public string Scalar(string sql)
            {
                return QueryScalar(null, null, "Teste", sql);
            }

            public int NonQuery(string sql)
            {
                return ExecuteNonQuery(null, null, "Teste", sql);
            }

            /// <summary>
            /// Replaces the database write: guest 2 raises check-in completed, guest 3 raises
            /// out-of-hotel-scope, and any other guest succeeds with empty resolved ids.
            /// </summary>
            protected override ResolvedPmsIds ExportGuestToPms(PmsGuestExportPayload guest)
            {
                Written.Add(guest.GuestRegistrationId);
                if (guest.GuestRegistrationId == 2)
                    throw new PmsCheckInCompletedException();
                if (guest.GuestRegistrationId == 3)
                    throw new GuestOutsideHotelScopeException(guest, 1);
                return new ResolvedPmsIds();
            }
        }

        /// <summary>Stands in for the PMS side of the import: hands out the reservations given and notes the window asked for.</summary>
        private sealed class FakePms : IPmsSyncAdapter
        {
            /// <summary>
            /// The test clears this list between runs to model an empty second fetch.
            /// </summary>
            public List<PmsReservationPayload> Reservations;
            /// <summary>
            /// Set only by the windowed fetch, so a null value shows the cycle used
            /// FetchRelevantReservations.
            /// </summary>
            public DateTime? Since;

            public IEnumerable<PmsReservationPayload> FetchReservationsSince(DateTime sinceUtc) { return FetchReservationsSince(sinceUtc, null); }
            public IEnumerable<PmsReservationPayload> FetchReservationsSince(DateTime sinceUtc, string correlationId) { Since = sinceUtc; return Reservations; }
            public IEnumerable<PmsReservationPayload> FetchRelevantReservations(string correlationId) { return Reservations; }
            /// <summary>
            /// Export is not part of the import cycle, so any export call fails the test.
            /// </summary>
            public void ExportGuests(List<PmsGuestExportPayload> guests, int pmsType) { throw new NotSupportedException(); }
            public void ExportGuests(List<PmsGuestExportPayload> guests, int pmsType, string correlationId) { throw new NotSupportedException(); }
        }

        private sealed class FailureLog : IDefinitiveFailureLog
        {
            private readonly List<string> _lines;

            public FailureLog(List<string> lines)
            {
                _lines = lines;
            }

            public void Record(string pmsReservationId, string pmsGuestId, int attempts, string correlationId, string sanitizedError)
            {
                // Keeps reservation id, guest id, attempts and correlation id, and leaves out the
                // sanitized error, so lines can be compared exactly.
                _lines.Add(string.Join("|", pmsReservationId, pmsGuestId, attempts, correlationId));
            }
        }
    }
}
