/*
 * Models a reservation tree: each reservation id holds detail entries per room with check-in and
 * check-out strings. Each entry holds guests whose lowercased full names are split into first and
 * last tokens.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class DesbravadorReservation
    {
        [JsonProperty("idreserva")]
        public int IdReservation { get; set; }

        /// <summary>
        /// Null when the "det" key is absent, so callers iterating Details or Guests must allow for
        /// null lists.
        /// </summary>
        [JsonProperty("det")]
        public List<DesbravadorDet> Details { get; set; }
    }

    public class DesbravadorDet
    {
        [JsonProperty("nrquarto")]
        public string Apartment { get; set; }

        [JsonProperty("checkin")]
        public string CheckIn { get; set; }

        [JsonProperty("checkout")]
        public string CheckOut { get; set; }

        [JsonProperty("hospedes")]
        public List<DesbravadorGuest> Guests { get; set; }
    }

    public class DesbravadorGuest
    {
        [JsonProperty("idhospede")]
        public int IdGuest { get; set; }

        [JsonProperty("nome")]
        public string FullName
        {
            get { return _fullName; }
            set
            {
                // Example: " João da Silva " becomes "joão da silva", with Name "joão" and Surname
                // "silva". A null or blank value leaves Name and Surname as they were.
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
    }
}
