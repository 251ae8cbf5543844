/*
 * Parses the hotels section of an INI file into hotel credentials plus a list of error messages,
 * without throwing. A MaxParallelHotels key, matched case-insensitively, sets the limit when it
 * holds a positive integer. Every other key, whatever its name, is read as a hotel line. Bad
 * entries are skipped and described in Errors, so callers need to check Errors as well as Hotels.
 */
using System;
using System.Collections.Generic;

namespace RaldeNo.Services.Core
{
    /// <summary>
    /// Hotéis do modo multi-hotel, lidos da seção [Integrator.Hotels] do config.ini:
    /// MaxParallelHotels=N e uma linha por hotel, HotelN=CompanyId;Password;BaseUrl.
    /// </summary>
    public class IntegratorHotelSettings
    {
        public const string Section = "Integrator.Hotels";

        public IList<InternalApiCredential> Hotels { get; } = new List<InternalApiCredential>();

        public IList<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Stays null when the section has no valid MaxParallelHotels value.
        /// </summary>
        public int? MaxParallelHotels { get; set; }

        public static IntegratorHotelSettings FromIni(IniFile ini)
        {
            var settings = new IntegratorHotelSettings();
            foreach (var setting in ini.GetSection(Section))
            {
                if (string.Equals(setting.Key, "MaxParallelHotels", StringComparison.OrdinalIgnoreCase))
                {
                    int max;
                    if (int.TryParse(setting.Value, out max) && max > 0)
                        settings.MaxParallelHotels = max;
                    else
                        settings.Errors.Add("MaxParallelHotels inválido: " + setting.Value);
                    continue;
                }

                // Example: "12; pw ; base" splits into three parts and gives CompanyId 12,
                // Password "pw" and BaseUrl "base" after trimming. A password that contains ';'
                // yields four parts, so that hotel is rejected.
                var parts = setting.Value.Split(';');
                int companyId;
                if (parts.Length != 3 || !int.TryParse(parts[0].Trim(), out companyId) || companyId <= 0
                    || parts[1].Trim().Length == 0 || parts[2].Trim().Length == 0)
                {
                    settings.Errors.Add("Hotel inválido em [" + Section + "] " + setting.Key
                        + ": informe CompanyId;Password;BaseUrl.");
                    continue;
                }

                settings.Hotels.Add(new InternalApiCredential
                {
                    CompanyId = companyId,
                    Password = parts[1].Trim(),
                    BaseUrl = parts[2].Trim()
                });
            }
            return settings;
        }
    }
}
