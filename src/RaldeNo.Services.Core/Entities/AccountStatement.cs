/*
 * Guest account statement sent to the web server by AccountStatementRepository.Update. Each
 * apartment's statement groups points of sale, and each point of sale lists its items.
 */
using System;
using System.Collections.Generic;

namespace RaldeNo.Services.Core.Entities
{
    public class AccountStatement
    {
        public int Apartment { get; set; }

        public string GuestName { get; set; }

        /// <summary>
        /// Both lists start empty, so items can be added to a fresh instance without a null check.
        /// </summary>
        public List<AccountStatementPointOfSale> PointsOfSale { get; set; } = new List<AccountStatementPointOfSale>();
    }

    public class AccountStatementPointOfSale
    {
        public string Name { get; set; }

        public List<AccountStatementItem> Items { get; set; } = new List<AccountStatementItem>();
    }

    public class AccountStatementItem
    {
        public string Product { get; set; }

        public double Price { get; set; }

        public DateTime DateTime { get; set; }

        public string Type { get; set; }
    }
}
