/*
 * Holds the Oracle SQL text the diagnostic runs, using named bind variables such as :hotelId,
 * :sampleSize and :checkpointUtc. Most statements are fixed strings. IncrementalCount is rebuilt
 * on each read around the sync adapter's changed-reservations query. SampleDetails is a template
 * whose {0} takes the IN list and whose {1} takes an extra predicate line, and FormatSampleDetails
 * and ReadContractProbe fill it in two ways. AllText gathers every string field and property by
 * reflection.
 */
using System.Reflection;
using System.Text;
using RaldeNo.Services.Integrator.Integration.Extractors;

namespace RaldeNo.Services.Integrator.Integration.Diagnostics
{
    public static class TotvsCmOracleDiagnosticSql
    {
        /// <summary>
        /// Calls the sync adapter's builder, so the diagnostic counts with the same
        /// change-detection SQL that the adapter builds.
        /// </summary>
        public static string ChangedReservationIds
        {
            get { return TotvsCmOracleSyncAdapter.BuildChangedReservationIdsSql(); }
        }

        public static string IncrementalCount
        {
            get
            {
                // Counting DISTINCT IDRESERVASFRONT over the wrapped query counts each reservation
                // once, even if the inner query yields it several times. The inner query must
                // therefore expose a column named IDRESERVASFRONT.
                return @"
                SELECT COUNT(DISTINCT IDRESERVASFRONT)
                FROM (
                    " + ChangedReservationIds + @"
                )";
            }
        }

        /// <summary>
        /// {0} must be a UTC date or timestamp expression. FROM_TZ tags it as UTC, AT TIME ZONE
        /// shifts it into the session zone, and the outer cast returns a DATE. For example, 15:00
        /// UTC in a -03:00 session becomes 12:00.
        /// </summary>
        public const string UtcToSessionDateExpression = "CAST((FROM_TZ(CAST({0} AS TIMESTAMP), 'UTC') AT TIME ZONE SESSIONTIMEZONE) AS DATE)";

        /// <summary>
        /// NOME falls back from RAZAOSOCIAL to NOMEHOTEL and then to NOMEEMPREENDIMENTO. The LEFT
        /// JOIN keeps the hotel row even when no PESSOA row matches.
        /// </summary>
        public static readonly string LookupHotel = @"
                SELECT H.IDHOTEL,
                       NVL(P.RAZAOSOCIAL, NVL(H.NOMEHOTEL, H.NOMEEMPREENDIMENTO)) AS NOME
                FROM HOTEL H
                LEFT JOIN PESSOA P ON P.IDPESSOA = H.IDPESSOA
                WHERE H.IDHOTEL = :hotelId";

        /// <summary>
        /// This query has no :hotelId filter, so it counts reservations under every hotel id, not
        /// just the configured one.
        /// </summary>
        public static readonly string ReservationsByHotel = @"
                SELECT IDHOTEL, COUNT(*)
                FROM RESERVASFRONT
                GROUP BY IDHOTEL
                ORDER BY IDHOTEL";

