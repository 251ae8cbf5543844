/*
 * Sends reservations to the web server. ImportLine parses one RSV line and ImportPayload wraps one
 * payload, and both end in PostReservations. PostReservations posts the whole list as one JSON
 * array with basic authentication. Results come back as a bool, and the failures these methods
 * catch are logged.
 */
using System;
using System.Collections.Generic;
using RaldeNo.Services.Core;
using RaldeNo.Services.Integrator.Integration.Entities;
using RaldeNo.Services.Integrator.Integration.Interfaces;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Lê linhas RSV do TXT (INTFRONT.TXT) e envia para o servidor web JalbeZo.
    /// </summary>
    public static class TxtReservationImporter
    {
        public static bool ImportLine(string line)
        {
            PmsReservationPayload payload;
            string error;
            if (!TxtReservationParser.TryParse(line, out payload, out error))
            {
                // An invalid line is logged with the parser's reason and nothing is posted.
                ErrorsLogger.LogError("TXT RSV", $"Linha inválida: {line}. {error}");
                return false;
            }

            return ImportPayload(payload);
        }

        public static bool ImportPayload(PmsReservationPayload payload)
        {
            if (payload == null)
                return false;

            return PostReservations(new List<PmsReservationPayload> { payload });
        }

        public static bool PostReservations(IList<PmsReservationPayload> payloads)
        {
            // Null or empty input counts as success, and no request is made.
            if (payloads == null || payloads.Count == 0)
                return true;

            var pmsType = ApplicationBootStrapper.Company.IntegrationConfiguration.Pms;
            // The first 8 hex characters of a new GUID, used only to tie together the log lines of
            // this call.
            var correlationId = Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                ErrorsLogger.Log($"[ReservaImport][{correlationId}] Enviando {payloads.Count} reserva(s) TXT para {ApplicationBootStrapper.WebServerUrl} | PMS: {pmsType}");

                var json = JsonConvert.SerializeObject(payloads);
                var client = new RestClient(ApplicationBootStrapper.WebServerUrl);
                // The company id is the user name and the web server password the secret.
                client.Authenticator = new HttpBasicAuthenticator(ApplicationBootStrapper.CompanyId.ToString(), ApplicationBootStrapper.WebServerPassword);
                var request = new RestRequest($"api/integration/pms/reservations?pmsType={pmsType}", Method.POST);
                request.AddParameter("application/json", json, ParameterType.RequestBody);

                var response = client.Execute(request);
                // Only 200 counts as success. Any other status is logged with its body and returns
                // false, including other 2xx codes and the 0 that RestSharp reports when no
                // response arrives.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    ErrorsLogger.Log($"[ReservaImport][{correlationId}] {payloads.Count} reserva(s) TXT enviadas com sucesso");
                    return true;
                }

                ErrorsLogger.LogError($"[ReservaImport][{correlationId}] Falha ao enviar reservas TXT: {(int)response.StatusCode} {response.Content}");
                return false;
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError("TXT RSV", $"[ReservaImport][{correlationId}] Problema ao enviar reservas TXT", ex);
                return false;
            }
        }
    }
}
