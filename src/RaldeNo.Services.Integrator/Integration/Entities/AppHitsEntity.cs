/*
 * Maps one guest record from JSON (room, name, folio, entity, checkout) and derives values from
 * it. It extracts a numeric apartment from the room text and splits the full name into lowercase
 * first and last parts.
 */
using System;
using Newtonsoft.Json;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class AppHitsEntity
    {
        /// <summary>
        /// The getter is private, so callers read the room only through ApartmentExtracted.
        /// </summary>
        [JsonProperty("room")]
        public string Apartment { private get; set; }

        public int ApartmentExtracted
        {
            get
            {
                // The method takes the first run of digits. For example, "Apt 12B" gives 12, and
                // "Suite" or null gives 0. A digit run too large for int makes Convert throw
                // OverflowException.
                if (!string.IsNullOrEmpty(Apartment) && System.Text.RegularExpressions.Regex.IsMatch(Apartment, @"\d"))
                {
                    return Convert.ToInt32(System.Text.RegularExpressions.Regex.Match(Apartment, @"\d+").Value);
                }

                return 0;
            }
        }

        [JsonProperty("name")]
        public string FullName
        {
            get { return _fullName; }
            set
            {
                // The value is trimmed and split on single spaces. For example, " Ana Maria Souza
                // " gives Name "ana" and Surname "souza". A one-word name fills both parts. Null
                // leaves Name and Surname unchanged, and a blank string sets both to "".
                _fullName = value?.Trim();

                var nameSplited = _fullName?.Split(' ') ?? new string[0];

                if (nameSplited.Length > 0)
                {
                    Name = nameSplited[0].ToLower();
                    Surname = nameSplited[nameSplited.Length - 1].ToLower();
                }
            }
        }

        private string _fullName { get; set; }

        public string Name { get; set; }
        public string Surname { get; set; }

        [JsonProperty("folioid")]
        public int IdReservation { get; set; }

        [JsonProperty("entityid")]
        public int IdGuest { get; set; }

        [JsonProperty("checkout")]
        public string CheckOut { get; set; }
    }
}
