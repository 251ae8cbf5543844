/*
 * Holds the Oracle SQL text, with :name bind parameters, that reads and writes a person's record,
 * residential address, cellular phone and documents. It also holds the two sequence queries that
 * supply new address and phone ids. Lookups return the keys that the Update statements filter on,
 * and Insert statements take their new id from NextAddressId or NextPhoneId. AllText joins every
 * public static string of the class into one text.
 */
using System.Text;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>SQL restrita exclusivamente às tabelas documentadas para o cadastro TOTVS/RM.</summary>
    internal static class TotvsCmOracleExportSql
    {
        /// <summary>
        /// Reads the four address id columns of one person. A pointer can be null, or can be
        /// checked against its owner with FindOwnedAddress.
        /// </summary>
        public const string FindPersonAddressPointers = @"
                    SELECT IDENDRESIDENCIAL, IDENDCOMERCIAL, IDENDCOBRANCA, IDENDENTREGA
                    FROM PESSOA
                    WHERE IDPESSOA = :idpessoa";

        /// <summary>
        /// Returns a row only when the address id belongs to the given person, so an empty result
        /// means the pointer does not lead to one of this person's addresses.
        /// </summary>
        public const string FindOwnedAddress = @"
                    SELECT IDENDERECO
                    FROM ENDPESS
                    WHERE IDENDERECO = :idendereco
                      AND IDPESSOA = :idpessoa";

        /// <summary>
        /// INSTR matches any TIPOENDERECO that contains R, not only the exact value 'R'. The ORDER
        /// BY sits in the inner query because Oracle assigns ROWNUM before sorting, so the outer
        /// ROWNUM = 1 yields the lowest matching id.
        /// </summary>
        public const string FindResidentialAddressByType = @"
                    SELECT IDENDERECO
                    FROM (
                        SELECT IDENDERECO
                        FROM ENDPESS
                        WHERE IDPESSOA = :idpessoa
                          AND INSTR(TIPOENDERECO, 'R') > 0
                        ORDER BY IDENDERECO
                    )
                    WHERE ROWNUM = 1";

        /// <summary>
        /// Filtering on IDPESSOA as well as IDENDERECO means an address id of another person
        /// updates zero rows instead of changing that row.
        /// </summary>
        public const string UpdateAddress = @"
                    UPDATE ENDPESS SET
                        IDCIDADES = :idcidades,
                        IDPAIS = :idpais,
                        CODESTADO = :codestado,
                        LOGRADOURO = :logradouro,
                        NUMERO = :numero,
                        COMPLEMENTO = :complemento,
                        BAIRRO = :bairro,
                        CEP = :cep
                    WHERE IDENDERECO = :idendereco
                      AND IDPESSOA = :idpessoa";

        /// <summary>
        /// TIPOENDERECO is fixed to 'R', which makes the new row visible to
        /// FindResidentialAddressByType. IDENDERECO has to be taken from NextAddressId before this
        /// runs.
        /// </summary>
        public const string InsertAddress = @"
                    INSERT INTO ENDPESS
                        (IDENDERECO, IDPESSOA, IDCIDADES, IDPAIS, CODESTADO,
                         LOGRADOURO, NUMERO, COMPLEMENTO, BAIRRO, CEP, TIPOENDERECO)
                    VALUES
                        (:idendereco, :idpessoa, :idcidades, :idpais, :codestado,
                         :logradouro, :numero, :complemento, :bairro, :cep, 'R')";

        /// <summary>
        /// Only repoints the person's residential pointer; the address row itself is written by the
        /// ENDPESS statements.
        /// </summary>
        public const string UpdateResidentialPointer = @"
                    UPDATE PESSOA SET
                        IDENDRESIDENCIAL = :idendereco
                    WHERE IDPESSOA = :idpessoa";

        public const string NextAddressId = "SELECT SEQENDPESS.NEXTVAL FROM DUAL";

        /// <summary>
        /// Same inner-sort and ROWNUM pattern as the address lookup, returning the lowest TIPO 'L'
        /// phone id of one address.
        /// </summary>
        public const string FindCellularPhone = @"
                    SELECT IDTELEFONE
                    FROM (
                        SELECT IDTELEFONE
                        FROM TELENDPESS
                        WHERE IDENDERECO = :idendereco
                          AND TIPO = 'L'
                        ORDER BY IDTELEFONE
                    )
                    WHERE ROWNUM = 1";

        /// <summary>
        /// Both IDENDERECO and IDTELEFONE must match, so a phone id from another address updates
        /// zero rows.
        /// </summary>
        public const string UpdateCellularPhone = @"
                    UPDATE TELENDPESS SET
                        DDI = :ddi,
                        DDD = :ddd,
                        NUMERO = :numero
                    WHERE IDENDERECO = :idendereco
                      AND IDTELEFONE = :idtelefone";

        /// <summary>
        /// TIPO is fixed to 'L' so FindCellularPhone returns this row afterwards; IDTELEFONE has to
        /// come from NextPhoneId first.
        /// </summary>
        public const string InsertCellularPhone = @"
                    INSERT INTO TELENDPESS
                        (IDTELEFONE, IDENDERECO, DDI, DDD, NUMERO, TIPO)
                    VALUES
                        (:idtelefone, :idendereco, :ddi, :ddd, :numero, 'L')";

        public const string NextPhoneId = "SELECT SEQTELENDPESS.NEXTVAL FROM DUAL";

        /// <summary>
        /// Keyed on the person and document type pair, the same pair that UpdatePersonDocument
        /// filters on.
        /// </summary>
        public const string FindPersonDocument = @"
                    SELECT IDPESSOA
                    FROM DOCPESSOA
                    WHERE IDPESSOA = :idpessoa
                      AND IDDOCUMENTO = :iddocumento";

        public const string UpdatePersonDocument = @"
                    UPDATE DOCPESSOA SET
                        NUMDOCUMENTO = :numdocumento
                    WHERE IDPESSOA = :idpessoa
                      AND IDDOCUMENTO = :iddocumento";

        public const string InsertPersonDocument = @"
                    INSERT INTO DOCPESSOA (IDPESSOA, IDDOCUMENTO, NUMDOCUMENTO)
                    VALUES (:idpessoa, :iddocumento, :numdocumento)";

        /// <summary>
        /// SET fragment that fills the document type only when the stored one is null or 0. It
        /// writes the number only then, or when the stored type equals :iddocumento. Both CASE
        /// expressions read the row's old values, so the number test does not see the type just
        /// set. Example: stored type 5 with :iddocumento 3 leaves both columns unchanged. The same
        /// two lines are repeated verbatim in the two statements below rather than built from this
        /// constant.
        /// </summary>
        public const string PreservePrimaryDocumentType = @"
                            IDDOCUMENTO = CASE WHEN NVL(IDDOCUMENTO, 0) = 0 THEN :iddocumento ELSE IDDOCUMENTO END,
                            NUMDOCUMENTO = CASE WHEN NVL(IDDOCUMENTO, 0) = 0 OR IDDOCUMENTO = :iddocumento THEN :numdocumento ELSE NUMDOCUMENTO END";

        /// <summary>
        /// The four UpdatePerson statements cover with or without EMAIL and with or without the
        /// document fragment; all of them overwrite NOME and RAZAOSOCIAL.
        /// </summary>
        public const string UpdatePersonWithEmailAndDocument = @"
                    UPDATE PESSOA SET
                        NOME = :nome,
                        RAZAOSOCIAL = :razaosocial,
                        EMAIL = :email,
                            IDDOCUMENTO = CASE WHEN NVL(IDDOCUMENTO, 0) = 0 THEN :iddocumento ELSE IDDOCUMENTO END,
                            NUMDOCUMENTO = CASE WHEN NVL(IDDOCUMENTO, 0) = 0 OR IDDOCUMENTO = :iddocumento THEN :numdocumento ELSE NUMDOCUMENTO END
                    WHERE IDPESSOA = :idpessoa";

        public const string UpdatePersonWithDocument = @"
                    UPDATE PESSOA SET
                        NOME = :nome,
                        RAZAOSOCIAL = :razaosocial,
                            IDDOCUMENTO = CASE WHEN NVL(IDDOCUMENTO, 0) = 0 THEN :iddocumento ELSE IDDOCUMENTO END,
                            NUMDOCUMENTO = CASE WHEN NVL(IDDOCUMENTO, 0) = 0 OR IDDOCUMENTO = :iddocumento THEN :numdocumento ELSE NUMDOCUMENTO END
                    WHERE IDPESSOA = :idpessoa";

        public const string UpdatePersonWithEmail = @"
                    UPDATE PESSOA SET
                        NOME = :nome,
                        RAZAOSOCIAL = :razaosocial,
                        EMAIL = :email
                    WHERE IDPESSOA = :idpessoa";

        public const string UpdatePerson = @"
                    UPDATE PESSOA SET
                        NOME = :nome,
                        RAZAOSOCIAL = :razaosocial
                    WHERE IDPESSOA = :idpessoa";

        /// <summary>
        /// NVL keeps the stored profession when :idprofiss is null. Every other listed column is
        /// overwritten, with null too.
        /// </summary>
        public const string UpdateNaturalPersonFull = @"
                    UPDATE PESSOAFISICA SET
                        IDPROFISS = NVL(:idprofiss, IDPROFISS),
                        IDCIDADES = :idcidades,
                        IDPAIS = :idpais,
                        CODESTADO = :codestado,
                        DATANASC = :datanasc,
                        IDESTADO = :idestado,
                        IDNACIONALIDADE = :idnacionalidade,
                        SEXO = :sexo
                    WHERE IDPESSOA = :idpessoa";

        /// <summary>
        /// IDPAIS is written from :idnacionalidade, so country and nationality get the same value;
        /// profession, city and state are left as stored.
        /// </summary>
        public const string UpdateNaturalPersonReduced = @"
                    UPDATE PESSOAFISICA SET
                        DATANASC = :datanasc,
                        IDPAIS = :idnacionalidade,
                        IDNACIONALIDADE = :idnacionalidade,
                        SEXO = :sexo
                    WHERE IDPESSOA = :idpessoa";

        public const string InsertNaturalPersonFull = @"
                    INSERT INTO PESSOAFISICA
                        (IDPESSOA, IDPROFISS, IDCIDADES, IDPAIS, CODESTADO, DATANASC,
                         IDESTADO, IDNACIONALIDADE, SEXO)
                    VALUES
                        (:idpessoa, :idprofiss, :idcidades, :idpais, :codestado, :datanasc,
                         :idestado, :idnacionalidade, :sexo)";

        /// <summary>
        /// Same reduced column set as the update, with :idnacionalidade supplying both IDPAIS and
        /// IDNACIONALIDADE and the other columns not given.
        /// </summary>
        public const string InsertNaturalPersonReduced = @"
                    INSERT INTO PESSOAFISICA
                        (IDPESSOA, DATANASC, IDPAIS, IDNACIONALIDADE, SEXO)
                    VALUES
                        (:idpessoa, :datanasc, :idnacionalidade, :idnacionalidade, :sexo)";

        /// <summary>
        /// Rebuilt on each read by reflection over public static fields, which include const
        /// strings, so a new constant is picked up with no change here. Each value is followed by a
        /// line break, in the order reflection returns the fields.
        /// </summary>
        public static string AllText
        {
            get
            {
                var result = new StringBuilder();
                var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public;
                foreach (var field in typeof(TotvsCmOracleExportSql).GetFields(flags))
                {
                    // The 'as string' cast skips any public static field that is not a string.
                    var value = field.GetValue(null) as string;
                    if (value != null) result.AppendLine(value);
                }
                return result.ToString();
            }
        }
    }
}