        /// <summary>
        /// Returns one row from DUAL with the database date, the timestamp with its offset, the
        /// session zone and the converted :checkpointUtc, all as text.
        /// </summary>
        public static readonly string Timezone = @"
                SELECT
                    TO_CHAR(SYSDATE, 'YYYY-MM-DD HH24:MI:SS'),
                    TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:MI:SS TZH:TZM'),
                    SESSIONTIMEZONE,
                    TO_CHAR("
                + string.Format(UtcToSessionDateExpression, ":checkpointUtc")
                + @", 'YYYY-MM-DD HH24:MI:SS')
                FROM DUAL";

        /// <summary>
        /// TRUNC(SYSDATE) - 2 is midnight two days before the database's current date. For example,
        /// on a Wednesday afternoon, departures from Monday 00:00 onward are counted.
        /// </summary>
        public static readonly string InitialLoadCount = @"
                SELECT COUNT(*)
                FROM RESERVASFRONT
                WHERE IDHOTEL = :hotelId
                  AND DATAPARTPREVISTA >= TRUNC(SYSDATE) - 2";

        /// <summary>
        /// Uses the same filter as InitialLoadCount, split by STATUSRESERVA.
        /// </summary>
        public static readonly string InitialLoadByStatus = @"
                SELECT STATUSRESERVA, COUNT(*)
                FROM RESERVASFRONT
                WHERE IDHOTEL = :hotelId
                  AND DATAPARTPREVISTA >= TRUNC(SYSDATE) - 2
                GROUP BY STATUSRESERVA";

        /// <summary>
        /// The ORDER BY sits in the inner query because Oracle assigns ROWNUM before an ORDER BY at
        /// the same level. Filtering outside keeps the :sampleSize most recently changed
        /// reservations.
        /// </summary>
        public static readonly string SampleReservationIds = @"
                SELECT IDRESERVASFRONT FROM (
                    SELECT IDRESERVASFRONT
                    FROM RESERVASFRONT
                    WHERE IDHOTEL = :hotelId
                    ORDER BY TRGDTALTERACAO DESC
                )
                WHERE ROWNUM <= :sampleSize";

        /// <summary>
        /// Matches grants made to the login itself or to any role listed in USER_ROLE_PRIVS,
        /// limited to INSERT and UPDATE on the six listed tables.
        /// </summary>
        public static readonly string WritePrivileges = @"
                SELECT UPPER(TABLE_NAME), UPPER(PRIVILEGE)
                FROM ALL_TAB_PRIVS
                WHERE UPPER(TABLE_NAME) IN ('PESSOA', 'PESSOAFISICA', 'HOSPEDE', 'DOCPESSOA', 'ENDPESS', 'TELENDPESS')
                  AND UPPER(PRIVILEGE) IN ('INSERT', 'UPDATE')
                  AND (GRANTEE = USER OR GRANTEE IN (SELECT GRANTED_ROLE FROM USER_ROLE_PRIVS))";

        /// <summary>
        /// Looks for the same six tables owned by the login, since owning a table involves no grant
        /// row in ALL_TAB_PRIVS.
        /// </summary>
        public static readonly string OwnedExportTables = @"
                SELECT UPPER(TABLE_NAME)
                FROM ALL_TABLES
                WHERE OWNER = USER
                  AND UPPER(TABLE_NAME) IN ('PESSOA', 'PESSOAFISICA', 'HOSPEDE', 'DOCPESSOA', 'ENDPESS', 'TELENDPESS')";

        /// <summary>
        /// Each correlated subquery is tied to the person's IDENDRESIDENCIAL and IDPESSOA. Two are
        /// exceptions: END_RESIDENCIAL_CRUZADO counts rows with that address id that belong to
        /// another person, and TEM_ENDERECO_R counts all of the person's addresses whose
        /// TIPOENDERECO contains R. The ROWNUM = 1 subqueries yield at most one value each. The
        /// final ORDER BY makes row order repeatable.
        /// </summary>
        public static readonly string SampleDetails = @"
                SELECT
                    R.IDRESERVASFRONT,
                    R.CODUH,
                    R.DATACHEGPREVISTA,
                    R.DATAPARTPREVISTA,
                    R.STATUSRESERVA,
                    M.IDHOSPEDE,
                    M.PRINCIPAL,
                    H.NOME,
                    H.SOBRENOME,
                    P.NUMDOCUMENTO,
                    P.IDDOCUMENTO,
                    H.DATANASCIMENTO,
                    P.EMAIL,
                    (SELECT NVL(T.DDI, '') || NVL(T.DDD, '') || NVL(T.NUMERO, '')
                     FROM ENDPESS E
                     INNER JOIN TELENDPESS T ON T.IDENDERECO = E.IDENDERECO
                     WHERE E.IDENDERECO = P.IDENDRESIDENCIAL
                       AND E.IDPESSOA = P.IDPESSOA
                       AND T.TIPO = 'L'
                       AND ROWNUM = 1) AS CELULAR,
                    (SELECT NVL(T.DDI, '') || NVL(T.DDD, '') || NVL(T.NUMERO, '')
                     FROM ENDPESS E
                     INNER JOIN TELENDPESS T ON T.IDENDERECO = E.IDENDERECO
                     WHERE E.IDENDERECO = P.IDENDRESIDENCIAL
                       AND E.IDPESSOA = P.IDPESSOA
                       AND ROWNUM = 1) AS QUALQUER_TELEFONE,
                    R.IDHOTEL,
                    P.IDENDRESIDENCIAL,
                    (SELECT COUNT(*) FROM ENDPESS E
                     WHERE E.IDENDERECO = P.IDENDRESIDENCIAL
                       AND E.IDPESSOA = P.IDPESSOA) AS END_RESIDENCIAL_VALIDO,
                    (SELECT COUNT(*) FROM ENDPESS E
                     WHERE E.IDENDERECO = P.IDENDRESIDENCIAL
                       AND E.IDPESSOA <> P.IDPESSOA) AS END_RESIDENCIAL_CRUZADO,
                    (SELECT E.TIPOENDERECO FROM ENDPESS E
                     WHERE E.IDENDERECO = P.IDENDRESIDENCIAL
                       AND E.IDPESSOA = P.IDPESSOA
                       AND ROWNUM = 1) AS TIPOENDERECO,
                    P.IDENDCOMERCIAL,
                    P.IDENDCOBRANCA,
                    (SELECT COUNT(*) FROM TELENDPESS T
                     INNER JOIN ENDPESS E ON E.IDENDERECO = T.IDENDERECO
                     WHERE E.IDENDERECO = P.IDENDRESIDENCIAL
                       AND E.IDPESSOA = P.IDPESSOA
                       AND T.TIPO = 'L') AS TEM_CELULAR,
                    (SELECT COUNT(*) FROM ENDPESS E
                     WHERE E.IDPESSOA = P.IDPESSOA
                       AND E.TIPOENDERECO LIKE '%R%') AS TEM_ENDERECO_R
                FROM RESERVASFRONT R
                INNER JOIN MOVIMENTOHOSPEDES M
                    ON M.IDRESERVASFRONT = R.IDRESERVASFRONT
                   AND R.IDHOTEL = M.IDHOTEL
                INNER JOIN HOSPEDE H ON H.IDHOSPEDE = M.IDHOSPEDE
                INNER JOIN PESSOA P ON P.IDPESSOA = H.IDHOSPEDE
                WHERE R.IDRESERVASFRONT IN ({0})
                  AND R.IDHOTEL = :hotelId
{1}
                ORDER BY R.DATACHEGPREVISTA ASC, R.IDHOTEL ASC,
                         R.IDRESERVASFRONT ASC, M.IDHOSPEDE ASC";

        /// <summary>
        /// parameterList must name at least one bind variable, since IN () is not valid Oracle SQL.
        /// {1} is left empty, so real guest rows are read.
        /// </summary>
        public static string FormatSampleDetails(string parameterList)
        {
            return string.Format(SampleDetails, parameterList, string.Empty);
        }

        // The sample details query with a predicate that can never match a
        // row, so its shape can be checked without reading guest data.
        public static readonly string ReadContractProbe = string.Format(SampleDetails, "NULL", "                  AND 1 = 0");

        public static string AllText
        {
            get
            {
                // Every public static string field, including the const
                // UtcToSessionDateExpression, and every readable string property is appended, one
                // per line.
                var builder = new StringBuilder();
                BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
                foreach (FieldInfo field in typeof(TotvsCmOracleDiagnosticSql).GetFields(flags))
                {
                    var constant = field.GetValue(null) as string;
                    if (constant != null)
                    {
                        builder.AppendLine(constant);
                    }
                }
                foreach (PropertyInfo property in typeof(TotvsCmOracleDiagnosticSql).GetProperties(flags))
                {
                    // AllText is skipped because reading it here would call this same getter again
                    // and recurse without end.
                    if (property.Name == "AllText" || !property.CanRead)
                    {
                        continue;
                    }
                    // Reading IncrementalCount runs its getter, so the appended text includes the
                    // adapter SQL as built at this moment.
                    var value = property.GetValue(null, null) as string;
                    if (value != null)
                    {
                        builder.AppendLine(value);
                    }
                }
                return builder.ToString();
            }
        }
    }
}
