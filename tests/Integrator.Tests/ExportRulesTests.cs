/*
 * Tests the guest-export rules: the failure category and error code taken from an exception chain,
 * the reading of the export-ack HTTP status, the masking of guest data in failure text, and the
 * reservation contract summary. Each test calls static members directly with fixed inputs. The
 * only exception is the ack theory, which starts a local web server that answers with a fixed
 * status.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RaldeNo.Services.Core;
using RaldeNo.Services.Integrator.Integration.Diagnostics;
using RaldeNo.Services.Integrator.Integration.Entities;
using RaldeNo.Services.Integrator.Integration.Extractors;
using Xunit;

namespace Integrator.Tests
{
    public class ExportRulesTests
    {
        [Fact]
        public void FailureCategoryFollowsTheOracleErrorAndTheCode()
        {
            // A PmsWriteUncertainException gives Unknown even though it wraps a TimeoutException,
            // so it must be checked before the timeout rule that gives Temporary.
            Assert.Equal("Unknown", GuestExportFailure.Category(new PmsWriteUncertainException(new TimeoutException()), null));
            // A known error code such as LOCALITY_NOT_FOUND is enough to give Data, even when the
            // exception text is meaningless.
            Assert.Equal("Data", GuestExportFailure.Category(new Exception("x"), "LOCALITY_NOT_FOUND"));
            // The ORA code is found in the inner exception, not only in the outer message, so
            // wrapping an Oracle error keeps its category.
            Assert.Equal("Data", GuestExportFailure.Category(new Exception("wrap", new Exception("ORA-01400: cannot insert NULL")), null));
            Assert.Equal("Temporary", GuestExportFailure.Category(new Exception("ORA-12541: TNS:no listener"), null));
            Assert.Equal("Temporary", GuestExportFailure.Category(new TimeoutException(), null));
            // An ORA code that belongs to no rule falls back to Unknown rather than Data or
            // Temporary.
            Assert.Equal("Unknown", GuestExportFailure.Category(new Exception("ORA-00942: table does not exist"), null));
            // Code prefers the ORA code found in the exception chain over the fallback code passed
            // in.
            Assert.Equal("ORA-00942", GuestExportFailure.Code(new Exception("x", new Exception("ORA-00942: y")), "FALLBACK"));
        }

        /// <summary>
        /// Both 202 and 410 count as delivered, and 404 as rejected, so only some non-2xx statuses
        /// end as Delivered.
        /// </summary>
        [Theory]
        [InlineData(202, PmsExportAckDelivery.Delivered)]
        [InlineData(410, PmsExportAckDelivery.Delivered)]
        [InlineData(404, PmsExportAckDelivery.Rejected)]
        public void AckAcceptedOrAlreadyTakenIsDelivered(int status, PmsExportAckDelivery expected)
        {
            // Port 0 lets the OS choose a free port, and backend.Urls.Single() reads the address
            // actually bound once StartAsync has finished.
            var backend = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            backend.MapPost("/api/integration/pms/guests/export-ack", () => Results.StatusCode(status));
            backend.StartAsync().GetAwaiter().GetResult();
            try
            {
                var credential = new InternalApiCredential { BaseUrl = backend.Urls.Single(), CompanyId = 1, Password = "senha" };
                Assert.Equal(expected, PmsExportAckClient.DeliverAck(credential, 2, new PmsExportAckPayload { ReservationId = 11 }, "c1"));
            }
            finally
            {
                // The server is disposed in finally, so its port is released even when the
                // assertion fails.
                backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }

        [Fact]
        public void SanitizeHidesGuestDataQuotedValuesSecretsAndEmails()
        {
            // The first name and document number are in the text to be masked, while PmsGuestId
            // 777 is expected to stay visible.
            var guest = new PmsGuestExportPayload { FirstName = "Mariana", DocumentNumber = "12345678900", PmsGuestId = "777" };

            var text = GuestExportFailure.Sanitize(
                "Mariana doc 12345678900 id 777 val 'Rua X' Password=abc;User Id=cm; mail ana@x.com Marianas", guest);

            // Only whole-word matches are masked: "Mariana" becomes <omitido> but "Marianas" is
            // kept. The quoted value and the values after Password= and User Id= are masked too,
            // each up to its semicolon.
            Assert.Equal("<omitido> doc <omitido> id 777 val '<omitido>' Password=<omitido>;User Id=<omitido>; mail <email omitido> Marianas", text);
        }

        [Fact]
        public void ContractAcceptsOnlyReservationsWithIdAndAStableGuest()
        {
            // Reservation 1 is accepted through the second guest in Guests, and 2 through its
            // single Guest. Reservation 3 fails because its only guest id is blank. The blank-id
            // reservation is rejected despite PmsGuestId 7, and the null entry is rejected as
            // well.
            var summary = ReservationContractValidator.Summarize(new List<PmsReservationPayload>
            {
                new PmsReservationPayload { PmsReservationId = "1", Guests = new List<PmsGuestPayload> { new PmsGuestPayload(), new PmsGuestPayload { PmsGuestId = "9" } } },
                new PmsReservationPayload { PmsReservationId = "2", Guest = new PmsGuestPayload { PmsGuestId = "8" } },
                new PmsReservationPayload { PmsReservationId = "3", Guests = new List<PmsGuestPayload> { new PmsGuestPayload { PmsGuestId = " " } } },
                new PmsReservationPayload { PmsReservationId = " ", PmsGuestId = "7", Guest = new PmsGuestPayload() },
                null
            });

            Assert.Equal(2, summary.AcceptedCount);
            Assert.Equal(3, summary.RejectedCount);
            // The reservation with the blank id and the null entry together make up the two
            // rejections with no reservation id.
            Assert.Equal(2, summary.RejectionsByReason["sem identificador de reserva"]);
            Assert.Equal(1, summary.RejectionsByReason["sem hóspede com identificador estável"]);
        }
    }
}
