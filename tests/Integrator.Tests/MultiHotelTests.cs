/*
 * Runs the multi-hotel start end to end against StandIn and unit-tests the pieces it relies on.
 * StandIn receives each company's JSON. Configure returns settings that hold the hotel list and
 * the list's parse errors. Program.StartMultiHotel then starts only the companies that pass
 * MultiHotelCompanyValidator and don't conflict with an accepted one, and StartPendingHotels
 * retries the rest later. Refusals are checked through the newest integrator log. The remaining
 * tests call Validate, FindConflicts and IntegratorHotelSettings.FromIni directly.
 */
using System.IO;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator;
using RaldeNo.Services.Integrator.MultiHotel;
using Xunit;

namespace Integrator.Tests
{
    public class MultiHotelTests
    {
        /// <summary>
        /// Builds a company with Pms 2 (the value Validate accepts below), the given CmHotelId and
        /// a connection string on the given data source. Two calls with the same id and the default
        /// source describe the same hotel on the same database.
        /// </summary>
        private static string CmCompany(int cmHotelId, string dataSource = "127.0.0.1:1/XE")
        {
            return "{\"IntegrationConfiguration\":{\"Pms\":2,\"CmHotelId\":" + cmHotelId
                + ",\"ConnectionString\":\"Data Source=" + dataSource + ";User Id=cm;Password=x\"}}";
        }

        [Fact]
        public void StartsValidHotelsRefusesTheOthersAndRetriesPending()
        {
            // The variable is process-wide, so it is set before the start and cleared once the
            // integrator is disposed, keeping other tests from seeing it.
            Environment.SetEnvironmentVariable("JALBEZO_E2E_MULTI_HOTEL_INTERVAL_MS", "60000");
            using var standIn = new StandIn();
            standIn.Configure(1, CmCompany(10));
            standIn.Configure(2, CmCompany(20));
            // Same CmHotelId as company 1, and a data source differing only in case and a trailing
            // space, so it conflicts with company 1 and is refused for CmHotelId 10.
            standIn.Configure(3, CmCompany(10, "127.0.0.1:1/xe "));
            // Pms 1 with no connection string fails Validate with the not-CM reason that the log
            // check expects.
            standIn.Configure(4, "{\"IntegrationConfiguration\":{\"Pms\":1}}");
            // Hotels 1 to 5 each get an entry of company id, password and URL. Company 5 has no
            // configuration yet, so it can't start until it is configured later.
            var hotels = string.Join("\n", new[] { 1, 2, 3, 4, 5 }.Select(id => "Hotel" + id + "=" + id + ";senha;" + standIn.BaseUrl));
            // Hotel6's company id "x" is not a number, so parsing keeps five hotels and records
            // exactly one error.
            var settings = standIn.Configure(1, null, "PmsOnly", hotels: hotels + "\nHotel6=x;senha;" + standIn.BaseUrl);

            Assert.Equal(5, settings.Hotels.Count);
            Assert.Single(settings.Errors);
            using (var integrator = (MultiHotelIntegrator)Program.StartMultiHotel(settings, "2.0"))
            {
                // Starting runs in the background, so the test polls. Only 1 and 2 qualify: 3
                // conflicts with 1, 4 has the wrong PMS and 5 is unconfigured.
                StandIn.WaitUntil(() => integrator.RunningCompanyIds.Count == 2);
                Assert.Equal(new[] { 1, 2 }, integrator.RunningCompanyIds);
                // Heartbeats carry the version string given to StartMultiHotel, so "2.0" on both
                // companies shows each started hotel is reporting.
                StandIn.WaitUntil(() => standIn.Get("admin/web/companies/2/heartbeats").Contains("2.0"));
                Assert.Contains("2.0", standIn.Get("admin/web/companies/1/heartbeats"));

                standIn.Configure(5, CmCompany(50));
                // The check right after this call runs without waiting, so StartPendingHotels
                // starts 5 before it returns. Companies 3 and 4 still fail and stay out.
                integrator.StartPendingHotels();
                Assert.Equal(new[] { 1, 2, 5 }, integrator.RunningCompanyIds);
            }
            Environment.SetEnvironmentVariable("JALBEZO_E2E_MULTI_HOTEL_INTERVAL_MS", null);

            // Takes the log file with the greatest name among integrator-*.log as the one this run
            // wrote to.
            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Logs"), "integrator-*.log").Max());
            Assert.Contains("[Empresa 3] Multi-hotel | Hotel recusado: o CmHotelId 10", log);
            Assert.Contains("[Empresa 4] Multi-hotel | Hotel recusado: a empresa 4 não é TOTVS CM Oracle", log);
        }

