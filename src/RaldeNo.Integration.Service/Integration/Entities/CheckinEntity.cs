/*
 * Carries a check-in record's apartment, guest names, full name, departure date, optional
 * departure time and access code; the constructor marks it with IntegrationAction.CKI.
 */
using System;
using RaldeNo.Integration.Service.Integration.Managers;

namespace RaldeNo.Integration.Service.Integration.Entities
{
    public class CheckinEntity : IntegrationEntity
    {
        public string Apto { get; set; }
        public string NomeHospede { get; set; }
        public string SobreNomeHospede { get; set; }

        public DateTime DataSaida { get; set; }
        /// <summary>
        /// Nullable, so a record can carry a departure date with no time.
        /// </summary>
        public TimeSpan? HoraSaida { get; set; }

        public int CodigoAcesso { get; set; }

        public string NomeCompleto { get; set; }
        
        public CheckinEntity()
        {
            IntegrationAction = IntegrationAction.CKI;
        }
    }   
}
