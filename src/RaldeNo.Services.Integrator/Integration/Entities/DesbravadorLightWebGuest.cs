/*
 * Maps one guest stay from camel-case JSON keys: apartment and check-in as raw strings, guest-stay
 * id, nullable reservation id, and a lowercased full name split into parts.
 */
using Newtonsoft.Json;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class DesbravadorLightWebGuest
    {
        [JsonProperty("nroApto")]
        public string Apartment { get; set; }

        [JsonProperty("dataIn")]
        public string CheckIn { get; set; }

        [JsonProperty("idhospedagemhospede")]
        public int IdGuest { get; set; }

        [JsonProperty("nomeHospede")]
        public string FullName
        {
            get { return _fullName; }
            set
            {
                // Null stays null and blank becomes empty, and in both cases Name and Surname are
                // left unchanged. A one-word name sets Name and Surname to the same token.
                _fullName = value?.ToLower().Trim();

                if (!string.IsNullOrEmpty(_fullName))
                {
                    var nameSplited = _fullName.Split(' ');

                    Name = nameSplited[0].ToLower();

                    Surname = nameSplited[nameSplited.Length - 1].ToLower();
                }
            }
        }

        private string _fullName;
        public string Name { get; set; }
        public string Surname { get; set; }

        [JsonProperty("idReserva")]
        public int? IdReservation { get; set; }
    }
}
