/*
 * Turns one fixed-width text line into an integration entity chosen by its three-letter prefix,
 * and reads every field from hard-coded character offsets. ExtractEntity picks the reader, and
 * each reader builds its entity with Substring calls. A line that ends before a field does makes
 * Substring throw ArgumentOutOfRangeException, and a null line or one under three characters
 * throws before any reader runs. An unmatched prefix yields null.
 */
using System;
using System.Linq;
using RaldeNo.Integration.Service.Integration.Entities;

namespace RaldeNo.Integration.Service.Integration.Extractors
{
    public class CmExtractorType : Interfaces.IExtractorType
    {
        public CmExtractorType()
        {
        }

        #region IExtractorType Members

        public IntegrationEntity ExtractEntity(string line)
        {
            IntegrationEntity entity = null;

            if (line.Substring(0, 3) == "CHI")
            {
                entity = ExtractCheckin(line);
            }
            else if (line.Substring(0, 3) == "CHO")
            {
                entity = ExtractCheckout(line);
            }
            else if (line.Substring(0, 3) == "ALT")
            {
                entity = ExtractAlt(line);
            }
            else if (line.Substring(0, 3) == "MUD")
            {
                entity = ExtractMov(line);
            }

            return entity;
        }

        private CheckinEntity ExtractCheckin(string line)
        {
            var entity = new CheckinEntity();
            entity.Apto = line.Substring(4, 4).Trim();
            // The name area is characters 9 to 46. After trailing spaces are cut, its last
            // space-separated word becomes the surname, so "MARIA DA SILVA" gives "SILVA", while
            // the first name takes only characters 9 to 20.
            String[] names = line.Substring(9, 38).TrimEnd(' ').Split(' ');
            entity.NomeHospede = line.Substring(9, 12).TrimEnd(' ');
            entity.SobreNomeHospede = names.Last();
            entity.CodigoAcesso = 0;
            try
            {
                // The departure date is characters 60 to 69 in day/month/year form. A bad date is
                // logged and DataSaida keeps its default value.
                entity.DataSaida = DateTime.ParseExact(line.Substring(60, 10), "dd/MM/yyyy", null);
            }
            catch (Exception ex)
            {
                Services.Core.ErrorsLogger.LogError("INTEGRAÇÃO", string.Format("Erro no parse da DataSaida pelo CmExtractorType. LINE: {0}", line), ex);
            }
            try
            {
                // Characters 83 to 90, such as "14:30:00", lose their colons to become "143000"
                // and parse as 14:30:00. Any failure here is ignored silently.
                entity.HoraSaida = TimeSpan.ParseExact(line.Substring(83, 8).Replace(":", ""), "hhmmss", null);
            }
            catch { }
            return entity;
        }

        private CheckoutEntity ExtractCheckout(string line)
        {
            var entity = new CheckoutEntity();
            entity.Apto = line.Substring(4, 4).Trim();
            return entity;
        }

        private AltEntity ExtractAlt(string line)
        {
            var entity = new AltEntity();
            entity.Apto = line.Substring(4, 4).Trim();

            String[] names = line.Substring(10, 37).TrimEnd(' ').Split(' ');
            entity.NomeHospede = line.Substring(10, 38);
            entity.SobreNomeHospede = names.Last();

            entity.CodigoAcesso = 0;
            // Unlike the check-in reader, this one does not catch a bad date, so the exception
            // leaves ExtractEntity.
            entity.DataSaida = DateTime.ParseExact(line.Substring(60, 10), "dd/MM/yyyy", null);
            return entity;
        }

        private MovEntity ExtractMov(string line)
        {
            var entity = new MovEntity();
            entity.OldApto = line.Substring(4, 4).Trim();
            // The old room is characters 4 to 7 and the new room is characters 8 to 11.
            entity.NewApto = line.Substring(8, 4).Trim();
            return entity;
        }

        #endregion IExtractorType Members
    }
}
