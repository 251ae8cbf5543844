/*
 * Records PMS traffic in the "lines" log through ErrorsLogger.WriteLine, sharing its lock,
 * timestamp, thread scope and console echo. Any TypeMessage other than Received is labelled as
 * sent.
 */
using System;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Core
{
    /// <summary>
    /// Log das linhas trocadas com o PMS (recebidas e enviadas) e das falhas definitivas de import.
    /// </summary>
    public static class LineLogger
    {
        public static void LogLine(string line, TypeMessage type)
        {
            Write(type == TypeMessage.Received ? "RECEBIDA" : "ENVIADA", line);
        }

        public static void LogLineWithError(string line, TypeMessage type)
        {
            Write(type == TypeMessage.Received ? "RECEBIDA COM ERRO" : "ENVIADA COM ERRO", line);
        }

        public static void LogDefinitiveImportFailure(string pmsReservationId, string pmsGuestId, int attempts,
            string correlationId, string error)
        {
            // The correlation id leads the line so one reservation's failures can be searched
            // together.
            Write("FALHA DEFINITIVA", string.Format(
                "[correlationId={0}] Reserva={1} | Hóspede={2} | Tentativas={3} | Erro={4}",
                correlationId, pmsReservationId, pmsGuestId, attempts, error));
        }

        private static void Write(string kind, string line)
        {
            ErrorsLogger.WriteLine("lines", kind, line);
        }
    }
}
