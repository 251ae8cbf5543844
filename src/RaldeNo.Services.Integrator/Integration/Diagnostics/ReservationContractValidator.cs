using System.Collections.Generic;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Diagnostics
{
    /// <summary>
    /// Valida o CONTRATO das reservas devolvidas pelo PMS CM.
    ///
    /// Um leitor que tolera campos ausentes é uma qualidade em runtime e um problema
    /// em diagnóstico: junta no mesmo conjunto reservas que o PMS devolveu inteiras
    /// com reservas em que os campos falharam em chegar por uma mudança no contrato
    /// ou numa migração parcial. As duas vazias ficam indistinguíveis, e qualquer
    /// leitura dali derivada é falsa em silêncio.
    ///
    /// Aceito vs. rejeitado:
    /// - aceito   — tem o identificador da reserva e ao menos um hóspede com
    ///              identificador estável (PmsGuestId). Só isso permite correlacionar
    ///              a reserva entre execuções.
    /// - rejeitado — sem identificador de reserva, ou sem hóspede com PmsGuestId.
    ///              Os motivos não carregam dados do hóspede.
    /// </summary>
    public static class ReservationContractValidator
    {
        public static ContractValidationSummary Summarize(IList<PmsReservationPayload> payloads)
        {
            var summary = new ContractValidationSummary();
            // A null list yields the same all-zero summary as an empty one.
            if (payloads == null)
                return summary;

            for (int i = 0; i < payloads.Count; i++)
            {
                string reason = RejectReason(payloads[i]);
                if (reason == null)
                {
                    summary.AcceptedCount++;
                }
                else
                {
                    // Reason strings are the dictionary keys, so RejectedCount always equals the
                    // sum of the RejectionsByReason values.
                    summary.RejectedCount++;
                    int current;
                    if (!summary.RejectionsByReason.TryGetValue(reason, out current))
                        current = 0;
                    summary.RejectionsByReason[reason] = current + 1;
                }
            }

            return summary;
        }

        /// <summary>Retorna o MOTIVO da rejeição, ou null para reserva aceita.</summary>
        private static string RejectReason(PmsReservationPayload payload)
        {
            // A null payload is counted under the missing reservation id reason.
            if (payload == null || string.IsNullOrWhiteSpace(payload.PmsReservationId))
                return "sem identificador de reserva";

            var guests = payload.Guests;
            if (guests == null || guests.Count == 0)
            {
                // This fallback applies only when Guests is empty. Guest must be non-null even
                // when the payload-level PmsGuestId is set.
                if (payload.Guest != null &&
                    (!string.IsNullOrWhiteSpace(payload.PmsGuestId) || !string.IsNullOrWhiteSpace(payload.Guest.PmsGuestId)))
                    return null;

                return "sem hóspede com identificador estável";
            }

            // With a non-empty list, Guest and the payload PmsGuestId are not consulted. One guest
            // with an id is enough, and null entries are skipped.
            for (int i = 0; i < guests.Count; i++)
            {
                if (guests[i] != null && !string.IsNullOrWhiteSpace(guests[i].PmsGuestId))
                    return null;
            }

            // This uses the same text as the fallback rejection, so both count under one key.
            return "sem hóspede com identificador estável";
        }
    }
}
