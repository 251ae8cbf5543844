/*
 * Runs the single-hotel start path against the local host. With a known company, the program loads
 * it and publishes a PMS status and a heartbeat carrying the version it was given. With a company
 * the web host never received, StartSingleHotel returns null.
 */
using System.IO;
using RaldeNo.Services.Core;
using RaldeNo.Services.Integrator;
using Xunit;

namespace Integrator.Tests
{
    public class StartTests
    {
        [Fact]
        public void SingleHotelLoadsCompanyAndPublishesHeartbeatAndPmsStatus()
        {
            using var standIn = new StandIn();
            var folder = Directory.CreateTempSubdirectory().FullName;
            standIn.Configure(7, "{\"IntegrationConfiguration\":{\"Pms\":1,\"InputPath\":\"" + folder + "\",\"OutputPath\":\"" + folder + "\"}}");

            using (var running = Program.StartSingleHotel("9.8.7"))
            {
                Assert.NotNull(running);
                Assert.Equal(7, ApplicationBootStrapper.Company.Id);
                // The test polls until the status shows up rather than reading it once, since it
                // may be published some time after start.
                StandIn.WaitUntil(() => standIn.Get("admin/web/companies/7/pms-statuses").Contains("\"Status\":1"));
                Assert.Contains("9.8.7", standIn.Get("admin/web/companies/7/heartbeats"));
            }
        }

        [Fact]
        public void UnknownCompanyIsRefused()
        {
            using var standIn = new StandIn();
            // Passing null writes the ini for id 99 but posts no company.
            standIn.Configure(99, null);

            Assert.Null(Program.StartSingleHotel("1.0"));
        }
    }
}
