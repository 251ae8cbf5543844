using System.Collections.Generic;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Identificadores do PMS para as entidades de um hóspede, em um único formato
    /// independente de PMS.
    /// </summary>
    public class ResolvedPmsIds
    {
        public string IdPais { get; set; }
        public string IdEstado { get; set; }
        public string CodEstado { get; set; }
        public string IdCidades { get; set; }
        public string IdProfiss { get; set; }
        public string IdPessoa { get; set; }
        public string IdNacionalidade { get; set; }
        public string IdEndereco { get; set; }

        /// <summary>
        /// Lista de mapeamentos local↔PMS resolvidos.
        /// </summary>
        private readonly List<PmsLocalityMappingPayload> _discoveredMappings = new List<PmsLocalityMappingPayload>();

        /// <summary>
        /// Devolve a lista de mapeamentos acumulados.
        /// </summary>
        public List<PmsLocalityMappingPayload> ToMappingPayloads()
        {
            // Returns the live list, not a copy. Later AddDiscovered calls show up in it, and
            // callers can change it.
            return _discoveredMappings;
        }

        /// <summary>
        /// Acumula um mapeamento recém-resolvido. Aceita pmsExternalId nulo (silenciosamente
        /// ignorado) para tornar os pontos de chamada uniformes mesmo quando o lookup falhou.
        /// </summary>
        public void AddDiscovered(int entityType, int localId, string pmsExternalId)
        {
            // Only null is skipped, so an empty string is still recorded.
            if (pmsExternalId == null)
            {
                return;
            }

            // Duplicates are not merged: adding the same entity twice yields two entries.
            _discoveredMappings.Add(new PmsLocalityMappingPayload
            {
                EntityType = entityType,
                LocalId = localId,
                PmsExternalId = pmsExternalId
            });
        }
    }
}
