/*
 * Builds guest account statements from an Oracle database by running one flat query and grouping
 * its rows in memory. GetAccountStatementsFromCmNetDatabase takes its SQL and optional hotel bind
 * value from BuildQuery and opens a connection that lasts only for that call. It maps each row to
 * a CmAccountStatementEntity with a normalized date-and-hour string. Get groups those rows by
 * apartment and guest name, then by point of sale, and turns each row into an item with a price
 * and a credit or debit type. CmGuestStatementQuery carries the chosen SQL, the hotel id and
 * whether that id must be checked first.
 */
using RaldeNo.Integration.Service.Integration.Controllers;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace RaldeNo.Services.Integrator.Integration.AccountStatementSources
{
    public class CmNetAccountStatementSource : IAccountStatementSource, IDisposable
    {
        private readonly Company _company;
        /// <summary>
        /// Bound when no usable CmHotelId is configured; it is also the lower limit, so configured
        /// ids below 1 fall back to it.
        /// </summary>
        internal const int LegacyHotelId = 1;

        /// <summary>
        /// Returns one row per account posting for reservations with STATUSRESERVA 2 and accounts
        /// with TIPOCONTA 'H', restricted to :hotelId and ordered by apartment then posting date.
        /// The totalValue column takes I.VALOR when it is not null and otherwise L.VLRLANCAMENTO.
        /// </summary>
        internal const string DefaultSql = @"SELECT
                DISTINCT(R.CODUH) AS apartment,
	            r.numreserva AS reservationId,
                CF.DESIGNACAO AS guestName,
                T.DESCRICAO AS pointOfSale,
                P.DESCPROD AS product,    
                L.QTDEITEM AS quantity,  
                V.PRECOUNITARIO AS price,
                ( CASE WHEN I.VALOR IS NULL THEN L.VLRLANCAMENTO ELSE I.VALOR END ) AS totalValue,
                L.DATALANCAMENTO AS data,
                TO_CHAR(L.HORALANCAMENTO, 'hh24:mi') AS hora
            FROM
                RESERVASFRONT R, MOVIMENTOHOSPEDES M, HOSPEDE H, TIPODEBCREDHOTEL T, CONTASFRONT CF
                LEFT JOIN LANCAMENTOSFRONT L ON  (L.IDCONTA=CF.IDCONTA)
                LEFT  OUTER JOIN USUARIOSISTEMA U ON (  L.IDUSUARIO=U.IDUSUARIO )
                inner join PARAMHOTEL PH ON (PH.idhotel = L.idhotel AND PH.idhotel=l.idhotel )
                LEFT  OUTER JOIN CONTASFRONT C ON (  L.IDHOTEL=C.IDHOTEL ) AND ( L.IDCONTAORIGEM=C.IDCONTA )AND ( L.IDCONTAORIGEM=C.IDCONTA) 
                LEFT  OUTER JOIN IMPOSTOLANC I ON (  L.IDLANCAMENTO=I.IDLANCIMPOSTO ) AND ( L.IDLANCAMENTO=I.IDLANCAMENTO)  
                LEFT  OUTER JOIN DETCAIXASPDV D ON (  L.IDNOTASPDV=D.IDNOTASPDV )      AND ( L.IDHOTEL=D.IDHOTEL)  
                LEFT  JOIN  ( LANCAMENTOSPDV V  LEFT  OUTER JOIN  PRODUTO P ON (V.CODARTIGO=P.CODPRODUTO) ) ON (  L.IDNOTASPDV = V.IDNOTASPDV )
            WHERE 
                R.STATUSRESERVA = 2
                AND R.IDRESERVASFRONT = M.IDRESERVASFRONT
                AND R.IDHOTEL = M.IDHOTEL
                AND M.IDHOSPEDE = H.IDHOSPEDE
                AND R.IDRESERVASFRONT=CF.IDRESERVASFRONT
                AND R.IDHOTEL = CF.IDHOTEL
                AND T.IDTIPODEBCRED = L.IDTIPODEBCRED
                AND T.IDHOTEL = L.IDHOTEL
                AND CF.TIPOCONTA='H'
                AND R.IDHOTEL = :hotelId
            ORDER  BY 
                R.CODUH, L.DATALANCAMENTO";

        public CmNetAccountStatementSource(Company company)
        {
            // Only the company is kept; no connection is opened until Get runs.
            _company = company;
        }

        public List<AccountStatement> Get()
        {
            var records = GetAccountStatementsFromCmNetDatabase();

            // Each distinct apartment and guest name pair becomes one statement, in the order the
            // pairs first appear in the records.
            var accountStatementIdentifier = records.GroupBy(x => new { x.Apartment, x.GuestName }).ToList();
            var accountStatements = new List<AccountStatement>();

            accountStatementIdentifier.ForEach(x =>
            {
                var accountStatement = new AccountStatement() { Apartment = x.Key.Apartment, GuestName = x.Key.GuestName };
                // items is a lazy query over all records, so it is evaluated again for every point
                // of sale below.
                var items = records.Where(y => y.Apartment == accountStatement.Apartment && y.GuestName == accountStatement.GuestName);

                // Points of sale keep the order in which they first appear among this guest's
                // rows; a null description arrives as an empty string and forms its own group.
                items.GroupBy(y => y.PointOfSale).Select(y => y.Key).ToList().ForEach(pointOfSale =>
                {
                    var pointOfSaleAccountStatement = new AccountStatementPointOfSale() { Name = pointOfSale };

                    pointOfSaleAccountStatement.Items = items.Where(y => y.PointOfSale == pointOfSale).Select(item =>
                    {
                        // A quantity above 0 uses the unit price, otherwise the total value is
                        // used, and a negative total marks a credit "C" while anything else is a
                        // debit "D". Quantity 2, price 5.0 and total 10.0 give price 5.0 and type
                        // D; quantity 0 and total -20.0 give price -20.0 and type C.
                        return new AccountStatementItem()
                        {
                            DateTime = DateTime.Parse(item.DateTime, CultureInfo.InvariantCulture),
                            Price = item.Quantity > 0 ? item.Price : item.TotalValue,
                            Product = item.Product,
                            Type = item.TotalValue < 0 ? "C" : "D"
                        };
                    }).ToList();

                    accountStatement.PointsOfSale.Add(pointOfSaleAccountStatement);
                });

                accountStatements.Add(accountStatement);
            });

            return accountStatements;
        }

        /// <summary>
        /// Builds the statement SQL and bind values for a company. An explicit custom SELECT always
        /// takes precedence. Otherwise the default query is bound to the configured HOTELID, which is
        /// checked against the database first, or to the legacy HOTELID when none is configured.
        /// </summary>
        internal static CmGuestStatementQuery BuildQuery(IntegrationConfiguration configuration)
        {
            if (!string.IsNullOrEmpty(configuration.AccountExtractCustomSelect))
            {
                // A custom SELECT gets no bind value, so no hotelId parameter is added and no
                // hotel check runs.
                return new CmGuestStatementQuery(configuration.AccountExtractCustomSelect, null, false);
            }

            // A missing CmHotelId, or one below 1 such as 0, binds hotel 1 without checking that
            // it exists.
            if (!configuration.CmHotelId.HasValue || configuration.CmHotelId.Value < LegacyHotelId)
            {
                return new CmGuestStatementQuery(DefaultSql, LegacyHotelId, false);
            }

            // A configured id such as 3 is bound as it is and must pass EnsureHotelExists before
            // the statement query runs.
            return new CmGuestStatementQuery(DefaultSql, configuration.CmHotelId.Value, true);
        }

        private List<CmAccountStatementEntity> GetAccountStatementsFromCmNetDatabase()
        {
            var statementQuery = BuildQuery(_company.IntegrationConfiguration);

            using (var conn = new OracleConnection(_company.IntegrationConfiguration.ConnectionString))
            {
                conn.Open();

                if (statementQuery.RequiresHotelCheck)
                {
                    // Checked on the same open connection, before the statement command is
                    // created.
                    CmController.EnsureHotelExists(conn, statementQuery.HotelId.Value);
                }

                var cmd = conn.CreateCommand();
                // Oracle parameters bind by position unless this is set, so :hotelId is matched by
                // name here.
                cmd.BindByName = true;
                cmd.CommandText = statementQuery.Sql;

                if (statementQuery.HotelId.HasValue)
                {
                    cmd.Parameters.Add(new OracleParameter("hotelId", OracleDbType.Int32) { Value = statementQuery.HotelId.Value });
                }

                var reader = cmd.ExecuteReader();

                var accountStatements = new List<CmAccountStatementEntity>();

                while (reader.Read())
                {
                    var entity = new CmAccountStatementEntity();
                    // The apartment is read as text and converted to Int32; a null gives 0.
                    entity.Apartment = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetString(0));
                    entity.ReservationId = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetDecimal(1));
                    entity.GuestName = reader.IsDBNull(2) ? "" : reader.GetString(2);
                    entity.PointOfSale = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    entity.Product = reader.IsDBNull(4) ? "" : reader.GetString(4);
                    entity.Quantity = reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetDecimal(5));
                    entity.Price = reader.IsDBNull(6) ? 0 : Convert.ToDouble(reader.GetValue(6).ToString());
                    // Null columns become 0, as with quantity and price; the total is read as an
                    // OracleDecimal and then converted to double.
                    entity.TotalValue = reader.IsDBNull(7) ? 0 : Convert.ToDouble(reader.GetOracleDecimal(7).Value);

                    // The posting date is rewritten as yyyy-MM-dd with the invariant culture and
                    // joined with the hh24:mi hour from the query, giving text that Get parses
                    // back with the invariant culture.
                    var data = DateTime.Parse(reader.IsDBNull(8) ? "" : reader.GetValue(8).ToString()).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var hora = reader.IsDBNull(9) ? "" : reader.GetValue(9);

                    entity.DateTime = string.Format("{0} {1}", data, hora);

                    accountStatements.Add(entity);
                }

                return accountStatements;
            }
        }

        /// <summary>
        /// There is nothing to release, because the Oracle connection is created and disposed
        /// inside each Get call.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>
    /// The result of BuildQuery, whose values are set only in the constructor: the SQL, the hotel
    /// id to bind as :hotelId when it has a value, and whether that id must be checked first.
    /// </summary>
    internal sealed class CmGuestStatementQuery
    {
        public CmGuestStatementQuery(string sql, int? hotelId, bool requiresHotelCheck)
        {
            Sql = sql;
            HotelId = hotelId;
            RequiresHotelCheck = requiresHotelCheck;
        }

        public string Sql { get; private set; }

        public int? HotelId { get; private set; }

        public bool RequiresHotelCheck { get; private set; }
    }
}
