/*
 * Turns a PMS text line into an integration entity, taking field offsets and date formats from
 * XmlConfig instead of fixed numbers. ExtractEntity sends reservation lines to
 * TxtReservationParser and sends other lines, by prefix, to a reader for check-in, check-out,
 * change or room move. Each reader fetches the config item for its action, pulls fields by name
 * with Substring and builds the entity. Names go through ExtractFullName, which either splits one
 * full-name field or joins separate first-name and surname fields, strips accents and punctuation,
 * and returns a first/last pair plus the full name. The config is loaded on first use and kept for
 * the life of the instance.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using RaldeNo.Integration.Service.Integration.Entities;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Integration.Service.Integration.Managers;

namespace RaldeNo.Integration.Service.Integration.Extractors
{
    public class XmlExtractorType : IExtractorType
    {
        /// <summary>
        /// Holds the parsed config; the XmlConfig property fills it on first use.
        /// </summary>
        private XmlConfig _XmlConfig;

        #region private Members

        private XmlConfig XmlConfig
        {
            get
            {
                // The first access loads from disk. Load rethrows its failures, so a missing or
                // bad file surfaces as an exception from whichever reader asked for the config.
                if (_XmlConfig == null)
                    _XmlConfig = XmlConfig.Load();

                return _XmlConfig;
            }
        }

        #endregion private Members

        public IntegrationEntity ExtractEntity(string line)
        {
            IntegrationEntity entity = null;

            // Reservation lines are matched case-insensitively and before the general length
            // check, because this condition already guards against null and short lines. A parse
            // failure is logged with the parser's message and yields null; the line does not fall
            // through to the other prefixes.
            if (!string.IsNullOrEmpty(line) && line.Length >= 3
                && string.Equals(line.Substring(0, 3), "RSV", StringComparison.OrdinalIgnoreCase))
            {
                Services.Integrator.Integration.Entities.PmsReservationPayload payload;
                string lineError;
                if (Services.Integrator.Integration.Extractors.TxtReservationParser.TryParse(line, out payload, out lineError))
                    return new RsvEntity { Payload = payload };

                Services.Core.ErrorsLogger.LogError("TXT RSV", string.Format("Linha inválida: {0}. {1}", line, lineError));
                return null;
            }

            // A null, empty or under-three-character line gives null, which the caller logs as an
            // unknown action.
            if (string.IsNullOrEmpty(line) || line.Length < 3)
                return entity;

            // The one-letter prefixes catch any line that starts with that letter, so "IN..." is a
            // check-in, "OUT..." a check-out, and "M" alone already covers "MUD" and "MOV". The
            // branches are tried in order, and these prefix tests are case-sensitive.
            if (line.Substring(0, 3) == "CHI" || line.Substring(0, 3) == "CKI" || line.Substring(0, 1) == "I")
            {
                entity = ExtractCheckin(line);
            }
            else if (line.Substring(0, 3) == "CHO" || line.Substring(0, 3) == "CKO" || line.Substring(0, 1) == "O")
            {
                entity = ExtractCheckout(line);
            }
            else if (line.Substring(0, 3) == "ALT" || line.Substring(0, 3) == "ANP")
            {
                entity = ExtractAlt(line);
            }
            else if (line.Substring(0, 3) == "MUD" || line.Substring(0, 3) == "MOV" || line.Substring(0, 1) == "M")
            {
                entity = ExtractMov(line);
            }

            return entity;
        }

        private CheckinEntity ExtractCheckin(string line)
        {
            // Needs a CKI item with Apto and DataSaida fields in the config. If the item or either
            // field is missing, a NullReferenceException follows.
            var xmlConfig = XmlConfig.GetConfigItem(Managers.IntegrationAction.CKI);
            var entity = new CheckinEntity();
            var aptoField = xmlConfig.GetField("Apto");
            entity.Apto = ExtractApto(line, aptoField);
            var names = ExtractFullName(line, xmlConfig);
            entity.NomeHospede = names.NameEstructure.First();
            entity.SobreNomeHospede = names.NameEstructure.Last();
            entity.NomeCompleto = names.FullName;
            var dtField = xmlConfig.GetField("DataSaida");
            // The date slice is as long as the format string, not the field's Length, so a
            // "dd/MM/yyyy" format reads 10 characters from InitialPosition.
            entity.DataSaida = DateTime.ParseExact(line.Substring(dtField.InitialPosition, dtField.Format.Length), dtField.Format, null);

            // HORA SAIDA
            var hrField = xmlConfig.GetField("HoraSaida");
            if (hrField != null)
            {
                // The time is parsed with the field's own format into a DateTime, and only its
                // hours, minutes and seconds are kept. Unlike the access code below, a parse
                // failure here is not caught.
                var hr = DateTime.ParseExact(line.Substring(hrField.InitialPosition, hrField.Length), hrField.Format, null);
                entity.HoraSaida = new TimeSpan(hr.Hour, hr.Minute, hr.Second);
            }

            // CODIGO DE ACESSO
            var codeField = xmlConfig.GetField("CodigoAcesso");
            if (codeField != null)
            {
                try
                {
                    // A blank or non-numeric code is logged, and CodigoAcesso keeps its default
                    // value.
                    entity.CodigoAcesso = Convert.ToInt32(line.Substring(codeField.InitialPosition, codeField.Length).Trim());
                }
                catch (Exception ex)
                {
                    Services.Core.ErrorsLogger.LogError("INTEGRAÇÃO", string.Format("Não foi possível converter o Código de Acesso. Linha: {0}", line), ex);
                }
            }

            return entity;
        }

        private CheckoutEntity ExtractCheckout(string line)
        {
            var xmlConfig = XmlConfig.GetConfigItem(Managers.IntegrationAction.CKO);
            var entity = new CheckoutEntity();
            var field = xmlConfig.GetField("Apto");
            // Check-out needs only the room, taken from the configured Apto slice with spaces
            // trimmed.
            entity.Apto = line.Substring(field.InitialPosition, field.Length).Trim();
            return entity;
        }

        private AltEntity ExtractAlt(string line)
        {
            var xmlConfig = XmlConfig.GetConfigItem(Managers.IntegrationAction.ALT);
            var entity = new AltEntity();
            var aptoField = xmlConfig.GetField("Apto");
            entity.Apto = ExtractApto(line, aptoField);

            var names = ExtractFullName(line, xmlConfig);
            entity.NomeHospede = names.NameEstructure.First();
            entity.SobreNomeHospede = names.NameEstructure.Last();
            entity.NomeCompleto = names.FullName;
            var dtField = xmlConfig.GetField("DataSaida");
            entity.DataSaida = DateTime.ParseExact(line.Substring(dtField.InitialPosition, dtField.Format.Length), dtField.Format, null);
            return entity;
        }

        private MovEntity ExtractMov(string line)
        {
            var xmlConfig = XmlConfig.GetConfigItem(Managers.IntegrationAction.MOV);
            var entity = new MovEntity();
            // This reader sets the action on its entity explicitly. IntegrationManager switches on
            // that value to choose a processor.
            entity.IntegrationAction = IntegrationAction.MOV;
            var aptoAnteriorField = xmlConfig.GetField("AptoAnterior");
            entity.OldApto = ExtractApto(line, aptoAnteriorField);
            var aptoAtualField = xmlConfig.GetField("AptoAtual");
            entity.NewApto = ExtractApto(line, aptoAtualField);
            return entity;
        }

        private string ExtractApto(string line, Entities.XmlConfigField aptoField)
        {
            return line.Substring(aptoField.InitialPosition, aptoField.Length).Trim();
        }

        /// <summary>
        /// Prefers a single NomeCompleto field. Only when the config has none does it read
        /// NomeHospede and SobreNomeHospede, and either of those that is missing counts as empty.
        /// </summary>
        private ExtractedName ExtractFullName(string line, XmlConfigItem xmlConfig)
        {
            var nomeHospede = "";
            var sobreNomeHospede = "";

            var nomeCompletoField = xmlConfig.GetField("NomeCompleto");

            if (nomeCompletoField != null)
            {
                var nomeCompleto = line.Substring(nomeCompletoField.InitialPosition, nomeCompletoField.Length);

                // Alignment "E" means left-aligned, so the padding sits at the end and is cut off.
                // Any other alignment keeps the slice exactly as read.
                if (nomeCompletoField.Alignment == "E") //Left Alignment
                    nomeCompleto = nomeCompleto.TrimEnd(' ');

                return new ExtractedName
                {
                    NameEstructure = ExtractNomeCompleto(nomeCompleto, xmlConfig),
                    FullName = nomeCompleto,
                };
            }

            var nomeHospedeField = xmlConfig.GetField("NomeHospede");

            if (nomeHospedeField != null)
            {
                nomeHospede = line.Substring(nomeHospedeField.InitialPosition, nomeHospedeField.Length);

                if (nomeHospedeField.Alignment == "E") //Left Alignment
                    nomeHospede = nomeHospede.TrimEnd(' ');
            }

            var sobreNomeHospedeField = xmlConfig.GetField("SobreNomeHospede");

            if (sobreNomeHospedeField != null)
            {
                sobreNomeHospede = line.Substring(sobreNomeHospedeField.InitialPosition, sobreNomeHospedeField.Length);

                if (sobreNomeHospedeField.Alignment == "E") //Left Alignment
                    sobreNomeHospede = sobreNomeHospede.TrimEnd(' ');
            }

            return new ExtractedName
            {
                NameEstructure = ExtractFullName(nomeHospede, sobreNomeHospede, xmlConfig),
                FullName = (nomeHospede + " " + sobreNomeHospede).Trim(),
            };
        }

        /// <summary>
        /// Maps the listed accented vowels and the cedilla, in both cases, to plain letters, so
        /// "JOÃO" becomes "JOAO". Other characters pass through unchanged.
        /// </summary>
        private string RemoverAcentos(string strTexto)
        {
            strTexto = Regex.Replace(strTexto, "[ÁÀÂÃ]", "A");
            strTexto = Regex.Replace(strTexto, "[ÉÈÊ]", "E");
            strTexto = Regex.Replace(strTexto, "[Í]", "I");
            strTexto = Regex.Replace(strTexto, "[ÓÒÔÕ]", "O");
            strTexto = Regex.Replace(strTexto, "[ÚÙÛÜ]", "U");
            strTexto = Regex.Replace(strTexto, "[Ç]", "C");

            strTexto = Regex.Replace(strTexto, "[áàâã]", "a");
            strTexto = Regex.Replace(strTexto, "[éèê]", "e");
            strTexto = Regex.Replace(strTexto, "[í]", "i");
            strTexto = Regex.Replace(strTexto, "[óòôõ]", "o");
            strTexto = Regex.Replace(strTexto, "[úùûü]", "u");
            strTexto = Regex.Replace(strTexto, "[ç]", "c");
            return strTexto;
        }

        private string[] ExtractNomeCompleto(string nomeCompleto, XmlConfigItem xmlConfig)
        {
            nomeCompleto = RemoverAcentos(nomeCompleto);
            // Commas and periods are dropped and a slash becomes a space, so "SILVA/JOAO" splits
            // into "SILVA" and "JOAO".
            nomeCompleto = nomeCompleto.Replace(",", "").Replace("/", " ").Replace(".", "");
            var arrayOfString = nomeCompleto.Split(' ');

            // LastNamePosition 0 means the surname comes first: ["SILVA","JOAO"] returns first
            // name "JOAO" and surname "SILVA", and a single word fills both. Any other value
            // returns the first and last words, so "JOAO DA SILVA" gives "JOAO" and "SILVA".
            if (xmlConfig.LastNamePosition == 0)
                return new string[2] { arrayOfString.Length > 1 ? arrayOfString[1] : arrayOfString[0], arrayOfString[0] };

            return new string[2] { arrayOfString.First(), arrayOfString.Last() };
        }

        private string[] ExtractFullName(string nomeHospede, string sobreNomeHospede, XmlConfigItem xmlConfig)
        {
            // Both parts are joined with one space, and the outer spaces are removed before the
            // same punctuation cleanup.
            var nomeCompleto = string.Format("{0} {1}", RemoverAcentos(nomeHospede), RemoverAcentos(sobreNomeHospede)).TrimEnd(' ').TrimStart(' ');
            nomeCompleto = nomeCompleto.Replace(",", "").Replace("/", " ").Replace(".", "");
            var arrayOfString = nomeCompleto.Split(' ');

            // Here only the value 1 keeps the order, so "MARIA SOUZA" gives first name "MARIA" and
            // surname "SOUZA"; any other value swaps them.
            if (xmlConfig.LastNamePosition == 1)
                return new string[2] { arrayOfString.First(), arrayOfString.Last() };

            return new string[2] { arrayOfString.Last(), arrayOfString.First() };
        }
    }

    /// <summary>
    /// The result of a name read. As built in this class, NameEstructure holds two entries, first
    /// name then surname, and FullName holds the text as read, before accents are removed.
    /// </summary>
    public class ExtractedName
    {
        public string[] NameEstructure { get; set; }

        public string FullName { get; set; }
    }
}