        [Fact]
        public void MultiHotelModeDemandsPmsOnly()
        {
            using var standIn = new StandIn();
            var settings = standIn.Configure(1, null, "Default", hotels: "Hotel1=1;senha;" + standIn.BaseUrl);

            // Outside PmsOnly mode the multi-hotel start refuses and returns null instead of an
            // integrator.
            Assert.Null(Program.StartMultiHotel(settings, "2.0"));
        }

        [Theory]
        [InlineData(1, "Data Source=db;User Id=cm", 5, "não é TOTVS CM Oracle")]
        [InlineData(2, "", 5, "não tem string de conexão")]
        [InlineData(2, "Data Source=db;User Id=cm", null, "não tem CmHotelId")]
        [InlineData(2, "Data Source=db;User Id=cm", 0, "não tem CmHotelId")]
        [InlineData(2, "Data Source=db;User Id=cm", 5, null)]
        public void ValidatorRefusesWhatCmOracleLacks(int pms, string connectionString, int? cmHotelId, string reason)
        {
            var company = new Company
            {
                Id = 8,
                IntegrationConfiguration = new IntegrationConfiguration { Pms = (IntegrationPms)pms, ConnectionString = connectionString, CmHotelId = cmHotelId }
            };

            var rejection = MultiHotelCompanyValidator.Validate(company);

            // A null reason marks the complete case, for which Validate returns null, meaning no
            // rejection.
            if (reason == null)
                Assert.Null(rejection);
            else
                Assert.Contains(reason, rejection);
        }

        [Fact]
        public void ConflictsAreSameHotelOnTheSameOracle()
        {
            Func<int, string, int, Company> company = (id, connection, hotel) => new Company
            {
                Id = id,
                IntegrationConfiguration = new IntegrationConfiguration { ConnectionString = connection, CmHotelId = hotel }
            };
            // Company 1 is already accepted; the loaded companies are checked against it and
            // against each other.
            var accepted = new List<Company> { company(1, "Data Source=DB1;User Id=CM;Password=a", 10) };
            var loaded = new[]
            {
                company(2, "data source = db1 ; user id = cm ; password=b", 10),
                company(3, "Data Source=DB2;User Id=CM", 10),
                company(4, "Data Source=DB1;User Id=CM", 11),
                company(5, "Data Source=DB2;User Id=CM", 10)
            };

            // 2 matches 1 because the connection string matches after ignoring case, spaces around
            // '=' and ';' and the password. 3 is the first on DB2 with hotel 10, so only 5, which
            // repeats it, is reported. 4 differs in CmHotelId.
            Assert.Equal(new[] { 2, 5 }, MultiHotelCompanyValidator.FindConflicts(accepted, loaded).OrderBy(id => id));
        }

        [Fact]
        public void HotelSettingsReadEachEntryAndCollectErrors()
        {
            var ini = Path.GetTempFileName();
            // Hotel1 is complete. Hotel2 has an empty password, Hotel3 a non-numeric id and Hotel4
            // no URL, so each of these three adds an error and only company 11 is kept.
            File.WriteAllText(ini, "[Integrator.Hotels]\nMaxParallelHotels=2\nHotel1=11;a;http://127.0.0.1:1/\nHotel2=12;;http://127.0.0.1:1/\nHotel3=abc;b;http://x/\nHotel4=13;c\n");

            var settings = IntegratorHotelSettings.FromIni(new IniFile(ini));

            Assert.Equal(2, settings.MaxParallelHotels);
            Assert.Equal(11, settings.Hotels.Single().CompanyId);
            Assert.Equal(3, settings.Errors.Count);
            File.Delete(ini);
        }
    }
}
