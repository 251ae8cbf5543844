/*
 * Flat record of one account-statement charge: apartment, reservation, guest, product, point of
 * sale, quantity, unit price, total and a date-time kept as text. With no JsonProperty attributes,
 * JSON keys map by property name.
 */
using Newtonsoft.Json;
using System;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class CmAccountStatementEntity
    {
        public int Apartment { get; set; }
        public int ReservationId { get; set; }
        public string GuestName { get; set; }
        public string Product { get; set; }
        public string PointOfSale { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
        public double TotalValue { get; set; }
        public string DateTime { get; set; }


    }
}
