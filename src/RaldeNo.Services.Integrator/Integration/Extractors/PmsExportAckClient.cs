/*
 * Posts a per-guest export acknowledgement as JSON to the backend's export-ack endpoint and
 * reduces the result to Delivered, Rejected or RetryLater. The PostAck and TryPostAck overloads
 * all funnel into DeliverAck, supplying a null correlation id or bootstrapper credentials where
 * the caller omits them. Each call writes one log line with the status and elapsed milliseconds.
 * Response bodies appear in the log only as their length.
 */
using System;
using System.Net;
using RaldeNo.Services.Core;
using RaldeNo.Services.Integrator.Integration.Entities;
using Newtonsoft.Json;
using RestSharp;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Sends the TOTVS CM Oracle export ack to the backend, confirming the
    /// delivery of each exported guest.
    /// </summary>
    public static class PmsExportAckClient
    {
        public static void PostAck(int pmsType, PmsExportAckPayload ack)
        {
            PostAck(pmsType, ack, null);
        }

        /// <summary>
        /// Credentials are fetched through InternalApiCredential.FromBootstrapper on every call.
        /// </summary>
        public static void PostAck(int pmsType, PmsExportAckPayload ack, string correlationId)
        {
            PostAck(InternalApiCredential.FromBootstrapper(), pmsType, ack, correlationId);
        }

        public static void PostAck(
            InternalApiCredential credential,
            int pmsType,
            PmsExportAckPayload ack,
            string correlationId)
        {
            // The delivery outcome is discarded here, so only the log shows whether the ack got
            // through.
            TryPostAck(credential, pmsType, ack, correlationId);
        }

        /// <summary>
        /// Returns true when the backend confirmed the processing.
        /// </summary>
        public static bool TryPostAck(
            InternalApiCredential credential,
            int pmsType,
            PmsExportAckPayload ack,
            string correlationId)
        {
            // Rejected and RetryLater both return false, so callers of this method cannot tell a
            // final refusal from a transient failure.
            return DeliverAck(credential, pmsType, ack, correlationId) == PmsExportAckDelivery.Delivered;
        }

        /// <summary>
        /// Posts the ack and classifies the outcome: delivered on 200, 202 or 410 (an ack
        /// already taken), rejected on 400/404, and to be retried later on any other status or failure.
        /// </summary>
        public static PmsExportAckDelivery DeliverAck(
            InternalApiCredential credential,
            int pmsType,
            PmsExportAckPayload ack,
            string correlationId)
        {
            // Captured before the client is created, so the logged duration covers client setup,
            // serialization and the round trip, including on the exception path.
            DateTime startedAt = DateTime.UtcNow;
            string relativeUri = string.Format("api/integration/pms/guests/export-ack?pmsType={0}", pmsType);
            try
            {
                var client = credential.CreateClient();
                var request = new RestRequest(relativeUri, Method.POST);
                request.AddParameter("application/json", JsonConvert.SerializeObject(ack), ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);

                // A missing response is logged with status 0.
                int statusCode = response == null ? 0 : (int)response.StatusCode;
                bool delivered = response != null && (response.StatusCode == HttpStatusCode.OK
                    || response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Gone);
                if (!delivered)
                {
                    // The failure line carries the endpoint, status and body length, but not the
                    // reservation or guest ids.
                    ErrorsLogger.LogError("PmsExportAckClient", string.Format(
                        "[GuestExport][{0}] ACK rejeitado | Endpoint={1} Status={2} Duração={3}ms RespostaSanitizada={4}",
                        correlationId ?? "(sem-correlationId)",
                        relativeUri,
                        statusCode,
                        ElapsedMilliseconds(startedAt),
                        SanitizeResponse(response == null ? null : response.Content)));
                }
                else
                {
                    ErrorsLogger.Log(string.Format(
                        "[GuestExport][{0}] ACK aceito | ReservaId={1} GuestRegistrationId={2} | Endpoint={3} Status={4} Duração={5}ms",
                        correlationId ?? "(sem-correlationId)",
                        ack.ReservationId,
                        ack.GuestRegistrationId,
                        relativeUri,
                        statusCode,
                        ElapsedMilliseconds(startedAt)));
                }

                if (delivered)
                {
                    return PmsExportAckDelivery.Delivered;
                }
                // Only 400 and 404 are final. A null response, any 5xx, 401 or any other status
                // falls through to RetryLater.
                if (response != null
                    && (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.NotFound))
                {
                    return PmsExportAckDelivery.Rejected;
                }
                return PmsExportAckDelivery.RetryLater;
            }
            catch (Exception ex)
            {
                // Any exception, for example one from CreateClient or the JSON serialization, is
                // logged with the ack ids and mapped to RetryLater instead of propagating.
                ErrorsLogger.LogError("PmsExportAckClient", string.Format(
                    "[GuestExport][{0}] Exceção ao postar ACK | ReservaId={1} GuestRegistrationId={2} Endpoint={3} Duração={4}ms",
                    correlationId ?? "(sem-correlationId)",
                    ack.ReservationId,
                    ack.GuestRegistrationId,
                    relativeUri,
                    ElapsedMilliseconds(startedAt)),
                    ex);
                return PmsExportAckDelivery.RetryLater;
            }
        }

        private static string SanitizeResponse(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return "(vazia)";
            }
            // For example, a 512-character body is logged as "(corpo omitido; tamanho=512)". A
            // blank or null body logs "(vazia)".
            return string.Format("(corpo omitido; tamanho={0})", content.Length);
        }

        private static long ElapsedMilliseconds(DateTime startedAt)
        {
            // The cast truncates to whole milliseconds, so 12.9 ms logs as 12.
            return (long)(DateTime.UtcNow - startedAt).TotalMilliseconds;
        }
    }
}
