/*
 * Runs the Lotus access sync, the Checkin account statements and the Firebird health status
 * against a real Firebird server, each test on its own new database. Company JSON is set through
 * StandIn and then read back from its admin endpoints as accesses, statuses, heartbeats or
 * statements. Sync runs are triggered by calling the Lotus controller's private timer method
 * through reflection, so no timer needs to fire. Between runs the tests change rows directly with
 * SQL.
 */
using System.IO;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using Newtonsoft.Json;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator;
using RaldeNo.Services.Integrator.Integration.AccountStatementSources;
using RaldeNo.Services.Integrator.Integration.Controllers;
using RaldeNo.Services.Integrator.Integration.Extractors;
using RaldeNo.Services.Integrator.Services;
using StructureMap;
using Xunit;

namespace Integrator.Tests
{
    /// <summary>
    /// The Firebird PMSs (Lotus accesses, Checkin account statements, Firebird health) against the Firebird
    /// server that .ci/run installs and starts (127.0.0.1:3050, SYSDBA / $ISC_PASSWORD or masterkey), on a
    /// database made from Data/firebird.sql. Without that server these tests fail.
    /// </summary>
    public class FirebirdTests
    {
        /// <summary>
        /// These aliases give a custom select the column names the Lotus reader expects, so custom
        /// queries in the tests return the same shape as the view.
        /// </summary>
        private const string GuestColumns = "reserva as reservationId, apto as apartment, id_hospede as guestId, "
            + "nome_pax as name, chegada as startDate, partida as endDate";

        [Fact]
        public void LotusViewRowsBecomeAccessesAndFollowTheView()
        {
            using var db = new FirebirdDatabase();
            using var standIn = new StandIn();
            standIn.Configure(41, LotusCompany(db, null), "PmsOnly");

            // The controller is built from the company just loaded, so Configure must run before
            // LoadCompany for the new JSON to be seen.
            var controller = Program.CreateController(Program.LoadCompany(), ObjectFactory.GetInstance<IAccessRepository>());
            Synchronize(controller);

            // 1003 left an hour ago; "APTO 0102" keeps its digits
            Assert.Equal(new[] { "1001 102 ana maria souza souza/102 Open", "1002 205 bruno lima lima/205 Open" }, Accesses(standIn, 41));

            // After this update, reservation 1001 should get apartment 108 and the login reis,
            // since the login follows the surname.
            db.Execute("update hospedagens set apto = '0108', nome_pax = 'Ana Maria Souza Reis' where reserva = 1001");
            // The deleted row must turn 1002 into Closed rather than remove it, as the second
            // expected list shows.
            db.Execute("delete from hospedagens where reserva = 1002");
            // The stay starts now and ends three days later, so 1004 falls inside the open window
            // and shows as Open.
            db.Execute("insert into hospedagens values (1004, 4, '0310', 'Diego Alves', current_timestamp, dateadd(3 day to current_timestamp))");
            Synchronize(controller);

            Assert.Equal(new[]
            {
                "1001 108 ana maria souza reis reis/108 Open",
                "1002 205 bruno lima lima/205 Closed",
                "1004 310 diego alves alves/310 Open"
            }, Accesses(standIn, 41));
        }

        [Fact]
        public void LotusCustomSelectIsReadAndAFailedReadClosesNothing()
        {
            using var db = new FirebirdDatabase();
            using var standIn = new StandIn();
            // The custom select leaves out reservation 1002, so only 1001 becomes an access.
            standIn.Configure(42, LotusCompany(db, "select " + GuestColumns + " from hospedagens where reserva <> 1002"), "PmsOnly");
            Synchronize(Program.CreateController(Program.LoadCompany(), ObjectFactory.GetInstance<IAccessRepository>()));
            Assert.Equal(new[] { "1001 102 ana maria souza souza/102 Open" }, Accesses(standIn, 42));

            // Selecting from a table that does not exist makes the read fail. The expected result
            // is a log line with the access from the previous run left Open, not Closed.
            standIn.Configure(42, LotusCompany(db, "select " + GuestColumns + " from tabela_inexistente"), "PmsOnly");
            var log = CaptureConsole(() =>
                Synchronize(Program.CreateController(Program.LoadCompany(), ObjectFactory.GetInstance<IAccessRepository>())));

            Assert.Contains("Consulta de hóspedes ao PMS Lotus falhou", log);
            Assert.Equal(new[] { "1001 102 ana maria souza souza/102 Open" }, Accesses(standIn, 42));
        }

