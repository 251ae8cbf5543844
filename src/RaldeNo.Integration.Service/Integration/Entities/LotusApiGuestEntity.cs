/*
 * Maps a guest JSON object, by its numres, numapt, sequencia, datapar and nome keys, onto
 * reservation, apartment, guest id, end date and name properties.
 */
using Newtonsoft.Json;

namespace RaldeNo.Integration.Service.Integration.Entities
{
    public class LotusApiGuestEntity
    {
        [JsonProperty("numres")]
        public int ReservationId { get; set; }

        [JsonProperty("numapt")]
        public int Apartment { get; set; }

        [JsonProperty("sequencia")]
        public int GuestId { get; set; }

        [JsonProperty("datapar")]
        public string EndDate { get; set; }

        [JsonProperty("nome")]
        public string FullName { get { return _fullName; }
            // Trims the value and derives Name and Surname from its first and last words: " Ana
            // Maria Souza " gives "Ana" and "Souza", a single word fills both, and null leaves
            // both unchanged.
            set { _fullName = value?.Trim(); var split = _fullName?.Split(' ') ?? new string[0];
                if (split.Length > 0)
                {
                    Name = split[0];
                    Surname = split[split.Length - 1];
                }
            } }

        private string _fullName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
    }
}
