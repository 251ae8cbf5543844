/*
 * Maps one guest from JSON keyed by unit, guest name, reservation, account and status. The
 * full-name setter lowercases and trims the value and fills Name and Surname from it.
 */
using Newtonsoft.Json;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class ConceptPrimeGuest
    {
        [JsonProperty("uh")]
        public string Apartment { get; set; }

        [JsonProperty("hospede")]
        public string FullName
        {
            get { return _fullName; }
            set
            {
                // A null or empty value returns at once, leaving any earlier FullName, Name and
                // Surname untouched.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                _fullName = value.ToLower().Trim();

                if (!string.IsNullOrEmpty(_fullName))
                {
                    var nameSplited = _fullName.Split(' ');

                    Name = nameSplited[0].ToLower();

                    // Surname is set only when there are at least two tokens. "maria" sets Name
                    // and leaves Surname null, while "ana maria souza" gives "ana" and "souza".
                    if (nameSplited.Length > 1)
                    {
                        Surname = nameSplited[nameSplited.Length - 1].ToLower();
                    }
                }
            }
        }

        /// <summary>
        /// Both ids are nullable, so a missing or null JSON value deserializes as null instead of
        /// failing.
        /// </summary>
        [JsonProperty("id_reserva")]
        public int? IdReservation { get; set; }

        [JsonProperty("id_conta")]
        public int? IdGuest { get; set; }

        [JsonProperty("status_hospede")]
        public string Status { get; set; }

        private string _fullName;
        public string Name { get; set; }
        public string Surname { get; set; }
    }
}
