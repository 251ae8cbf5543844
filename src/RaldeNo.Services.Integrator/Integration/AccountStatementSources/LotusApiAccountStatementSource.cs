/*
 * Builds per-guest account statements for one Company from the records LotusApiRepository returns.
 * Get groups the records by apartment and guest name, then by point of sale inside each group,
 * giving one AccountStatement per guest holding one AccountStatementPointOfSale per distinct point
 * of sale.
 */
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaldeNo.Services.Integrator.Integration.AccountStatementSources
{
    public class LotusApiAccountStatementSource : IAccountStatementSource
    {
        private readonly Company _company;
        private readonly LotusApiRepository _lotusApiRepository;

        public LotusApiAccountStatementSource(Company company)
        {
            _company = company;
            _lotusApiRepository = new LotusApiRepository(_company);
        }

        public List<AccountStatement> Get()
        {
            var records = _lotusApiRepository.GetAccountStatements();

            // The anonymous-type key compares by value, so rows with equal Apartment and GuestName
            // share one group, and groups keep the order in which each key first appears.
            var groupedData = records.GroupBy(x => new { x.Apartment, x.GuestName }).ToList();

            var accountStatements = new List<AccountStatement>();

            groupedData.ForEach(x =>
            {
                var accountStatement = new AccountStatement
                {
                    Apartment = x.Key.Apartment,
                    GuestName = x.Key.GuestName
                };

                // This deferred query is enumerated again by each later use, so every
                // point-of-sale step rescans the full record list.
                var items = records.Where(y => y.Apartment == accountStatement.Apartment && y.GuestName == accountStatement.GuestName);

                items.GroupBy(y => y.PointOfSale).Select(y => y.Key).ToList().ForEach(pointOfSale =>
                {
                    // Type D keeps the stored price and any other type is negated, so a price of
                    // 10 with a type other than D becomes -10.
                    var accountStatementPointOfSale = new AccountStatementPointOfSale
                    {
                        Name = pointOfSale,
                        Items = items.Where(y => y.PointOfSale == pointOfSale
                        ).Select(item => new AccountStatementItem
                        {
                            DateTime = item.DateTime,
                            Price = item.Type == "D" ? item.Price : item.Price * -1,
                            Product = item.Product,
                            Type = item.Type
                        }).ToList()
                    };

                    accountStatement.PointsOfSale.Add(accountStatementPointOfSale);
                });

                accountStatements.Add(accountStatement);
            });

            return accountStatements;
        }

        public void Dispose()
        {
        }
    }
}
