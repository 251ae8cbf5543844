/*
 * Sends one batch of reservations to the backend import endpoint with HTTP basic auth and turns
 * every outcome, including exceptions and timeouts, into a ReservationImportHttpResult instead of
 * throwing. A 200 body is then read for the imported and total counts, and IsAccepted compares
 * them with the number sent. Error texts hold only the status and the body length. The file also
 * holds the per-hotel send counters and the formatter for definitive-failure log lines.
 */
using System;
using System.Collections.Generic;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    public class ReservationImportApi : IReservationImportApi
    {
        /// <summary>
        /// 300000 ms is five minutes. It is set on the client and again on each request, for both
        /// the overall and the read/write timeouts.
        /// </summary>
        public const int HttpTimeoutMilliseconds = 300000;

        private readonly RestClient _client;
        private readonly IntegrationPms _pms;

        /// <summary>
        /// Reports the client's value, which the constructor sets to HttpTimeoutMilliseconds.
        /// </summary>
        public int TimeoutMilliseconds
        {
            get { return _client.Timeout; }
        }

        public ReservationImportApi(string baseUrl, string companyId, string password, IntegrationPms pms)
        {
            _pms = pms;
            _client = new RestClient(baseUrl)
            {
                Authenticator = new HttpBasicAuthenticator(companyId, password),
                Timeout = HttpTimeoutMilliseconds,
                ReadWriteTimeout = HttpTimeoutMilliseconds
            };
        }

        public ReservationImportHttpResult PostReservations(IList<PmsReservationPayload> reservations)
        {
            DateTime startedAt = DateTime.UtcNow;
            // _pms goes into the query string through string.Format's default text conversion.
            string relativeUri = string.Format("api/integration/pms/reservations?pmsType={0}", _pms);
            try
            {
                var request = new RestRequest(relativeUri, Method.POST);
                request.Timeout = HttpTimeoutMilliseconds;
                request.ReadWriteTimeout = HttpTimeoutMilliseconds;
                request.AddParameter("application/json", JsonConvert.SerializeObject(reservations), ParameterType.RequestBody);

                IRestResponse response = _client.Execute(request);
                return FromResponse(response, startedAt);
            }
            catch (Exception)
            {
                // Any exception becomes StatusCode 0 with a fixed message and no exception text,
                // so callers see it much like a missing response.
                return new ReservationImportHttpResult
                {
                    StatusCode = 0,
                    SanitizedError = "exceção HTTP (detalhe omitido)",
                    DurationMs = ElapsedMilliseconds(startedAt)
                };
            }
        }

        /// <summary>
        /// Checks run in order: null response, then timeout, then everything else. Only the last
        /// path builds the body-length text, and only a 200 reads the counts.
        /// </summary>
        private static ReservationImportHttpResult FromResponse(IRestResponse response, DateTime startedAt)
        {
            long durationMs = ElapsedMilliseconds(startedAt);
            if (response == null)
            {
                return new ReservationImportHttpResult { StatusCode = 0, SanitizedError = "sem resposta", DurationMs = durationMs };
            }
            if (response.ResponseStatus == ResponseStatus.TimedOut)
            {
                // A timeout keeps whatever status code the response reports, with the error text
                // "timeout".
                return new ReservationImportHttpResult { StatusCode = (int)response.StatusCode, SanitizedError = "timeout", DurationMs = durationMs };
            }

            int status = (int)response.StatusCode;
            var result = new ReservationImportHttpResult
            {
                StatusCode = status,
                SanitizedError = Sanitize(response),
                DurationMs = durationMs
            };

            if (status == 200)
            {
                // Results other than 200 leave Imported and Total null.
                ParseImported(response.Content, result);
            }
            return result;
        }

        /// <summary>
        /// A blank body, JSON that fails to parse, or a body without imported all leave Imported
        /// and Total null, which IsAccepted treats as accepted.
        /// </summary>
        private static void ParseImported(string content, ReservationImportHttpResult result)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }
            try
            {
                ImportResponseBody body = JsonConvert.DeserializeObject<ImportResponseBody>(content);
                if (body == null || body.imported == null)
                {
                    return;
                }
                // Total is copied only when imported is present, so a body with total but no
                // imported leaves both null.
                result.Imported = body.imported;
                result.Total = body.total;
            }
            catch (Exception)
            {
                // Corpo 200 fora do formato (ex.: HTML de um proxy) nao deixa de ser
                // sucesso de rede; apenas nao carrega contagem.
            }
        }

        private static string Sanitize(IRestResponse response)
        {
            if (response.ResponseStatus == ResponseStatus.TimedOut)
            {
                return "timeout";
            }
            int length = response.Content == null ? 0 : response.Content.Length;
            // For example, a 503 with a 40-character body becomes "HTTP 503 (corpo omitido;
            // tamanho=40)".
            return string.Format("HTTP {0} (corpo omitido; tamanho={1})", (int)response.StatusCode, length);
        }

        private static long ElapsedMilliseconds(DateTime startedAt)
        {
            return (long)(DateTime.UtcNow - startedAt).TotalMilliseconds;
        }

        private sealed class ImportResponseBody
        {
            // Tipos anulaveis separam "backend que nao informa a contagem" de
            // "backend que informa qualquer numero".
            public int? imported { get; set; }
            public int? total { get; set; }
        }
    }

    /// <summary>
    /// Resultado da tentativa de envio de UM lote.
    /// </summary>
    public class ReservationImportHttpResult
    {
        public int StatusCode { get; set; }

        /// <summary>
        /// Nulo quando o backend nao informa quantas reservas importou.
        /// </summary>
        public int? Imported { get; set; }

        public int? Total { get; set; }

        /// <summary>
        /// Descricao do resultado sem o corpo da resposta, apenas com seu tamanho.
        /// </summary>
        public string SanitizedError { get; set; }

        public long DurationMs { get; set; }

        /// <summary>
        /// So vira sucesso de fato quando o backend confirma ter validado as
        /// reservas enviadas. HTTP 200 sozinho poderia esconder um aceite parcial.
        /// </summary>
        public bool IsAccepted(int sentCount)
        {
            if (StatusCode != 200)
            {
                return false;
            }
            // A 200 that carries no count is accepted on its status alone.
            if (Imported == null)
            {
                return true;
            }
            // For example, with 50 sent, an imported count of 50 or 52 is accepted and 48 is not.
            return Imported.Value >= sentCount;
        }
    }

    /// <summary>
    /// Resultado do envio de um hotel inteiro, em lotes.
    /// </summary>
    public class ReservationImportSendResult
    {
        public int AcceptedCount { get; set; }
        public int DefinitiveFailureCount { get; set; }
        public int BatchCount { get; set; }
    }

    /// <summary>
    /// Formato unico da linha de FALHA_DEFINITIVA.
    /// </summary>
    public static class DefinitiveImportFailureFormatter
    {
        public static string Format(
            string pmsReservationId,
            string pmsGuestId,
            int attempts,
            string correlationId,
            string sanitizedError)
        {
            // Blank parts get fixed placeholders so every line keeps all five key=value fields.
            // For example, Format(null, "G1", 3, "c", "timeout") starts "FALHA_DEFINITIVA
            // pmsReservationId=(sem-id) pmsGuestId=G1 attempts=3".
            return string.Format(
                "FALHA_DEFINITIVA pmsReservationId={0} pmsGuestId={1} attempts={2} correlationId={3} error={4}",
                string.IsNullOrEmpty(pmsReservationId) ? "(sem-id)" : pmsReservationId,
                string.IsNullOrEmpty(pmsGuestId) ? "(sem-id)" : pmsGuestId,
                attempts,
                string.IsNullOrEmpty(correlationId) ? "(sem-correlationId)" : correlationId,
                string.IsNullOrEmpty(sanitizedError) ? "(sem-erro)" : sanitizedError);
        }
    }
}
