/*
 * Checks, without writing anything or calling the reservation API, whether a company's
 * Oracle-backed PMS is ready for reservation import and guest-data export, and turns the findings
 * into a release verdict with detail lines, warnings and blocking errors. Run screens the company
 * and its configuration, loads the persisted sync checkpoint from an INI file, then gathers facts
 * through an injected query object or over a freshly opened Oracle connection, and hands them to
 * Evaluate. Evaluate is static and reads only its inputs and the machine clock: it appends details
 * section by section, adds errors and warnings, and ends through Finish, which derives the verdict
 * and appends a closing trailer. Guest data appears only as counts and masked examples. Any
 * exception during collection or evaluation becomes a blocked outcome with a diagnosis picked from
 * the exception message.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using RaldeNo.Services.Integrator.Integration.Extractors;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;

namespace RaldeNo.Services.Integrator.Integration.Diagnostics
{
    /// <summary>
    /// Diagnóstico somente leitura da importação de reservas Camareiro-Mor.
    /// Não chama a API JalbeZo.
    /// </summary>
    public sealed class TotvsCmOracleDiagnostic
    {
        /// <summary>
        /// Size of each send batch, used to estimate how many batches a load needs; AddVolumes
        /// applies it with a ceiling division.
        /// </summary>
        public const int ReservationSendBatchSize = 100;
        /// <summary>
        /// Default number of sample guests requested, also used when a constructor receives zero or
        /// a negative size.
        /// </summary>
        public const int DefaultSampleSize = 100;
        /// <summary>
        /// Lower bound for the share of sample guests with usable contact; below it AddCompleteness
        /// adds a blocking error.
        /// </summary>
        public const double ContactMinimumRatio = 0.30;
        /// <summary>
        /// Below this share but at or above the minimum, the contact check only adds a warning; at
        /// or above it nothing is added.
        /// </summary>
        public const double ContactWarningRatio = 0.50;

        /// <summary>
        /// Reservation statuses counted as creatable in the initial-load volume; every other status
        /// in the breakdown is reported as ignored.
        /// </summary>
        private static readonly int[] CreatableStatuses = new[] { 0, 1, 4 };

        /// <summary>
        /// Optional fact collector; when null, Run opens its own Oracle connection and uses
        /// OracleDiagnosticQueries.
        /// </summary>
        private readonly IOracleDiagnosticQueries _queries;
        private readonly int _sampleSize;

        /// <summary>
        /// No injected queries, so Run queries Oracle directly, using the default sample size.
        /// </summary>
        public TotvsCmOracleDiagnostic()
            : this(null, DefaultSampleSize)
        {
        }

        /// <summary>
        /// Lets a caller supply the fact collector, so Run never opens a connection itself, though
        /// the connection string is still required to be non-blank.
        /// </summary>
        public TotvsCmOracleDiagnostic(IOracleDiagnosticQueries queries)
            : this(queries, DefaultSampleSize)
        {
        }

        public TotvsCmOracleDiagnostic(IOracleDiagnosticQueries queries, int sampleSize)
        {
            _queries = queries;
            // Non-positive sizes fall back to the default, e.g. 0 or -5 become 100.
            _sampleSize = sampleSize > 0 ? sampleSize : DefaultSampleSize;
        }

        /// <summary>
        /// Caminho de produção: abre uma conexão, coleta os fatos e avalia.
        /// Não faz upsert, abertura, checkout, update nem delete.
        /// </summary>
        public TotvsCmOracleDiagnosticOutcome Run(Company company, bool cloudReachable)
        {
            // Either condition skips the whole check; Skip sets only the skip flag, the reason and
            // the summary.
            if (!cloudReachable || company == null)
                return Skip("Pulado: dados da empresa não foram carregados.");

            var config = company.IntegrationConfiguration;
            // Only companies configured for this PMS are checked; any other PMS, or no
            // configuration, returns a skip rather than a verdict.
            if (config == null || config.Pms != IntegrationPms.TotvsCamareiroMor)
                return Skip("Pulado: a empresa não usa PMS Cm (Oracle).");

            // A blank connection string blocks immediately, before the hotel id or checkpoint are
            // looked at, and without going through Finish, so no detail lines are added.
            if (string.IsNullOrWhiteSpace(config.ConnectionString))
                return new TotvsCmOracleDiagnosticOutcome
                {
                    Verdict = ReleaseVerdict.Bloqueado,
                    Summary = "ConnectionString Oracle não configurada.",
                    Diagnosis = "Configure a ConnectionString do PMS antes de habilitar o pré-check-in.",
                    Errors = { "ConnectionString Oracle não configurada." }
                };

            // Um identificador fora da faixa de IDHOTEL é tratado como configuração
            // incompleta, sem abrir conexão Oracle.
            if (!IsValidHotelId(config.CmHotelId))
            {
                // The checkpoint is still loaded so the configuration details include the sync
                // state; null facts never reach the sections because Evaluate rejects the hotel id
                // first.
                var missingState = LoadSyncState();
                var missingOutcome = Evaluate(company, missingState, null);
                // Marks that no Oracle query ran, unlike the two paths below.
                missingOutcome.QueriedOracle = false;
                return missingOutcome;
            }

            // Loaded outside the try block; LoadSyncState catches its own read and parse errors,
            // so a bad file yields a null timestamp rather than an exception.
            var syncState = LoadSyncState();

            try
            {
                TotvsCmOracleDiagnosticFacts facts;
                if (_queries != null)
                {
                    // Value is present here because IsValidHotelId above already required a value
                    // of at least 1.
                    facts = _queries.Collect(config.CmHotelId.Value, syncState.Timestamp, _sampleSize);
                }
                else
                {
                    // The connection is disposed as soon as the facts are collected and before
                    // evaluation, so no Oracle session stays open while the report is built.
                    using (var connection = new Oracle.ManagedDataAccess.Client.OracleConnection(config.ConnectionString))
                    {
                        connection.Open();
                        // The command timeout comes from ReadDbTimeout, which prefers the
                        // diagnostic-specific setting.
                        var queries = new OracleDiagnosticQueries(connection, ReadDbTimeout());
                        facts = queries.Collect(config.CmHotelId.Value, syncState.Timestamp, _sampleSize);
                    }
                }

                // Evaluation runs inside the try, so an exception thrown while evaluating is
                // reported as a query failure too.
                var outcome = Evaluate(company, syncState, facts);
                outcome.QueriedOracle = true;
                return outcome;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed Open or a timeout, becomes a blocked outcome;
                // Finish is not called, so no detail lines or verdict trailer are added.
                var outcome = new TotvsCmOracleDiagnosticOutcome
                {
                    QueriedOracle = true,
                    Verdict = ReleaseVerdict.Bloqueado,
                    Summary = "Falha ao validar a consulta de importação de reservas CM.",
                    Diagnosis = Diagnose(ex)
                };
                // The diagnosis is copied into Errors so callers reading only the error list still
                // see the cause.
                outcome.Errors.Add(outcome.Diagnosis);
                return outcome;
            }
        }

        /// <summary>
        /// Avaliação determinística dos fatos coletados.
        /// </summary>
        public static TotvsCmOracleDiagnosticOutcome Evaluate(Company company, DiagnosticSyncState syncState, TotvsCmOracleDiagnosticFacts facts)
        {
            // Static and independent of any instance, so it can be called with hand-built facts; a
            // null company or configuration leads to a null hotel id.
            var outcome = new TotvsCmOracleDiagnosticOutcome();
            var config = company == null ? null : company.IntegrationConfiguration;
            int? hotelId = config == null ? null : config.CmHotelId;

            // --- Configuração e estado da sincronização ---------------------
            AddConfigurationDetails(outcome, company, hotelId, facts, syncState);

            // Configuration details are written before this check, so even a blocked result shows
            // what was configured and the sync state.
            if (!IsValidHotelId(hotelId))
            {
                // Returning early here means none of the Oracle-based sections run without a valid
                // unit.
                outcome.Errors.Add("CmHotelId ausente ou inválido. A importação de reservas e a exportação de FNRH ficam bloqueadas até a unidade ser informada no Company Admin.");
                return Finish(outcome);
            }

            // Null facts come from Run's invalid-id path or from direct callers; both early
            // returns still pass through Finish so the verdict reflects the added error.
            if (facts == null)
            {
                outcome.Errors.Add("Não foi possível coletar os fatos Oracle do diagnóstico.");
                return Finish(outcome);
            }

            // --- Unidade ----------------------------------------------------
            if (!facts.HotelExists)
                outcome.Errors.Add("O IDHOTEL configurado não existe na tabela HOTEL. Quase certamente o identificador está errado.");
            else if (!string.IsNullOrWhiteSpace(facts.HotelName))
                outcome.Details.Add("Razão social / nome da unidade: " + facts.HotelName);

            // Listing every IDHOTEL's reservation count shows whether several units share the
            // database, with the configured unit marked.
            AddReservationCounts(outcome, hotelId.Value, facts);

            // Zero or a negative count is a blocking error, but evaluation continues so the
            // remaining sections still report.
            if (facts.ConfiguredHotelReservationCount <= 0)
                outcome.Errors.Add("O hotel configurado não tem nenhuma reserva em RESERVASFRONT. Quase certamente o identificador está errado.");

            // --- Timezone ---------------------------------------------------
            AddTimezone(outcome, facts);

            // --- Volumes ----------------------------------------------------
            AddVolumes(outcome, facts, syncState);

            // --- Amostras ---------------------------------------------------
            AddIsolation(outcome, hotelId.Value, facts);
            // The sample sections below all read SampleGuests; each treats a null list as empty.
            AddCompleteness(outcome, facts);
            AddAddressReadiness(outcome, facts);
            // Builds API payloads from the sample and validates them locally; rejections are
            // reported as details only, never as errors.
            AddContractValidation(outcome, facts);

            // --- Duração e escrita -----------------------------------------
            AddQueryDurations(outcome, facts);
            // Each missing write privilege becomes a blocking error.
            AddWritePrivileges(outcome, facts);

            // Appends the reported reason when present; otherwise the message simply ends with a
            // period.
            if (!facts.ReadContractValid)
                outcome.Errors.Add("O contrato de leitura (endereço residencial e telefone celular) não pôde ser validado"
                                   + (string.IsNullOrWhiteSpace(facts.ReadContractError) ? "." : ": " + facts.ReadContractError));

            // Finish derives the verdict from the error and warning counts accumulated above.
            return Finish(outcome);
        }

        /// <summary>
        /// Mapeamento do tipo de documento do PMS para o tipo da API.
        /// </summary>
        public static int? MapDocumentType(int? pmsCode)
        {
            // Null stays null so callers can tell a missing code from an unrecognized one.
            if (!pmsCode.HasValue)
                return null;
            // Mapping in short: -2 to 0, -1 to 1, 8 to 3; any other value, e.g. 5 or 0, maps to 4.
            if (pmsCode.Value == -2)
                return 0; // CPF, conforme TABVIP.LABEL.
            if (pmsCode.Value == -1)
                return 1; // CNPJ, conforme TABVIP.LABEL.
            if (pmsCode.Value == 8)
                return 3; // Passaporte, conforme TABVIP.LABEL.
            return 4; // Outros.
        }

        /// <summary>
        /// True only for the three codes MapDocumentType maps explicitly; null and every other code
        /// give false.
        /// </summary>
        public static bool IsRecognizedDocumentType(int? pmsCode)
        {
            return pmsCode == -2 || pmsCode == -1 || pmsCode == 8;
        }

        internal static bool IsValidHotelId(int? hotelId)
        {
            // Zero and negatives are rejected, e.g. 0 or -3 fail while 1 passes.
            return hotelId.HasValue && hotelId.Value >= 1;
        }

        // ----------------------------------------------------------------------
        // Saída e avaliação
        // ----------------------------------------------------------------------

        private static TotvsCmOracleDiagnosticOutcome Skip(string reason)
        {
            // Skipped outcomes never go through Finish, so Verdict keeps its default value and no
            // details are added.
            return new TotvsCmOracleDiagnosticOutcome
            {
                Skipped = true,
                SkipReason = reason,
                Summary = reason
            };
        }

        /// <summary>
        /// Every Evaluate path ends here, after all sections have added their lines.
        /// </summary>
        private static TotvsCmOracleDiagnosticOutcome Finish(TotvsCmOracleDiagnosticOutcome outcome)
        {
            // Both flags are handed to ReleaseGate, which chooses the verdict; the summary becomes
            // that verdict's label.
            outcome.Verdict = ReleaseGate.FromFlags(outcome.Errors.Count > 0, outcome.Warnings.Count > 0);
            outcome.Summary = VerdictLabel(outcome.Verdict);

            // Diagnosis joins all errors with spaces; with no errors it is left untouched.
            if (outcome.Errors.Count > 0)
                outcome.Diagnosis = string.Join(" ", outcome.Errors.ToArray());

            // Appends a trailer after all section details: separator, verdict, then the blocking
            // errors and warnings, each indented.
            outcome.Details.Add("------------------------------------------------------------------------");
            outcome.Details.Add("Veredito: " + VerdictLabel(outcome.Verdict));
            if (outcome.Errors.Count > 0)
            {
                outcome.Details.Add("Bloqueios:");
                foreach (var error in outcome.Errors)
                    outcome.Details.Add("  - " + error);
            }
            if (outcome.Warnings.Count > 0)
            {
                outcome.Details.Add("Ressalvas:");
                foreach (var warning in outcome.Warnings)
                    outcome.Details.Add("  - " + warning);
            }
            return outcome;
        }

        private static string VerdictLabel(ReleaseVerdict verdict)
        {
            // Any value other than the two released states is labelled blocked.
            switch (verdict)
            {
                case ReleaseVerdict.Liberado:
                    return "Liberado";
                case ReleaseVerdict.LiberadoComRessalvas:
                    return "Liberado com ressalvas";
                default:
                    return "Bloqueado";
            }
        }

        private static void AddConfigurationDetails(TotvsCmOracleDiagnosticOutcome outcome, Company company, int? hotelId, TotvsCmOracleDiagnosticFacts facts, DiagnosticSyncState syncState)
        {
            // The hotel id is formatted with the invariant culture so the output does not vary
            // with the machine locale.
            outcome.Details.Add("CmHotelId: " + (hotelId.HasValue ? hotelId.Value.ToString(CultureInfo.InvariantCulture) : "(não configurado)"));
            outcome.Details.Add("PreCheckinModuleEnabled: " + (company != null && company.PreCheckinModuleEnabled ? "true" : "false"));
            outcome.Details.Add("PreCheckinAutomaticInvitesEnabled: " + (company != null && company.PreCheckinAutomaticInvitesEnabled ? "true" : "false"));

            // Sync state is optional; without it the checkpoint lines are omitted.
            if (syncState != null)
            {
                outcome.Details.Add("pms-sync-state.ini: " + syncState.FilePath);
                // The round-trip "O" format keeps the kind and fractional seconds of the stored
                // timestamp.
                outcome.Details.Add("Última sincronização: " + (syncState.Timestamp.HasValue ? syncState.Timestamp.Value.ToString("O") : "(ausente)"));
                outcome.Details.Add("Origem do timestamp: " + syncState.Source);
                outcome.Details.Add("Próxima execução: " + (syncState.IsInitialLoad ? "carga inicial" : "incremental"));
            }

            // The only value Evaluate does not take from its inputs; it can be compared with the
            // Oracle clock values printed by AddTimezone.
            outcome.Details.Add("Horário UTC da máquina: " + DateTime.UtcNow.ToString("O"));

            // The unit name appears here only when the hotel was found; Evaluate adds it again in
            // the unit section.
            if (facts != null && !string.IsNullOrWhiteSpace(facts.HotelName) && facts.HotelExists)
            {
                outcome.Details.Add("Unidade no PMS: " + facts.HotelName);
            }
        }

        private static void AddReservationCounts(TotvsCmOracleDiagnosticOutcome outcome, int hotelId, TotvsCmOracleDiagnosticFacts facts)
        {
            outcome.Details.Add("Reservas por IDHOTEL no banco (evidência de banco compartilhado):");
            // Null or empty counts print one placeholder line and also skip the configured-unit
            // total.
            if (facts.ReservationsByHotel == null || facts.ReservationsByHotel.Count == 0)
            {
                outcome.Details.Add("  (nenhuma reserva encontrada em RESERVASFRONT)");
                return;
            }
            foreach (var row in facts.ReservationsByHotel)
            {
                // Integer comparison, so the marker follows the configured id exactly.
                var marker = row.HotelId == hotelId ? " ← unidade configurada" : string.Empty;
                outcome.Details.Add("  IDHOTEL " + row.HotelId + ": " + row.ReservationCount + marker);
            }
            outcome.Details.Add("Reservas da unidade configurada: " + facts.ConfiguredHotelReservationCount);
        }

        private static void AddTimezone(TotvsCmOracleDiagnosticOutcome outcome, TotvsCmOracleDiagnosticFacts facts)
        {
            // Oracle clock and zone values are shown as text; null prints a placeholder, so a
            // missing value never fails the check.
            outcome.Details.Add("SYSDATE Oracle: " + (facts.OracleSysDate ?? "(indisponível)"));
            outcome.Details.Add("SYSTIMESTAMP Oracle: " + (facts.OracleSysTimestamp ?? "(indisponível)"));
            outcome.Details.Add("SESSIONTIMEZONE: " + (facts.SessionTimeZone ?? "(indisponível)"));
            outcome.Details.Add("Checkpoint convertido para o fuso da sessão: " + (facts.CheckpointInSessionZone ?? "(indisponível)"));
        }

        private static void AddVolumes(TotvsCmOracleDiagnosticOutcome outcome, TotvsCmOracleDiagnosticFacts facts, DiagnosticSyncState syncState)
        {
            // Sums only the statuses in CreatableStatuses that are present in the breakdown;
            // absent statuses add nothing.
            long creatableTotal = 0;
            foreach (var status in CreatableStatuses)
            {
                long value;
                if (facts.InitialLoadByStatus != null && facts.InitialLoadByStatus.TryGetValue(status, out value))
                    creatableTotal += value;
            }

            // Example: 120 reservations with 110 creatable leaves 10 ignored; a negative
            // difference, when the breakdown exceeds the total, is clamped to 0.
            long ignored = facts.InitialLoadCount - creatableTotal;
            if (ignored < 0)
                ignored = 0;

            // Ceiling division: 250 reservations give (250 + 99) / 100 = 3 batches; 0 gives 0.
            var batches = facts.InitialLoadCount == 0
                ? 0
                : (int)((facts.InitialLoadCount + ReservationSendBatchSize - 1) / ReservationSendBatchSize);

            outcome.Details.Add("Carga inicial (saída prevista >= SYSDATE-2): " + facts.InitialLoadCount + " reservas");
            outcome.Details.Add("  seriam criadas no JalbeZo (status 0, 1 ou 4): " + creatableTotal);
            if (facts.InitialLoadByStatus != null)
            {
                // Statuses are listed in ascending order so the output is stable whatever the
                // dictionary order.
                foreach (var entry in facts.InitialLoadByStatus.OrderBy(p => p.Key))
                    outcome.Details.Add("    status " + entry.Key + ": " + entry.Value);
            }
            outcome.Details.Add("  seriam ignoradas na criação (outros status): " + ignored);
            outcome.Details.Add("  lotes de envio de até " + ReservationSendBatchSize + ": " + batches + " lote(s)");

            // Same ceiling division for the incremental count, e.g. 100 gives 1 batch and 101
            // gives 2.
            var incrementalBatches = facts.IncrementalCount == 0
                ? 0
                : (int)((facts.IncrementalCount + ReservationSendBatchSize - 1) / ReservationSendBatchSize);
            outcome.Details.Add("Ciclo incremental a partir do checkpoint atual: " + facts.IncrementalCount + " reservas (" + incrementalBatches + " lote(s))");
            // A null sync state falls into the else branch and prints the incremental message.
            if (syncState != null && syncState.IsInitialLoad)
                outcome.Details.Add("Sem checkpoint persistido; a próxima execução do serviço seria carga inicial.");
            else
                outcome.Details.Add("Há checkpoint persistido; a próxima execução do serviço seria incremental.");

            // More than 5000 reservations only adds a warning; volume alone never blocks.
            if (facts.InitialLoadCount > 5000)
                outcome.Warnings.Add("A carga inicial tem volume alto (" + facts.InitialLoadCount + " reservas); conferir a duração das consultas antes de ligar.");
        }

        private static void AddIsolation(TotvsCmOracleDiagnosticOutcome outcome, int hotelId, TotvsCmOracleDiagnosticFacts facts)
        {
            // Hotel ids in the sample are compared as trimmed text, with blank ids and null rows
            // skipped.
            var sampleHotels = DistinctHotels(facts.SampleGuests);
            outcome.Details.Add("IDHOTEL distintos na amostra da consulta de detalhes: " + sampleHotels.Count);

            // An empty sample is an error only when the unit has reservations; with zero
            // reservations the earlier count check has already blocked.
            if (facts.SampleGuests == null || facts.SampleGuests.Count == 0)
            {
                if (facts.ConfiguredHotelReservationCount > 0)
                    outcome.Errors.Add("A consulta de detalhes da amostra não retornou reservas; o isolamento entre unidades não pôde ser provado.");
                return;
            }

            // A non-empty sample whose rows all have blank hotel ids gives zero distinct ids and
            // also fails here.
            if (sampleHotels.Count != 1)
            {
                outcome.Errors.Add("A consulta de detalhes da amostra retornou " + sampleHotels.Count + " unidades distintas. O filtro por IDHOTEL não isolou a unidade configurada.");
                return;
            }

            // The configured id is converted to invariant text, so the PMS value must equal its
            // plain decimal form exactly.
            if (!string.Equals(sampleHotels[0], hotelId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
            {
                outcome.Errors.Add("A amostra de detalhes retornou IDHOTEL " + sampleHotels[0] + " em vez da unidade configurada " + hotelId + ".");
                return;
            }

            outcome.Details.Add("Isolamento entre hotéis: a amostra retornou uma única unidade.");
        }

        private static void AddCompleteness(TotvsCmOracleDiagnosticOutcome outcome, TotvsCmOracleDiagnosticFacts facts)
        {
            // A null sample becomes an empty list, so every count below is zero and every ratio
            // prints n/a.
            var guests = facts.SampleGuests ?? new List<DiagnosticGuestRow>();
            var total = guests.Count;

            outcome.Details.Add("Completude da amostra (" + total + " hóspedes), apenas contagens:");

            var withName = guests.Count(g => HasText(g.FirstName) && HasText(g.LastName));
            var withBirthdate = guests.Count(g => g.Birthdate.HasValue);
            var withDocument = guests.Count(g => HasText(g.DocumentNumber));
            // A document counts as recognized only when filled and its code is one of the three
            // mapped codes; a filled document with no code falls in neither this count nor the
            // next.
            var typeRecognized = guests.Count(g => HasText(g.DocumentNumber) && IsRecognizedDocumentType(g.DocumentTypePmsCode));
            var typeUnrecognized = guests.Count(g => HasText(g.DocumentNumber) && g.DocumentTypePmsCode.HasValue && !IsRecognizedDocumentType(g.DocumentTypePmsCode));
            var withEmail = guests.Count(g => HasText(g.Email));
            var plausibleEmail = guests.Count(g => EmailLooksPlausible(g.Email));
            var withPhone = guests.Count(g => HasText(g.Phone));
            // Cellular-origin phones are counted only when a phone value is actually present.
            var phoneFromCellular = guests.Count(g => g.PhoneFromCellular && HasText(g.Phone));
            var principal = guests.Count(g => g.IsPrincipal);
            // Usable contact means a plausible e-mail or any phone text; this count drives the
            // threshold check below.
            var usable = guests.Count(g => EmailLooksPlausible(g.Email) || HasText(g.Phone));

            outcome.Details.Add("  nome e sobrenome: " + FormatRatio(withName, total));
            outcome.Details.Add("  data de nascimento: " + FormatRatio(withBirthdate, total));
            outcome.Details.Add("  documento preenchido: " + FormatRatio(withDocument, total));
            outcome.Details.Add("  documento de tipo reconhecido (CPF/CNPJ/passaporte): " + FormatRatio(typeRecognized, total));
            outcome.Details.Add("  documento de tipo não reconhecido: " + FormatRatio(typeUnrecognized, total));
            outcome.Details.Add("  e-mail preenchido: " + FormatRatio(withEmail, total));
            outcome.Details.Add("  e-mail com formato plausível: " + FormatRatio(plausibleEmail, total));
            outcome.Details.Add("  telefone preenchido: " + FormatRatio(withPhone, total));
            outcome.Details.Add("  telefone vindo de linha de celular (TIPO = 'L'): " + FormatRatio(phoneFromCellular, total));
            outcome.Details.Add("  titular identificado: " + FormatRatio(principal, total));
            outcome.Details.Add("  contato utilizável (e-mail plausível ou telefone): " + FormatRatio(usable, total));

            AddMaskedExamples(outcome, guests);

            // An empty sample skips the threshold check, avoiding a division by zero and adding
            // neither error nor warning.
            if (total <= 0)
                return;

            // Example: 5 of 20 usable is 0.25, below 0.30, so blocking; 8 of 20 is 0.40, a
            // warning; 10 of 20 is 0.50, nothing added.
            var ratio = (double)usable / total;
            if (ratio < ContactMinimumRatio)
                outcome.Errors.Add("Completude de contato abaixo do mínimo aceitável (" + FormatPercent(usable, total) + ").");
            else if (ratio < ContactWarningRatio)
                outcome.Warnings.Add("Completude de contato apenas razoável (" + FormatPercent(usable, total) + ").");
        }

        /// <summary>
        /// Mostra apenas iniciais e comprimentos. Telefone, documento e e-mail
        /// nunca são exibidos por inteiro.
        /// </summary>
        private static void AddMaskedExamples(TotvsCmOracleDiagnosticOutcome outcome, IList<DiagnosticGuestRow> guests)
        {
            outcome.Details.Add("  exemplos mascarados (sem texto claro):");
            // Shows at most the first three non-null guests; null rows are skipped and not
            // counted.
            var shown = 0;
            foreach (var guest in guests)
            {
                if (guest == null)
                    continue;
                outcome.Details.Add("    hóspede: " + MaskToken(guest.FirstName) + " " + MaskToken(guest.LastName)
                                    + " | doc " + MaskSecret(guest.DocumentNumber)
                                    + " | e-mail " + MaskEmail(guest.Email)
                                    + " | tel " + MaskSecret(guest.Phone));
                shown++;
                if (shown >= 3)
                    break;
            }
            if (shown == 0)
                outcome.Details.Add("    (amostra vazia)");
        }

        private static string MaskToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "(vazio)";
            // Keeps only the first non-blank character, upper-cased: "  ana" becomes "A***".
            var first = char.ToUpperInvariant(value.Trim()[0]);
            return first + "***";
        }

        private static string MaskSecret(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "(vazio)";
            // Reveals only the trimmed length: " 12345 " becomes "***(5 caracteres)".
            return "***(" + value.Trim().Length + " caracteres)";
        }

        private static string MaskEmail(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "(vazio)";
            // Text without '@' is masked like any secret; any value with '@' prints the fixed
            // "***@***".
            if (!HasText(value) || value.IndexOf('@') < 0)
                return MaskSecret(value);
            return "***@***";
        }

        private static void AddAddressReadiness(TotvsCmOracleDiagnosticOutcome outcome, TotvsCmOracleDiagnosticFacts facts)
        {
            var guests = facts.SampleGuests ?? new List<DiagnosticGuestRow>();
            var total = guests.Count;

            // Pointer states are counted separately for valid, broken and absent.
            var pointerValid = guests.Count(g => g.ResidentialPointer == AddressPointerState.Valid);
            var pointerBroken = guests.Count(g => g.ResidentialPointer == AddressPointerState.Broken);
            var pointerAbsent = guests.Count(g => g.ResidentialPointer == AddressPointerState.Absent);
            // Guests without a valid residential pointer but with an address whose type matches
            // residential would be resolved by that lookup rather than by creating an address.
            var fallbackMatch = guests.Count(g => g.ResidentialPointer != AddressPointerState.Valid && g.HasResidentialTypeMatch);
            // A new address is counted when there is no valid pointer and no type match, or when
            // the valid pointer is shared with another purpose.
            var createNew = guests.Count(g => (g.ResidentialPointer != AddressPointerState.Valid && !g.HasResidentialTypeMatch)
                                              || (g.ResidentialPointer == AddressPointerState.Valid && g.ResidentialSharedWithOtherPurpose));
            var sharedPointer = guests.Count(g => g.ResidentialSharedWithOtherPurpose);
            var phoneExisting = guests.Count(g => g.HasCellularPhoneLine);
            // Every guest without an existing cellular line is counted as needing one inserted;
            // the result is clamped at zero.
            var phoneInsert = total - phoneExisting;
            if (phoneInsert < 0)
                phoneInsert = 0;

            outcome.Details.Add("Prontidão de endereço e telefone (sem escrever nada):");
            outcome.Details.Add("  ponteiro residencial válido: " + FormatRatio(pointerValid, total));
            outcome.Details.Add("  ponteiro residencial quebrado: " + FormatRatio(pointerBroken, total));
            outcome.Details.Add("  ponteiro residencial ausente: " + FormatRatio(pointerAbsent, total));
            outcome.Details.Add("  cairiam na busca por TIPOENDERECO contendo R: " + FormatRatio(fallbackMatch, total));
            outcome.Details.Add("  exigiriam criar endereço novo: " + FormatRatio(createNew, total));
            outcome.Details.Add("  endereço residencial compartilhado com comercial ou cobrança: " + FormatRatio(sharedPointer, total));
            outcome.Details.Add("  já possuem telefone de celular: " + FormatRatio(phoneExisting, total));
            outcome.Details.Add("  exigiriam inserir telefone de celular: " + FormatRatio(phoneInsert, total));
        }

        private static void AddContractValidation(TotvsCmOracleDiagnosticOutcome outcome, TotvsCmOracleDiagnosticFacts facts)
        {
            var payloads = BuildPayloads(facts.SampleGuests);
            // The validator's summary gives accepted, rejected and per-reason counts; the payloads
            // are never sent.
            var summary = ReservationContractValidator.Summarize(payloads);

            outcome.Details.Add("Validação de contrato da API (nada foi enviado):");
            outcome.Details.Add("  payloads montados: " + payloads.Count);
            outcome.Details.Add("  passariam: " + summary.AcceptedCount);
            outcome.Details.Add("  seriam rejeitados: " + summary.RejectedCount);
            // Reasons are sorted by key for stable output.
            foreach (var line in summary.RejectionsByReason.OrderBy(p => p.Key))
                outcome.Details.Add("    " + line.Key + ": " + line.Value);
        }

        private static void AddQueryDurations(TotvsCmOracleDiagnosticOutcome outcome, TotvsCmOracleDiagnosticFacts facts)
        {
            outcome.Details.Add("Duração de cada consulta:");
            // Null or empty timings print a placeholder and add no warning.
            if (facts.QueryTimings == null || facts.QueryTimings.Count == 0)
            {
                outcome.Details.Add("  (nenhuma consulta cronometrada)");
                return;
            }

            foreach (var timing in facts.QueryTimings)
            {
                // The cast truncates, e.g. 1234.9 ms prints as 1234ms.
                var milliseconds = (long)timing.Duration.TotalMilliseconds;
                outcome.Details.Add("  " + timing.Name + ": " + milliseconds + "ms");
                // Only strictly more than 60 seconds warns, so exactly 60 does not; slow queries
                // never block.
                if (timing.Duration.TotalSeconds > 60)
                    outcome.Warnings.Add("Consulta '" + timing.Name + "' durou " + milliseconds + "ms.");
            }
        }

        private static void AddWritePrivileges(TotvsCmOracleDiagnosticOutcome outcome, TotvsCmOracleDiagnosticFacts facts)
        {
            outcome.Details.Add("Privilégios de escrita exigidos pela exportação (ALL_TAB_PRIVS; não prova que a escrita funciona):");
            // An empty list reads as all required grants present; the header already notes that
            // grants do not prove writes succeed.
            if (facts.MissingWritePrivileges == null || facts.MissingWritePrivileges.Count == 0)
            {
                outcome.Details.Add("  INSERT e UPDATE presentes para PESSOA, PESSOAFISICA, HOSPEDE, DOCPESSOA, ENDPESS e TELENDPESS.");
                return;
            }
            foreach (var missing in facts.MissingWritePrivileges)
            {
                outcome.Details.Add("  ausente: " + missing);
                outcome.Errors.Add("Privilégio de escrita ausente: " + missing + ".");
            }
        }

        // ----------------------------------------------------------------------
        // Construção dos payloads no formato da API, sem chamar a API
        // ----------------------------------------------------------------------

        private static IList<RaldeNo.Services.Integrator.Integration.Entities.PmsReservationPayload> BuildPayloads(IList<DiagnosticGuestRow> guests)
        {
            // No guests yields no payloads, so the contract section reports zeros.
            if (guests == null || guests.Count == 0)
                return new List<RaldeNo.Services.Integrator.Integration.Entities.PmsReservationPayload>();

            var rows = new List<RaldeNo.Services.Integrator.Integration.Entities.PmsReservationGuestRow>();
            foreach (var guest in guests)
            {
                // Copies each sample row into the import's row type, mapping the PMS document code
                // through MapDocumentType so validation sees the API's document type.
                rows.Add(new RaldeNo.Services.Integrator.Integration.Entities.PmsReservationGuestRow
                {
                    HotelId = guest.HotelId,
                    ReservationId = guest.ReservationId,
                    RoomNumber = guest.RoomNumber,
                    CheckInExpected = guest.CheckInExpected,
                    CheckOutExpected = guest.CheckOutExpected,
                    Status = guest.Status,
                    GuestId = guest.GuestId,
                    IsPrincipal = guest.IsPrincipal,
                    FirstName = guest.FirstName,
                    LastName = guest.LastName,
                    DocumentNumber = guest.DocumentNumber,
                    DocumentType = MapDocumentType(guest.DocumentTypePmsCode),
                    Birthdate = guest.Birthdate,
                    Email = guest.Email,
                    Phone = guest.Phone
                });
            }

            // Grouping is delegated to the shared adapter helper, so the payload count comes from
            // that grouping rather than from the guest count.
            return TotvsCmSyncAdapterBase.GroupReservationRows(rows);
        }

        private static IList<string> DistinctHotels(IList<DiagnosticGuestRow> guests)
        {
            // A null list gives zero distinct hotels; Distinct keeps first-seen order.
            if (guests == null)
                return new List<string>();
            return guests
                .Where(g => g != null && !string.IsNullOrWhiteSpace(g.HotelId))
                .Select(g => g.HotelId.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        // ----------------------------------------------------------------------
        // Estado persistido da sincronização
        // ----------------------------------------------------------------------

        internal static DiagnosticSyncState LoadSyncState()
        {
            // The state file is looked up in the application's base directory, not the working
            // directory.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pms-sync-state.ini");
            var state = new DiagnosticSyncState { FilePath = path };

            // A missing file leaves the timestamp null and records that as the source.
            if (!File.Exists(path))
            {
                state.FileExists = false;
                state.Timestamp = null;
                state.Source = "arquivo inexistente";
                return state;
            }

            state.FileExists = true;
            try
            {
                var value = new IniFile(path).GetSetting("PmsSync", "LastSyncUtc");
                DateTime parsed;
                // RoundtripKind keeps a trailing Z or offset as written instead of converting the
                // value to local time.
                if (DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out parsed))
                {
                    state.Timestamp = parsed;
                    state.Source = "arquivo";
                    return state;
                }
            }
            catch
            {
                // Leitura oportunista: ausência ou formato inválido significa carga inicial.
            }

            // Reached when the value is blank or unparsable, or reading threw; the file exists but
            // offers no checkpoint.
            state.Timestamp = null;
            state.Source = "arquivo inválido ou ilegível";
            return state;
        }

        // ----------------------------------------------------------------------
        // Utilitários
        // ----------------------------------------------------------------------

        private static int ReadDbTimeout()
        {
            // Timeout do diagnóstico separado do ETL.
            int value;
            // The diagnostic setting wins; the shared setting is used only when the diagnostic key
            // is absent.
            var raw = ConfigurationManager.AppSettings["DiagnosticDbCommandTimeoutSeconds"]
                      ?? ConfigurationManager.AppSettings["DbCommandTimeoutSeconds"];
            // Absent keys or non-numeric values fall back to 120 seconds; any parsed integer is
            // returned as read.
            if (!int.TryParse(raw, out value))
                return 120;
            return value;
        }

        private static string Diagnose(Exception ex)
        {
            // Lower-cased so the codes match regardless of case; checks run in order and the first
            // match wins.
            var message = (ex.Message ?? string.Empty).ToLowerInvariant();
            if (message.Contains("ora-00942"))
                return "Uma tabela ou view exigida pela importação não existe para este usuário Oracle.";
            if (message.Contains("ora-01031"))
                return "O usuário Oracle não tem permissão para uma tabela ou coluna exigida pela importação.";
            // Any message containing "timeout" matches once the two codes above did not, covering
            // connection and command timeouts alike.
            if (message.Contains("timeout"))
                return "Timeout ao abrir conexão ou executar a consulta de reservas. Verifique sessões Oracle, pool e rede.";
            return "Falha na consulta somente leitura usada pela importação.";
        }

        private static bool HasText(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        private static bool EmailLooksPlausible(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;
            var at = email.IndexOf('@');
            return at > 0 && email.IndexOf('.', at + 1) > at + 1;
        }

        private static string FormatRatio(long part, long total)
        {
            // Example: 3 of 4 gives "3/4 (75.0%)"; with a total of 0 it gives "0/0 (n/a)".
            return part + "/" + total + " (" + FormatPercent(part, total) + ")";
        }

        private static string FormatPercent(long part, long total)
        {
            if (total <= 0)
                return "n/a";
            // One decimal and the invariant culture, so 1 of 3 prints "33.3%" on every locale.
            return (100.0 * part / total).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }
    }
}
