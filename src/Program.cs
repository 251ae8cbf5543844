/*
 * Starts the integrator and keeps it running until Ctrl+C or SIGTERM, or runs a one-shot release
 * check. Main sets the pt-BR culture and reads config.ini from the program folder. Configure then
 * copies the mode, web server URL, company id and password into ApplicationBootStrapper and
 * registers the REST repositories in ObjectFactory. Both steps must run before LoadCompany or any
 * repository is resolved. With "selfcheck", Main prints the Oracle diagnostic and returns its exit
 * code. Otherwise it starts either the multi-hotel integrator or, for a single hotel, the access
 * controller plus four periodic jobs, and disposes whatever was started when the stop event fires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using RaldeNo.Integration.Service.Integration.Controllers;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Controllers;
using RaldeNo.Services.Integrator.Integration.Diagnostics;
using RaldeNo.Services.Integrator.Integration.Extractors;
using RaldeNo.Services.Integrator.MultiHotel;
using RaldeNo.Services.Integrator.Services;
using StructureMap;

namespace RaldeNo.Services.Integrator
{
    /// <summary>
    /// Partida do Integrator: lê o config.ini ao lado do programa, carrega a empresa pelo servidor web e
    /// inicia as rotinas (um hotel, ou vários no modo multi-hotel) até Ctrl+C / SIGTERM.
    /// Com o argumento "selfcheck", roda o diagnóstico de release do CM Oracle e sai com o código do veredito.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Used as both the input and the output file name of the TXT controller; only the folders
        /// differ.
        /// </summary>
        public const string TxtFileName = "INTFRONT.TXT";

        public static int Main(string[] args)
        {
            // Datas escritas e lidas no formato dos hotéis (dd/MM/yyyy): o processo roda em pt-BR.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            // The assembly version is logged at startup and handed to the multi-hotel integrator
            // and to the jobs.
            var version = typeof(Program).Assembly.GetName().Version.ToString();
            // The path is resolved from the program folder, not the working directory. A missing
            // file yields no settings, so Configure falls back to mode Default, company id 0 and a
            // null URL.
            var ini = new IniFile(Path.Combine(AppContext.BaseDirectory, "config.ini"));
            var hotels = Configure(ini);

            // Checked after Configure because the self-check loads the company through the
            // registered repository and bootstrapper values. Only the first argument is checked,
            // and the match is case-sensitive.
            if (args.Length > 0 && args[0] == "selfcheck")
                return SelfCheck();

            var stop = new ManualResetEventSlim();
            // Cancelling the event keeps the process alive so the using blocks below can dispose
            // the running work before Main returns.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            // SIGTERM is handled the same way. The registration is disposed when the using ends.
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); }))
            using (var running = hotels.Hotels.Count > 0 || hotels.Errors.Count > 0
                ? StartMultiHotel(hotels, version)
                : StartSingleHotel(version))
            {
                // Multi-hotel mode is chosen when the settings list any hotel or any error. A null
                // result means startup failed (company not loaded, or the multi-hotel start
                // threw), and the process exits with code 1.
                if (running == null)
                    return 1;
                ErrorsLogger.Log("Integrator iniciado | Versão=" + version + " | Modo=" + ApplicationBootStrapper.IntegratorMode);
                // Blocks the main thread; the started work keeps running until a signal sets the
                // event.
                stop.Wait();
                ErrorsLogger.Log("Integrator encerrando.");
            }
            return 0;
        }

        public static IntegratorHotelSettings Configure(IniFile ini)
        {
            IntegratorMode mode;
            // The parse ignores case. When the value is missing or invalid, the out variable keeps
            // 0, which is IntegratorMode.Default. Numeric text such as "7" also parses, even
            // though 7 is not a defined member.
            Enum.TryParse(ini.GetSetting("Integrator", "Mode"), true, out mode);
            int companyId;
            // A missing or non-numeric CompanyId leaves 0.
            int.TryParse(ini.GetSetting("Integrator", "CompanyId"), out companyId);

            // These must be set before any repository is resolved, because the parameterless
            // repository constructors read them through InternalApiCredential.FromBootstrapper.
            ApplicationBootStrapper.IntegratorMode = mode;
            ApplicationBootStrapper.WebServerUrl = ini.GetSetting("Integrator", "WebServerUrl");
            ApplicationBootStrapper.CompanyId = companyId;
            ApplicationBootStrapper.WebServerPassword = ini.GetSetting("Integrator", "Password");

            // Each registration builds its repository inside a lambda, so the URL and credentials
            // are read from the bootstrapper when the instance is resolved, not when the container
            // is initialised.
            ObjectFactory.Initialize(x =>
            {
                x.For<ICompanyRepository>().Use(() => new CompanyRepository());
                x.For<IAccessRepository>().Use(() => new AccessRepository());
                x.For<IAccountStatementRepository>().Use(() => new AccountStatementRepository());
            });
            return IntegratorHotelSettings.FromIni(ini);
        }

        public static Company LoadCompany()
        {
            // Any failure is logged and turned into null. StartSingleHotel treats null as a failed
            // start; SelfCheck passes it on and reports that no company is available.
            try
            {
                var company = ObjectFactory.GetInstance<ICompanyRepository>().GetById(ApplicationBootStrapper.CompanyId);
                ApplicationBootStrapper.Company = company;
                return company;
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError("Partida", "Não foi possível carregar a empresa " + ApplicationBootStrapper.CompanyId + " do servidor web.", ex);
                return null;
            }
        }

        public static IDisposable StartMultiHotel(IntegratorHotelSettings hotels, string version)
        {
            // Any exception while building or starting the integrator is logged and returns null,
            // which makes Main exit with code 1.
            try
            {
                var integrator = MultiHotelIntegrator.FromConfiguration(hotels, ApplicationBootStrapper.IntegratorMode, version);
                integrator.Start();
                return integrator;
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError("Partida", "Não foi possível iniciar o modo multi-hotel.", ex);
                return null;
            }
        }

        public static IDisposable StartSingleHotel(string version)
        {
            // Without a company nothing is started, including the periodic jobs.
            var company = LoadCompany();
            if (company == null)
                return null;

            try
            {
                var controller = CreateController(company, ObjectFactory.GetInstance<IAccessRepository>());
                // CreateController returns null for PMS values outside its switch, such as
                // Omnibees or TotvsCm, and when the company has no IntegrationConfiguration. In
                // that case only the periodic jobs below run.
                if (controller != null)
                    controller.Initialize();
                else
                    ErrorsLogger.LogError("Partida", "Sem integração de acessos para o PMS " + company.IntegrationConfiguration?.Pms + ".");
            }
            catch (Exception ex)
            {
                // Os repositórios REST criam o cliente no construtor: sem a URL (ou sem o bloco de configuração do
                // PMS) a criação falha antes da checagem do Initialize. Registra e segue com os demais jobs.
                ErrorsLogger.LogError("Partida", "Não foi possível iniciar a integração de acessos do PMS "
                    + company.IntegrationConfiguration?.Pms + "; revise a configuração da empresa.", ex);
            }

            var jobs = new HotelPmsJobs(
                company,
                InternalApiCredential.FromBootstrapper(),
                ApplicationBootStrapper.IntegratorMode,
                ObjectFactory.GetInstance<ICompanyRepository>(),
                ObjectFactory.GetInstance<IAccountStatementRepository>(),
                new FilePmsSyncCheckpoint(),
                version);
            // This one-slot semaphore is handed to every job, so at most one holder can own it at
            // a time.
            var gate = new SemaphoreSlim(1, 1);
            var scope = HotelRuntime.ScopeOf(company.Id);
            // Each job gets the shared scope, a name, TimeSpan.Zero, its interval in milliseconds
            // from IntegratorIntervals, the jobs method it runs and the shared gate.
            var periodicJobs = new List<PeriodicJob>
            {
                new PeriodicJob(scope, "status", TimeSpan.Zero, TimeSpan.FromMilliseconds(IntegratorIntervals.StatusMs), jobs.PublishStatus, gate),
                new PeriodicJob(scope, "extrato de contas", TimeSpan.Zero, TimeSpan.FromMilliseconds(IntegratorIntervals.AccountStatementMs), jobs.UpdateAccountStatement, gate),
                new PeriodicJob(scope, "import de reservas", TimeSpan.Zero, TimeSpan.FromMilliseconds(IntegratorIntervals.ReservationImportMs), jobs.ImportReservations, gate),
                new PeriodicJob(scope, "export de hóspedes", TimeSpan.Zero, TimeSpan.FromMilliseconds(IntegratorIntervals.GuestExportMs()), jobs.ExportGuests, gate)
            };
            periodicJobs.ForEach(job => job.Start());
            // The Stopper is what Main disposes on shutdown; it disposes every job in the list.
            return new Stopper(periodicJobs);
        }

        public static IIntegratorController CreateController(Company company, IAccessRepository accessRepository)
        {
            var configuration = company.IntegrationConfiguration;
            // A null configuration makes the switch value null, which falls to default. Aliases
            // share values, so Pms = Oracle (2) reaches the TotvsCmOracle case and gets a
            // CmController.
            switch (configuration?.Pms)
            {
                case IntegrationPms.Txt:
                    // The TXT controller works only from the configured folders and file name,
                    // without the company or the access repository.
                    return new TxtController(configuration.Pms, configuration.InputPath, configuration.OutputPath, TxtFileName, TxtFileName);
                case IntegrationPms.TotvsCmOracle:
                    return new CmController(company, accessRepository);
                case IntegrationPms.TotvsCmSqlServer:
                    return new SqlServerController(company, accessRepository);
                case IntegrationPms.Firebird:
                    return new LotusController(company, accessRepository);
                case IntegrationPms.LotusApi:
                    return new LotusApiController(company, accessRepository);
                case IntegrationPms.Erbon:
                    return new ErbonController(company, accessRepository);
                case IntegrationPms.Silbeck:
                    return new SilbeckController(company, accessRepository);
                case IntegrationPms.CmWeb:
                    return new CmWebController(company, accessRepository);
                case IntegrationPms.AppHits:
                    return new AppHitsController(company, accessRepository);
                case IntegrationPms.ConceptPrime:
                    // The last three controllers receive only the access repository, not the
                    // company.
                    return new ConceptPrimeController(accessRepository);
                case IntegrationPms.DesbravadorFrontOffice:
                    return new DesbravadorFrontOfficeController(accessRepository);
                case IntegrationPms.DesbravadorLightWeb:
                    return new DesbravadorLightWebController(accessRepository);
                default:
                    return null;
            }
        }

        public static int SelfCheck()
        {
            var company = LoadCompany();
            // Runs even when the company could not be loaded; the second argument tells the
            // diagnostic whether it is available.
            var outcome = new TotvsCmOracleDiagnostic().Run(company, company != null);

            // A skipped run prints "Pulado" with its skip reason instead of the verdict and
            // summary.
            Console.WriteLine("Veredito: " + (outcome.Skipped ? "Pulado" : outcome.Verdict.ToString()));
            Console.WriteLine("Resumo: " + (outcome.Skipped ? outcome.SkipReason : outcome.Summary));
            foreach (var error in outcome.Errors)
                Console.WriteLine("Erro: " + error);
            foreach (var warning in outcome.Warnings)
                Console.WriteLine("Aviso: " + warning);
            foreach (var detail in outcome.Details)
                Console.WriteLine("Detalhe: " + detail);

            // The arguments passed are: whether the check ran, whether it was skipped even though
            // a company was loaded, whether the verdict is Bloqueado, whether it is
            // LiberadoComRessalvas, and a constant false.
            var exitCode = ReleaseGate.ResolveProcessExitCode(
                !outcome.Skipped,
                outcome.Skipped && company != null,
                outcome.Verdict == ReleaseVerdict.Bloqueado,
                outcome.Verdict == ReleaseVerdict.LiberadoComRessalvas,
                false);
            Console.WriteLine("Código de saída: " + exitCode);
            return exitCode;
        }

        /// <summary>
        /// Turns the list of jobs into the single IDisposable that Main's using block expects.
        /// </summary>
        private sealed class Stopper : IDisposable
        {
            private readonly List<PeriodicJob> _jobs;

            public Stopper(List<PeriodicJob> jobs)
            {
                _jobs = jobs;
            }

            public void Dispose()
            {
                _jobs.ForEach(job => job.Dispose());
            }
        }
    }
}
