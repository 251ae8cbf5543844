/*
 * Models a nested guests response: Result holds result objects, each holding a UHList of stay
 * entries. The entries carry the stay id, name parts, check-in and check-out, apartment number and
 * document.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class DesbravadorFrontOfficeGuestsResponse
    {
        public List<DesbravadorFrontOfficeGuestsResult> Result { get; set; }
    }

    public class DesbravadorFrontOfficeGuestsResult
    {
        public List<DesbravadorFrontOfficeGuestsUH> UHList { get; set; }
    }

    public class DesbravadorFrontOfficeGuestsUH
    {
        public int IdHospedagem { get; set; }

        /// <summary>
        /// This backing value is a public property, so the serializer also treats "_fullName" as a
        /// JSON member alongside "Nome".
        /// </summary>
        public string _fullName { get; set; }

        [JsonProperty("Nome")]
        public string FullName
        {
            get { return _fullName; }
            set
            {
                // A null or empty "Nome" is ignored, keeping earlier values. Otherwise the name is
                // lowercased and trimmed, and the first token becomes Name.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                _fullName = value.ToLower().Trim();

                if (!string.IsNullOrEmpty(_fullName))
                {
                    var nameSplited = _fullName.Split(' ');

                    Name = nameSplited[0].ToLower();

                    // A one-word name leaves Surname null. With more words, Surname is the last
                    // token.
                    if (nameSplited.Length > 1)
                    {
                        Surname = nameSplited[nameSplited.Length - 1].ToLower();
                    }
                }
            }
        }
        public string Name { get; set; }
        public string Surname { get; set; }

        /// <summary>
        /// These are non-nullable DateTime values, so an absent key leaves DateTime.MinValue. A
        /// JSON null here makes deserialization fail.
        /// </summary>
        public DateTime CheckIn { get; set; }
        public DateTime CheckOut { get; set; }
        public string NroApto { get; set; }
        public string Documento { get; set; }
    }
}
