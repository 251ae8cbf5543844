/*
 * Reads guest account lines from the SQL Server database named by the company's connection string
 * and shapes them into per-guest account statements. Get calls
 * GetAccountStatementsFromCmNetDatabase, which runs the company's custom select or the built-in
 * query, maps each row by column position into a CmAccountStatementEntity and stores date and time
 * as one text value. Get then groups rows by apartment and guest name, then by point of sale,
 * deriving each item's price and D or C type from quantity and total value. Each Get opens its own
 * connection.
 */
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace RaldeNo.Services.Integrator.Integration.AccountStatementSources
{
    public class SqlServerAccountStatement : IAccountStatementSource
    {
        private readonly Company _company;
        /// <summary>
        /// Used when no custom select is configured. Any replacement query must return the same ten
        /// columns in this order and with compatible types, because rows are read by ordinal:
        /// column 0 as a string, columns 1, 5 and 7 as decimals. CONVERT style 108 yields hh:mi:ss,
        /// and VARCHAR(5) keeps only hh:mi. R.STATUSRESERVA = 2, CF.TIPOCONTA = 'H' and R.IDHOTEL =
        /// 1 are fixed literals in the filter.
        /// </summary>
        public string _defaultSql = @"SELECT
                DISTINCT(R.CODUH) AS apartment,
	            r.numreserva AS reservationId,
                CF.DESIGNACAO AS guestName,
                T.DESCRICAO AS pointOfSale,
                P.DESCPROD AS product,    
                L.QTDEITEM AS quantity,  
                V.PRECOUNITARIO AS price,
                ( CASE WHEN I.VALOR IS NULL THEN L.VLRLANCAMENTO ELSE I.VALOR END ) AS totalValue,
                L.DATALANCAMENTO AS data,
                CONVERT(VARCHAR(5), L.HORALANCAMENTO, 108) AS hora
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
                AND R.IDHOTEL = 1
            ORDER  BY 
                R.CODUH, L.DATALANCAMENTO";

        /// <summary>
        /// Stores the company only; no connection is opened until Get runs.
        /// </summary>
        public SqlServerAccountStatement(Company company)
        {
            _company = company;
        }

        public List<AccountStatement> Get()
        {
            var records = GetAccountStatementsFromCmNetDatabase();

            // Rows whose apartment column was NULL were read as 0, so they group under apartment 0
            // and are split only by guest name.
            var groupedData = records.GroupBy(x => new { x.Apartment, x.GuestName })
                .ToList();

            var accountStatements = new List<AccountStatement>();

            groupedData.ForEach(x =>
            {
                var accountStatement = new AccountStatement
                {
                    Apartment = x.Key.Apartment,
                    GuestName = x.Key.GuestName
                };

                var items = records.Where(y => y.Apartment == accountStatement.Apartment && y.GuestName == accountStatement.GuestName);

                items.GroupBy(y => y.PointOfSale).Select(y => y.Key).ToList().ForEach(pointOfSale =>
                {
                    // DateTime is parsed back from the stored yyyy-MM-dd plus time text using the
                    // invariant culture. Price is the unit price when quantity is positive and the
                    // total value otherwise, and Type is C only for a negative total. For example,
                    // quantity 2, unit 10 and total 20 give price 10 and type D, while quantity 0
                    // and total -25 give price -25 and type C.
                    var accountStatementPointOfSale = new AccountStatementPointOfSale
                    {
                        Name = pointOfSale,
                        Items = items.Where(y => y.PointOfSale == pointOfSale
                        ).Select(item => new AccountStatementItem
                        {
                             DateTime = DateTime.Parse(item.DateTime, CultureInfo.InvariantCulture),
                             Price = item.Quantity > 0 ? item.Price : item.TotalValue,
                             Product = item.Product,
                             Type = item.TotalValue < 0 ? "C" : "D"
                        }).ToList()
                    };

                    accountStatement.PointsOfSale.Add(accountStatementPointOfSale);
                });

                accountStatements.Add(accountStatement);
            });

            return accountStatements;
        }

        /// <summary>
        /// The using blocks dispose the reader, command and connection both when the list is
        /// returned and when an exception escapes, for example from a failed conversion.
        /// </summary>
        private List<CmAccountStatementEntity> GetAccountStatementsFromCmNetDatabase()
        {
            string sql;
            // A non-empty AccountExtractCustomSelect replaces the default query wholesale, and a
            // null or empty value falls back to _defaultSql.
            if ( !string.IsNullOrEmpty(_company.IntegrationConfiguration.AccountExtractCustomSelect))
                sql = _company.IntegrationConfiguration.AccountExtractCustomSelect;
            else
                sql = _defaultSql;

            using (var connection = new SqlConnection(_company.IntegrationConfiguration.ConnectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(sql, connection))
                {
                    using (var sqlDataReader = command.ExecuteReader())
                    {
                        var entities = new List<CmAccountStatementEntity>();

                        while (sqlDataReader.Read())
                        {
                            var entity = new CmAccountStatementEntity()
                            {
                                Apartment = sqlDataReader.IsDBNull(0) ? 0 : Convert.ToInt32(sqlDataReader.GetString(0)),
                                ReservationId = sqlDataReader.IsDBNull(1) ? 0 : Convert.ToInt32(sqlDataReader.GetDecimal(1)),
                                GuestName = sqlDataReader.IsDBNull(2) ? "" : sqlDataReader.GetString(2),
                                PointOfSale = sqlDataReader.IsDBNull(3) ? "" : sqlDataReader.GetString(3),
                                Product = sqlDataReader.IsDBNull(4) ? "" : sqlDataReader.GetString(4),
                                Quantity = sqlDataReader.IsDBNull(5) ? 0 : Convert.ToInt32(sqlDataReader.GetDecimal(5)),
                                Price = sqlDataReader.IsDBNull(6) ? 0 : Convert.ToDouble(sqlDataReader.GetValue(6).ToString()),
                                TotalValue = sqlDataReader.IsDBNull(7) ? 0 : Convert.ToDouble(sqlDataReader.GetDecimal(7)),
                            };

                            // DateTime.Parse here uses the current culture, and a NULL date passes
                            // an empty string, which throws FormatException. Only the date part is
                            // kept, rewritten as yyyy-MM-dd.
                            var date =  DateTime.Parse(sqlDataReader.IsDBNull(8) ? "" : sqlDataReader.GetValue(8).ToString()).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            // The time value is kept as an object and concatenated through its
                            // ToString. With the default query it is hh:mi text, giving yyyy-MM-dd
                            // hh:mi, and a NULL time leaves only the date followed by a trailing
                            // space.
                            object time = (sqlDataReader.IsDBNull(9) ? "" : sqlDataReader.GetValue(9));
                            entity.DateTime = date + " " + time;

                            entities.Add(entity);
                        }

                        return entities;
                    }
                }
            }
        }

        /// <summary>
        /// Each query opens and disposes its own connection inside
        /// GetAccountStatementsFromCmNetDatabase, so there is nothing left to release here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
