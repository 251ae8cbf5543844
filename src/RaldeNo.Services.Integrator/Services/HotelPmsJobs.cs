/*
 * Holds one company's credentials, repositories and sync checkpoint, and exposes one method per
 * scheduled job: status heartbeat, account statement, reservation import and guest export. Each
 * job first checks its Runs property, which delegates to the mode policies, and returns at once
 * when the job is not allowed. The account statement, import and export jobs catch and log their
 * own exceptions, so a failing job does not reach the scheduler. Import and export build a fresh
 * cycle object on each call and tag their logs with a short correlation id.
 */
using System;
using RaldeNo.Integration.Service.Mikrotik;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Extractors;
using RaldeNo.Services.Integrator.Health;

namespace RaldeNo.Services.Integrator.Services
{
    /// <summary>
    /// Per-hotel background work. The integrator mode decides which jobs may run.
    /// </summary>
    public sealed class HotelPmsJobs
    {
        private readonly Company _company;
        private readonly InternalApiCredential _credential;
        private readonly IntegratorMode _mode;
        private readonly ICompanyRepository _companyRepository;
        private readonly IAccountStatementRepository _accountStatementRepository;
        private readonly IPmsSyncCheckpoint _checkpoint;
        private readonly RaldeNo.Services.Integrator.Health.PmsCommunicationHealthService _healthService;
        private readonly string _version;

        public HotelPmsJobs(
            Company company,
            InternalApiCredential credential,
            IntegratorMode mode,
            ICompanyRepository companyRepository,
            IAccountStatementRepository accountStatementRepository,
            IPmsSyncCheckpoint checkpoint,
            string version)
        {
            // company, credential, companyRepository and checkpoint are required;
            // accountStatementRepository and version are stored as given, possibly null.
            _company = company ?? throw new ArgumentNullException("company");
            _credential = credential ?? throw new ArgumentNullException("credential");
            _mode = mode;
            _companyRepository = companyRepository ?? throw new ArgumentNullException("companyRepository");
            _accountStatementRepository = accountStatementRepository;
            _checkpoint = checkpoint ?? throw new ArgumentNullException("checkpoint");
            _version = version;
            // The health service exists only when the mode runs the PMS. PublishStatus checks
            // RunsStatus, which uses the same RunsPms test, before touching it, so the null value
            // is never used.
            _healthService = RaldeNo.Services.Core.IntegratorModePolicy.RunsPms(mode)
                ? new RaldeNo.Services.Integrator.Health.PmsCommunicationHealthService(company, companyRepository)
                : null;
        }

        public Company Company { get { return _company; } }

        public bool RunsStatus
        {
            get { return RaldeNo.Services.Core.IntegratorModePolicy.RunsPms(_mode); }
        }

        public bool RunsAccountStatement
        {
            get { return RaldeNo.Services.Integrator.Integration.Extractors.IntegratorTimerPolicy.RunsAccountStatement(_mode, _company.EnableAccountStatement); }
        }

        public bool RunsReservationImport
        {
            // The null-conditional operator passes a null PMS to the policy when the company has
            // no integration configuration.
            get {
                return RaldeNo.Services.Integrator.Integration.Extractors.IntegratorTimerPolicy.RunsReservationImport(
                    _mode, _company.IntegrationConfiguration?.Pms, _company.PreCheckinModuleEnabled);
            }
        }

        public bool RunsGuestExport
        {
            get {
                return RaldeNo.Services.Integrator.Integration.Extractors.IntegratorTimerPolicy.RunsGuestExport(
                    _mode, _company.IntegrationConfiguration?.Pms, _company.PreCheckinModuleEnabled);
            }
        }

        public void PublishStatus()
        {
            if (!RunsStatus) return;
            try { _companyRepository.UpdateIntegrationServiceStatus(_version); }
            catch (Exception ex) { ErrorsLogger.LogError("Status do serviço", "Não foi possível publicar o heartbeat do Integrator.", ex); }
            // Runs after the heartbeat whatever its outcome, but outside the try, so a failure
            // here reaches the caller.
            _healthService.CheckAndPublish();
        }

        public void UpdateAccountStatement()
        {
            if (!RunsAccountStatement) return;
            try { new AccountStatementService(_company, _accountStatementRepository).UpdatedAccountStatement(); }
            catch (Exception ex) { ErrorsLogger.LogError("Extrato de conta", "Problema na execução integração do extrato de contas", ex); }
        }

        public void ImportReservations()
        {
            // The id is created before the try so the catch can always include it in the log.
            var correlationId = NewCorrelationId();
            var cycleStart = DateTime.UtcNow;
            try
            {
                if (!RunsReservationImport) return;
                var pms = _company.IntegrationConfiguration.Pms;
                // The adapter factory and the sender are passed as delegates, all built from the
                // stored credential. The cycle creates the PMS adapter when it needs it, and each
                // send builds a new ReservationImportApi and sender.
                var cycle = new ReservationImportCycle(
                    () => PmsSyncAdapterFactory.Create(_company, _credential),
                    _checkpoint,
                    (reservations, id) => new ReservationImportSender(
                        new ReservationImportApi(_credential.BaseUrl, _credential.CompanyId.ToString(),
                            _credential.Password, pms),
                        new LineLoggerDefinitiveFailureLog()).Send(reservations, id),
                    ErrorsLogger.Log,
                    ErrorsLogger.LogError,
                    _credential.BaseUrl);
                cycle.Execute(pms, correlationId, cycleStart);
            }
            catch (Exception ex) { ErrorsLogger.LogError("Import de reservas TOTVS CM", string.Format("[correlationId={0}] Problema no ciclo de import", correlationId), ex); }
        }

        public void ExportGuests()
        {
            var correlationId = NewCorrelationId();
            try
            {
                if (!RunsGuestExport) return;
                // A journal is loaded only for CmNet when the Oracle export settings are not in
                // preview. In that case FetchPending asks for the cycle after the journal's, for
                // instance 42 when journal.Cycle is 41, plus the journal's Version; otherwise both
                // are null.
                var journal = _company.IntegrationConfiguration.Pms == IntegrationPms.CmNet
                    && !RaldeNo.Services.Integrator.Integration.Extractors.CmOracleExportSettings.Load().IsPreview
                    ? GuestExportJournal.ForCompany(_company)
                    : null;
                var cycle = new GuestExportCycle(
                    pms => GuestExportCycle.FetchPending(
                        _credential.BaseUrl, _credential.CompanyId.ToString(), _credential.Password, pms,
                        journal == null ? (long?)null : journal.Cycle + 1,
                        journal?.Version),
                    () => PmsSyncAdapterFactory.Create(_company, _credential),
                    ErrorsLogger.Log,
                    ErrorsLogger.LogError);
                cycle.Execute(_company.IntegrationConfiguration.Pms, correlationId);
            }
            catch (Exception ex) { ErrorsLogger.LogError("Export de hóspedes PMS", string.Format("[correlationId={0}] Problema no ciclo de export", correlationId), ex); }
        }

        /// <summary>
        /// Keeps the first 8 of the 32 hex digits of a new GUID formatted without hyphens; this is
        /// short for log lines but not guaranteed unique.
        /// </summary>
        private static string NewCorrelationId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
