/*
 * Maps one account-statement entry from short JSON keys, keeping date and time as separate strings
 * and joining them on demand into a DateTime.
 */
using Newtonsoft.Json;
using System;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class LotusApiAccountStatementEntity
    {
        [JsonProperty("numres")]
        public int ReservationId { get; set; }
        [JsonProperty("apto")]
        public int Apartment { get; set; }   
        [JsonProperty("nomepdv")]
        public string PointOfSale { get; set; }

        /// <summary>
        /// The entry type is kept as the raw string from "tipolanc"; nothing here interprets it.
        /// </summary>
        [JsonProperty("tipolanc")]
        public string Type { get; set; }
        [JsonProperty("docum")]
        public string Product { get; set; }

        [JsonProperty("valor")]
        public double Price { get; set; }
        [JsonProperty("datalan")]
        public string Date { get; set; }
        [JsonProperty("horalan")]
        public string Time { get; set; }

        public DateTime DateTime
        {
            // This joins Date and Time with one space and parses the result with the current
            // culture on every read. A missing or unparsable part throws FormatException.
            get { return DateTime.Parse(Date + " " + Time); }
        }

        [JsonProperty("hospede")]
        public string GuestName { get; set; }

    }
}
