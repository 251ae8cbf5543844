/*
 * Probes whether the integrator can reach the property system configured for a company, and
 * records the outcome. A factory picks a checker from the company's integration configuration.
 * Database checkers open a connection and run a trivial query. The folder checker lists the input
 * folder and writes, then deletes, a file in the output folder. Any other setup gets a
 * not-monitored result. Each checker turns failures into an error result instead of throwing, and
 * the service stores the result's status and message code through the company repository.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using Oracle.ManagedDataAccess.Client;

namespace RaldeNo.Services.Integrator.Health
{
    /// <summary>
    /// Checks a Firebird database by opening a connection and running a single query against a
    /// system table.
    /// </summary>
    public sealed class FirebirdPmsHealthCheck : IPmsHealthCheck
    {
        private readonly string _connectionString;

        public FirebirdPmsHealthCheck(string connectionString)
        {
            _connectionString = connectionString;
        }

        public PmsHealthCheckResult Check()
        {
            // A blank connection string is reported as a configuration problem without trying to
            // connect, so it gets its own message code rather than the generic communication
            // error.
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                return PmsHealthCheckResult.Error(PmsCommunicationMessageCode.InvalidPmsDataConfiguration);
            }

            try
            {
                using (var connection = new FbConnection(_connectionString))
                {
                    connection.Open();
                    // The scalar value is discarded. Success only means that opening the
                    // connection and executing the query threw no exception.
                    using (var command = new FbCommand("SELECT 1 FROM RDB$DATABASE", connection))
                    {
                        command.ExecuteScalar();
                    }
                }

                return PmsHealthCheckResult.Working();
            }
            catch (Exception exception)
            {
                // Any exception, whether from opening or from the query, is logged and mapped to
                // the generic communication error, so Check itself does not throw for connection
                // failures.
                ErrorsLogger.LogError("PMS Health Check", "Erro ao validar a comunicação com o Firebird.", exception);
                return PmsHealthCheckResult.Error(PmsCommunicationMessageCode.GenericCommunicationError);
            }
        }
    }

    /// <summary>
    /// Uses the same probe pattern as the Firebird checker, with Oracle's DUAL table as the query
    /// target.
    /// </summary>
    public sealed class OraclePmsHealthCheck : IPmsHealthCheck
    {
        private readonly string _connectionString;

        public OraclePmsHealthCheck(string connectionString)
        {
            _connectionString = connectionString;
        }

        public PmsHealthCheckResult Check()
        {
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                return PmsHealthCheckResult.Error(PmsCommunicationMessageCode.InvalidPmsDataConfiguration);
            }

            try
            {
                using (var connection = new OracleConnection(_connectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT 1 FROM DUAL";
                        command.ExecuteScalar();
                    }
                }

                return PmsHealthCheckResult.Working();
            }
            catch (Exception exception)
            {
                ErrorsLogger.LogError("PMS Health Check", "Erro ao validar a comunicação com o Oracle.", exception);
                return PmsHealthCheckResult.Error(PmsCommunicationMessageCode.GenericCommunicationError);
            }
        }
    }

    /// <summary>
    /// Runs one health check for the company it was built with and pushes the result into the
    /// repository.
    /// </summary>
    public sealed class PmsCommunicationHealthService
    {
        private readonly Company _company;
        private readonly ICompanyRepository _companyRepository;

        public PmsCommunicationHealthService(Company company, ICompanyRepository companyRepository)
        {
            _company = company;
            _companyRepository = companyRepository;
        }

        public void CheckAndPublish()
        {
            try
            {
                // The checker is rebuilt on every call, so Create reads the company's integration
                // configuration afresh each time this runs.
                var health = PmsHealthCheckFactory.Create(_company).Check();
                _companyRepository.UpdatePmsCommunicationStatus(health.Status, health.MessageCode);
                ErrorsLogger.Log("Comunicação com PMS verificada | Status=" + health.Status + " | Mensagem=" + health.MessageCode);
            }
            catch (Exception exception)
            {
                // Failures from the factory, the check or the repository update are logged and
                // swallowed, so the caller keeps running. In that case no status is stored for
                // this round.
                ErrorsLogger.LogError(
                    "PMS Health Check",
                    "Falha ao verificar ou publicar a comunicação com o PMS. A integração continuará em execução.",
                    exception);
            }
        }
    }

    public static class PmsHealthCheckFactory
    {
        public static IPmsHealthCheck Create(Company company)
        {
            // A null company, or a company without integration configuration, gets the
            // not-monitored checker instead of an exception.
            var configuration = company?.IntegrationConfiguration;
            if (configuration == null)
            {
                return new UnsupportedPmsHealthCheck();
            }

            switch (configuration.Pms)
            {
                case IntegrationPms.Oracle:
                    return new OraclePmsHealthCheck(configuration.ConnectionString);
                case IntegrationPms.SqlServer:
                    return new SqlServerPmsHealthCheck(configuration.ConnectionString);
                case IntegrationPms.Firebird:
                    return new FirebirdPmsHealthCheck(configuration.ConnectionString);
                default:
                    // Enum values not matched above are split into two groups. File-based
                    // integrations get the folder checker built from the input and output paths,
                    // and everything else is not monitored.
                    return IsTxtFamily(configuration.Pms)
                        ? new TxtPmsHealthCheck(configuration.InputPath, configuration.OutputPath)
                        : new UnsupportedPmsHealthCheck();
            }
        }

        /// <summary>
        /// Returns true for exactly ten enum values, all of which use the folder checker.
        /// </summary>
        private static bool IsTxtFamily(IntegrationPms pms)
        {
            return pms == IntegrationPms.TXT
                || pms == IntegrationPms.Omnibees
                || pms == IntegrationPms.HotelMiL
                || pms == IntegrationPms.SiteMinder
                || pms == IntegrationPms.ReservationsOnline
                || pms == IntegrationPms.SynchroniseId
                || pms == IntegrationPms.Mysoft
                || pms == IntegrationPms.Omni
                || pms == IntegrationPms.Booking
                || pms == IntegrationPms.Expedia;
        }
    }

    /// <summary>
    /// Immutable pair of status and message code. The private constructor means results come only
    /// from the three factory methods, each with a fixed pairing; for example, Working always
    /// carries the None code.
    /// </summary>
    public sealed class PmsHealthCheckResult
    {
        private PmsHealthCheckResult(PmsCommunicationStatus status, PmsCommunicationMessageCode messageCode)
        {
            Status = status;
            MessageCode = messageCode;
        }

        public PmsCommunicationStatus Status { get; private set; }
        public PmsCommunicationMessageCode MessageCode { get; private set; }

        public static PmsHealthCheckResult Working()
        {
            return new PmsHealthCheckResult(PmsCommunicationStatus.Working, PmsCommunicationMessageCode.None);
        }

        public static PmsHealthCheckResult Error(PmsCommunicationMessageCode messageCode)
        {
            return new PmsHealthCheckResult(PmsCommunicationStatus.Error, messageCode);
        }

        /// <summary>
        /// Used for setups the factory cannot probe, so they stay distinct from real communication
        /// errors.
        /// </summary>
        public static PmsHealthCheckResult NotMonitored()
        {
            return new PmsHealthCheckResult(PmsCommunicationStatus.NotMonitored, PmsCommunicationMessageCode.PmsNotMonitoredByHealthCheck);
        }
    }

    /// <summary>
    /// SQL Server variant of the probe. Here a bare SELECT 1 runs without a FROM clause.
    /// </summary>
    public sealed class SqlServerPmsHealthCheck : IPmsHealthCheck
    {
        private readonly string _connectionString;

        public SqlServerPmsHealthCheck(string connectionString)
        {
            _connectionString = connectionString;
        }

        public PmsHealthCheckResult Check()
        {
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                return PmsHealthCheckResult.Error(PmsCommunicationMessageCode.InvalidPmsDataConfiguration);
            }

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand("SELECT 1", connection))
                    {
                        command.ExecuteScalar();
                    }
                }

                return PmsHealthCheckResult.Working();
            }
            catch (Exception exception)
            {
                ErrorsLogger.LogError("PMS Health Check", "Erro ao validar a comunicação com o SQL Server.", exception);
                return PmsHealthCheckResult.Error(PmsCommunicationMessageCode.GenericCommunicationError);
            }
        }
    }

    /// <summary>
    /// Checks a file-based integration. Both folders must exist, the input folder must be listable,
    /// and the output folder must accept a newly written file.
    /// </summary>
    public sealed class TxtPmsHealthCheck : IPmsHealthCheck
    {
        private readonly string _inputPath;
        private readonly string _outputPath;

        public TxtPmsHealthCheck(string inputPath, string outputPath)
        {
            // A blank path falls back to the application's base directory, so an unset folder is
            // checked against that directory rather than failing.
            _inputPath = ResolvePath(inputPath);
            _outputPath = ResolvePath(outputPath);
        }

        public PmsHealthCheckResult Check()
        {
            string temporaryFile = null;
            try
            {
                // A missing folder gets the same code as an I/O failure below, but no exception is
                // logged for it.
                if (!Directory.Exists(_inputPath) || !Directory.Exists(_outputPath))
                {
                    return PmsHealthCheckResult.Error(PmsCommunicationMessageCode.PmsFolderUnavailable);
                }

                // The listing result is unused. Only whether enumeration throws matters.
                Directory.GetFiles(_inputPath, "*", SearchOption.TopDirectoryOnly);
                // A new GUID in the name keeps probe files from different runs from colliding.
                temporaryFile = Path.Combine(_outputPath, ".jalbezo-pms-health-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(temporaryFile, "health");
                return PmsHealthCheckResult.Working();
            }
            catch (Exception exception)
            {
                ErrorsLogger.LogError("PMS Health Check", "Erro ao validar as pastas da integração TXT.", exception);
                return PmsHealthCheckResult.Error(PmsCommunicationMessageCode.PmsFolderUnavailable);
            }
            finally
            {
                // The probe file is deleted on both success and failure. temporaryFile is still
                // null if the method returned before building the name, and then nothing is
                // deleted. A delete failure is only logged and does not change the result already
                // returned.
                if (!string.IsNullOrEmpty(temporaryFile))
                {
                    try
                    {
                        if (File.Exists(temporaryFile))
                        {
                            File.Delete(temporaryFile);
                        }
                    }
                    catch (Exception exception)
                    {
                        ErrorsLogger.LogError("PMS Health Check", "Não foi possível remover o arquivo temporário da validação TXT.", exception);
                    }
                }
            }
        }

        private static string ResolvePath(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? AppDomain.CurrentDomain.BaseDirectory : path;
        }
    }

    /// <summary>
    /// Touches no resource and always reports NotMonitored.
    /// </summary>
    public sealed class UnsupportedPmsHealthCheck : IPmsHealthCheck
    {
        public PmsHealthCheckResult Check()
        {
            return PmsHealthCheckResult.NotMonitored();
        }
    }
}