        [Fact]
        public void LotusWithoutConnectionStringIsLoggedAndStartsNothing()
        {
            using var standIn = new StandIn();
            standIn.Configure(43, "{\"IntegrationConfiguration\":{\"Pms\":4}}", "PmsOnly");

            // running is assigned inside the lambda so the started hotel can be disposed outside
            // CaptureConsole; the log is captured only while it starts.
            IDisposable running = null;
            var log = CaptureConsole(() => running = Program.StartSingleHotel("1.0"));
            using (running)
            {
                // WaitUntil polls the status endpoint until a status has been published, and only
                // then is the hotel disposed.
                StandIn.WaitUntil(() => standIn.Get("admin/web/companies/43/pms-statuses").Contains("\"Status\":2,\"MessageCode\":2"));
            }

            Assert.Contains("String de conexão para o banco de dados Lotus não definida!", log);
            // With no connection string, the endpoint must show no accesses at all.
            Assert.Equal("[]", standIn.Get("admin/web/companies/43/accesses"));
        }

        [Fact]
        public void CheckinCompanySendsItsAccountStatements()
        {
            using var db = new FirebirdDatabase();
            using var standIn = new StandIn();
            // EnableAccountStatement has to be true for this company to send statements.
            standIn.Configure(44, "{\"EnableAccountStatement\":true,\"IntegrationConfiguration\":{\"Pms\":6,\"ConnectionString\":\"" + db.ConnectionString + "\"}}", "PmsOnly");

            using (Program.StartSingleHotel("1.0"))
            {
                // Statements are sent in the background, so the test waits for the first non-empty
                // list before disposing the hotel.
                StandIn.WaitUntil(() => standIn.Get("admin/web/companies/44/account-statements") != "[]");
            }

            // Items are formatted with the invariant culture, so 35.5 keeps its decimal point
            // whatever culture the test runs under.
            var statements = JsonConvert.DeserializeObject<List<AccountStatement>>(standIn.Get("admin/web/companies/44/account-statements"));
            // grouped by apartment and account guest (no apartment: left out), then by point of sale, items by product
            Assert.Equal(new[]
            {
                "102 ANA MARIA SOUZA: FRIGOBAR[AGUA MINERAL 6 D 2025-03-11 08:00] RESTAURANTE[COUVERT 35.5 D 2025-03-10 20:10, JANTAR 120 D 2025-03-10 20:15]",
                "205 BRUNO LIMA: DIARIAS[DIARIA 300 D 2025-03-10 12:00, PAGAMENTO PIX 300 C 2025-03-11 09:30]",
                "205 CARLA LIMA: BAR[CAIPIRINHA 25 D 2025-03-10 22:00]"
            }, statements.Select(s => s.Apartment + " " + s.GuestName + ": " + string.Join(" ", s.PointsOfSale.Select(p =>
                p.Name + "[" + string.Join(", ", p.Items.Select(i =>
                    FormattableString.Invariant($"{i.Product} {i.Price} {i.Type} {i.DateTime:yyyy-MM-dd HH:mm}"))) + "]"))));
        }

        [Fact]
        public void CheckinSourceKeepsItsConnectionWhenAnotherIsDisposed()
        {
            using var db = new FirebirdDatabase();
            var company = new Company { IntegrationConfiguration = new IntegrationConfiguration { Pms = IntegrationPms.Checkin, ConnectionString = db.ConnectionString } };

            using var first = new CheckinAccountStatementSource(company);
            // A second source for the same company is created and disposed at once; first.Get must
            // still read all three guests afterwards.
            using (new CheckinAccountStatementSource(company)) { }

            Assert.Equal(new[] { "102 ANA MARIA SOUZA", "205 BRUNO LIMA", "205 CARLA LIMA" }, first.Get().Select(s => s.Apartment + " " + s.GuestName));
        }

