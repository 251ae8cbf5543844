/*
 * Reads guest account statements from a Firebird database over one connection that the constructor
 * opens and Dispose closes, so each instance must be disposed after use. Get first lists every
 * distinct apartment and guest pair. For each pair it queries the distinct points of sale, and for
 * each point of sale it queries the items. That makes one query per account plus one per point of
 * sale. Each query's reader is read fully into a list and closed before the next level runs, so
 * only one reader is open on the connection at a time.
 */
using FirebirdSql.Data.FirebirdClient;
using RaldeNo.Services.Core.Entities;
using System;
using System.Collections.Generic;

namespace RaldeNo.Services.Integrator.Integration.AccountStatementSources
{
    public class CheckinAccountStatementSource : IAccountStatementSource, IDisposable
    {
        /// <summary>
        /// Opened in the constructor and shared by every query until Dispose; Get assumes it is
        /// still open.
        /// </summary>
        private FbConnection _connection;
        /// <summary>
        /// Collapses raw rows into one row per apartment and guest, with the apto text cast to
        /// integer in SQL, sorted by apartment and then guest.
        /// </summary>
        private static string _accountStatementsCommand = @"select
                cast(pr.apto as integer) as apartment,
                pr.hospede_conta as accountGuest
            from
                pr_integracao_extrato_contas pr
            group by
                apartment,
                accountGuest
            order by
                apartment,
                accountGuest";

        private static string _pointsOfSaleCommand = @"select
                pr.descricao_historico as pointOfSale
            from
                pr_integracao_extrato_contas pr
            where
                cast(pr.apto as integer) = @APARTMENT
                and pr.hospede_conta = @GUEST_NAME
            group by
                pointOfSale
            order by
                pointOfSale";

        /// <summary>
        /// Joins the date and hour columns with a space so _getItems can parse them as one
        /// DateTime; rows are ordered by the product text before any prefix is removed.
        /// </summary>
        private static string _itemsCommand = @"select
                pr.data || ' ' || pr.hora as datetime,
                pr.obs as product,
                pr.valor as price,
                pr.tipo as type
            from
                pr_integracao_extrato_contas pr
            where
                cast(pr.apto as integer) = @APARTMENT
                and pr.hospede_conta = @GUEST_NAME
                and pr.descricao_historico = @POINT_OF_SALE
            order by
                product";

        public CheckinAccountStatementSource(Company company)
        {
            _connection = new FbConnection(company.IntegrationConfiguration.ConnectionString);
            // The connection is opened here, so a bad connection string fails at construction
            // rather than in Get.
            _connection.Open();
        }

        public List<AccountStatement> Get()
        {
            var accountStatements = _getAccountStatements();

            accountStatements.ForEach(x =>
            {
                x.PointsOfSale = _getPointsOfSale(x.Apartment, x.GuestName);

                x.PointsOfSale.ForEach(pointOfSale =>
                {
                    pointOfSale.Items = _getItems(x.Apartment, x.GuestName, pointOfSale.Name);
                });
            });

            return accountStatements;
        }

        private List<AccountStatement> _getAccountStatements()
        {
            using var cmd = new FbCommand(_accountStatementsCommand, _connection);
            using var reader = cmd.ExecuteReader();

            var accountStatements = new List<AccountStatement>();

            while (reader.Read())
            {
                var apartment = 0;

                // A value that cannot convert to Int32 leaves apartment at 0, and the check below
                // drops rows with apartment 0, so such rows never become statements.
                try
                {
                    apartment = Convert.ToInt32(reader["apartment"]);
                }
                catch { }

                if (apartment != 0)
                {
                    accountStatements.Add(new AccountStatement()
                    {
                        Apartment = apartment,
                        GuestName = reader["accountGuest"].ToString()
                    });
                }
            }

            return accountStatements;
        }

        private List<AccountStatementPointOfSale> _getPointsOfSale(int apartment, string guestName)
        {
            using var cmd = new FbCommand(_pointsOfSaleCommand, _connection);

            // The values are set by index below, so the order of these Add calls must match: 0 is
            // the apartment and 1 is the guest name.
            cmd.Parameters.Add("APARTMENT", FbDbType.Integer);
            cmd.Parameters.Add("GUEST_NAME", FbDbType.Text);

            cmd.Parameters[0].Value = apartment;
            cmd.Parameters[1].Value = guestName;

            using var reader = cmd.ExecuteReader();

            var pointsOfSale = new List<AccountStatementPointOfSale>();

            while (reader.Read())
            {
                pointsOfSale.Add(new AccountStatementPointOfSale()
                {
                    Name = reader["pointOfSale"].ToString()
                });
            }

            return pointsOfSale;
        }

        private List<AccountStatementItem> _getItems(int apartment, string guestName, string pointOfSale)
        {
            using var cmd = new FbCommand(_itemsCommand, _connection);

            // Index 0 is the apartment, 1 the guest name and 2 the point of sale, matching the
            // order in which they are set below.
            cmd.Parameters.Add("APARTMENT", FbDbType.Integer);
            cmd.Parameters.Add("GUEST_NAME", FbDbType.Text);
            cmd.Parameters.Add("POINT_OF_SALE", FbDbType.Text);

            cmd.Parameters[0].Value = apartment;
            cmd.Parameters[1].Value = guestName;
            cmd.Parameters[2].Value = pointOfSale;

            using var reader = cmd.ExecuteReader();

            var items = new List<AccountStatementItem>();

            while (reader.Read())
            {
                var product = reader["product"].ToString();
                // Drops the first two characters when the text starts with "0" and is longer than
                // one character: "07Juice" becomes "Juice", "0" alone is kept, and "05" becomes
                // empty.
                product = product.Length > 1 && product.StartsWith("0") ? product.Substring(2) : product;

                // The datetime text is parsed with the current culture, so a format it rejects
                // throws a FormatException that ends the whole Get call.
                items.Add(new AccountStatementItem()
                {
                    Product = product,
                    DateTime = DateTime.Parse(reader["datetime"].ToString()),
                    Price = Convert.ToDouble(reader["price"]),
                    Type = reader["type"].ToString()
                });
            }

            return items;
        }

        /// <summary>
        /// Closes the connection the constructor opened; no query can run on this instance
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
