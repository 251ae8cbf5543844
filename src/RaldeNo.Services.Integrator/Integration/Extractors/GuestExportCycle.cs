/*
 * Runs one guest-export cycle. The fetch delegate gets the pending-export list for a PMS type, and
 * Execute logs the HTTP outcome. Execute stops on a missing or non-200 reply; otherwise it
 * deserializes the JSON body into guest payloads and passes them to a newly created sync adapter.
 * FetchPending builds a basic-auth RestSharp GET against the same endpoint, in the shape the fetch
 * delegate expects. Apart from the delegates given at construction, the class holds no state.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RaldeNo.Services.Integrator.Integration.Entities;
using RaldeNo.Services.Integrator.Integration.Interfaces;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// A null object or HasResponse false means there was no reply at all; Execute then logs status
    /// 0 and stops.
    /// </summary>
    public sealed class GuestExportResponse
    {
        public System.Net.HttpStatusCode StatusCode { get; set; }
        public string Content { get; set; }
        public bool HasResponse { get; set; }
    }

    /// <summary>
    /// Orchestrates the guest-export cycle with injected I/O so the flow
    /// (fetch → deserialize → write) can be unit tested without Oracle or HTTP.
    /// </summary>
    public sealed class GuestExportCycle
    {
        private readonly Func<RaldeNo.Services.Core.Entities.IntegrationPms, GuestExportResponse> _fetch;
        private readonly Func<IPmsSyncAdapter> _createAdapter;
        private readonly Action<string> _log;
        private readonly Action<string> _logError;

        /// <summary>
        /// Each delegate is required, so a null one fails at construction rather than partway
        /// through a cycle.
        /// </summary>
        public GuestExportCycle(
            Func<RaldeNo.Services.Core.Entities.IntegrationPms, GuestExportResponse> fetch,
            Func<IPmsSyncAdapter> createAdapter,
            Action<string> log,
            Action<string> logError)
        {
            _fetch = fetch ?? throw new ArgumentNullException("fetch");
            _createAdapter = createAdapter ?? throw new ArgumentNullException("createAdapter");
            _log = log ?? throw new ArgumentNullException("log");
            _logError = logError ?? throw new ArgumentNullException("logError");
        }

        public void Execute(RaldeNo.Services.Core.Entities.IntegrationPms pms, string correlationId)
        {
            DateTime httpStarted = DateTime.UtcNow;
            var response = _fetch(pms);
            int status = response == null || !response.HasResponse ? 0 : (int)response.StatusCode;
            string content = response == null ? null : response.Content;
            int contentLength = content == null ? 0 : content.Length;

            _log(string.Format(
                "[GuestExport][{0}] Consulta HTTP concluída | Endpoint=api/integration/pms/guests/pending-export?pmsType={1} | Status={2} | Duração={3}ms | RespostaTamanho={4}",
                correlationId, (int)pms, status, ElapsedMilliseconds(httpStarted), contentLength));

            // Only a real 200 continues. The body is logged by length only: a 500 with a
            // 312-character body logs RespostaSanitizada=(corpo omitido; tamanho=312).
            if (response == null || !response.HasResponse || response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                _logError(string.Format(
                    "[GuestExport][{0}] Falha ao buscar pending exports: {1} | RespostaSanitizada={2}",
                    correlationId, status, SanitizeResponse(content)));
                return;
            }

            // Nothing here catches a deserialization error, so a malformed 200 body throws out of
            // Execute before any adapter is created.
            var guests = JsonConvert.DeserializeObject<List<PmsGuestExportPayload>>(content);
            if (guests == null || guests.Count == 0)
            {
                _log(string.Format("[GuestExport][{0}] Nenhum hóspede pendente de export", correlationId));
                // With nothing pending, TotvsCmOracle still gets an adapter call with an empty
                // list; other PMS types skip the adapter.
                if (pms == RaldeNo.Services.Core.Entities.IntegrationPms.TotvsCmOracle)
                    _createAdapter().ExportGuests(new List<PmsGuestExportPayload>(), (int)pms, correlationId);
                return;
            }

            _log(string.Format(
                "[GuestExport][{0}] {1} hóspedes a exportar",
                correlationId, guests.Count));

            // The correlation id and numeric PMS type are passed along so the adapter's work is
            // tied to this cycle.
            _createAdapter().ExportGuests(guests, (int)pms, correlationId);
        }

        public static GuestExportResponse FetchPending(
            string webServerUrl, string companyId, string password,
            RaldeNo.Services.Core.Entities.IntegrationPms pms,
            long? exportCycle = null, string integratorVersion = null)
        {
            var client = new RestSharp.RestClient(webServerUrl)
            {
                Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(companyId, password)
            };
            string resource = string.Format(
                "api/integration/pms/guests/pending-export?pmsType={0}", (int)pms);
            // Cycle and version are appended together, and only when a cycle number is given; a
            // null version goes out as an empty value.
            if (exportCycle.HasValue)
                resource += "&exportCycle=" + exportCycle.Value + "&integratorVersion=" + Uri.EscapeDataString(integratorVersion ?? string.Empty);
            var request = new RestSharp.RestRequest(resource, RestSharp.Method.GET);
            var response = client.Execute(request);

            // Null only when RestSharp returns no response object. Otherwise HasResponse is true,
            // and any non-200 status, including an unset one after a transport error, fails
            // Execute's check.
            if (response == null)
                return null;

            return new GuestExportResponse
            {
                HasResponse = true,
                StatusCode = response.StatusCode,
                Content = response.Content
            };
        }

        private static long ElapsedMilliseconds(DateTime startedAt)
        {
            return (long)(DateTime.UtcNow - startedAt).TotalMilliseconds;
        }

        private static string SanitizeResponse(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return "(vazia)";
            return string.Format("(corpo omitido; tamanho={0})", content.Length);
        }
    }
}