        [Theory]
        [InlineData(true, "\"Status\":1,\"MessageCode\":0")]
        [InlineData(false, "\"Status\":2,\"MessageCode\":1")]
        public void FirebirdHealthReachesTheWebServer(bool reachable, string published)
        {
            using var db = new FirebirdDatabase();
            using var standIn = new StandIn();
            // Port 1 gives an unreachable server with every other connection setting unchanged,
            // which produces the second published status.
            var connectionString = reachable ? db.ConnectionString : new FbConnectionStringBuilder(db.ConnectionString) { Port = 1 }.ToString();
            standIn.Configure(45, "{\"IntegrationConfiguration\":{\"Pms\":4,\"ConnectionString\":\"" + connectionString + "\"}}", "PmsOnly");

            var company = Program.LoadCompany();
            // PublishStatus is called once, directly, so both the status and the heartbeat with
            // version "1.0" are on the server when it returns.
            new HotelPmsJobs(company, InternalApiCredential.FromBootstrapper(), ApplicationBootStrapper.IntegratorMode,
                ObjectFactory.GetInstance<ICompanyRepository>(), ObjectFactory.GetInstance<IAccountStatementRepository>(),
                new FilePmsSyncCheckpoint(), "1.0").PublishStatus();

            Assert.Contains(published, standIn.Get("admin/web/companies/45/pms-statuses"));
            Assert.Contains("\"Version\":\"1.0\"", standIn.Get("admin/web/companies/45/heartbeats"));
        }

        private static string LotusCompany(FirebirdDatabase db, string customSelect)
        {
            // login = surname, password = apartment
            return "{\"IntegrationConfiguration\":{\"Pms\":4,\"ConnectionString\":\"" + db.ConnectionString + "\","
                + "\"CustomSelect\":" + JsonConvert.ToString(customSelect) + ",\"LoginType\":3,\"PasswordType\":1}}";
        }

        // The method the controller's timer calls (LotusController._checkUpdates), called instead of waiting for it.
        private static void Synchronize(object controller)
        {
            // If the private method is renamed, GetMethod returns null and Invoke throws a
            // NullReferenceException, which fails every Lotus test.
            typeof(LotusController).GetMethod("_checkUpdates", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(controller, null);
        }

        private static string[] Accesses(StandIn standIn, int companyId)
        {
            // Each access becomes one line of reservation, apartment, name, login/password and
            // status. The lines are sorted, so assertions do not depend on the order the server
            // returns them in.
            return JsonConvert.DeserializeObject<List<Access>>(standIn.Get("admin/web/companies/" + companyId + "/accesses"))
                .Select(a => a.AdditionalInformation.IdReservation + " " + a.Apartment + " " + a.GuestName + " " + a.Login + "/" + a.Password + " " + a.Status)
                .OrderBy(a => a).ToArray();
        }

        private static string CaptureConsole(Action action)
        {
            // Console.Out is restored in finally, so a throwing action does not leave later tests
            // writing into this writer.
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previous);
            }
            // The text holds everything written to the process-wide console while the action ran,
            // from any thread.
            return writer.ToString();
        }

        /// <summary>A new database on the Firebird server, made from Data/firebird.sql, dropped at the end.</summary>
        private sealed class FirebirdDatabase : IDisposable
        {
            public FirebirdDatabase()
            {
                // A new GUID file name in the temp folder gives each test its own database. With
                // Pooling off, a disposed connection is closed rather than kept in a pool, so no
                // pooled connection is left when Dispose drops the database.
                ConnectionString = new FbConnectionStringBuilder
                {
                    DataSource = "127.0.0.1",
                    Port = 3050,
                    Database = Path.Combine(Path.GetTempPath(), "integrator-" + Guid.NewGuid().ToString("N") + ".fdb"),
                    UserID = "SYSDBA",
                    Password = Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "masterkey",
                    Pooling = false
                }.ToString();
                FbConnection.CreateDatabase(ConnectionString);

                // FbScript.Parse splits the file into statements, and FbBatchExecution runs them
                // in order on one connection.
                var script = new FbScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "firebird.sql")));
                script.Parse();
                using (var connection = new FbConnection(ConnectionString))
                {
                    var batch = new FbBatchExecution(connection);
                    batch.AppendSqlStatements(script);
                    batch.Execute();
                }
            }

            public string ConnectionString { get; }

            /// <summary>
            /// Each call opens its own connection and runs one statement, so a test can change rows
            /// between sync runs.
            /// </summary>
            public void Execute(string sql)
            {
                using (var connection = new FbConnection(ConnectionString))
                using (var command = new FbCommand(sql, connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }

            public void Dispose()
            {
                // DropDatabase deletes the database file, so a test leaves no database behind.
                FbConnection.DropDatabase(ConnectionString);
            }
        }
    }
}
