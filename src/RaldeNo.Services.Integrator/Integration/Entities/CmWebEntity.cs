/*
 * Maps one guest row from uppercase JSON keys. The incoming unit code is reduced to its numeric
 * part, and the name parts, reservation and guest ids are stored as received.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class CmWebEntity
    {
        private string _apartament;

        [JsonProperty("CODUH")]
        public string Apartment
        {
            get { return _apartament; }
            // Keeps only the first digit run as a string. For example, " UH 0305 " gives "0305"
            // with its leading zero kept. Null or text with no digits gives an empty string.
            set { _apartament = Regex.Match(value?.Trim() ?? string.Empty, @"\d+").Value; }
        }
        [JsonProperty("PRIMEIRONOME")]
        public string Name { get; set; }

        [JsonProperty("SOBRENOME")]
        public string Surname { get; set; }

        [JsonProperty("NOMECOMPLETO")]
        public string FullName { get; set; }

        [JsonProperty("IDRESERVASFRONT")]
        public int IdReservation { get; set; }

        [JsonProperty("IDHOSPEDE")]
        public int IdGuest { get; set; }
    }
}
