using System.Text.RegularExpressions;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Normalises the guest address postal code: a foreign address keeps its
    /// trimmed value, while a Brazilian (or country-less) address keeps only
    /// the digits, and an empty result becomes null instead of "".
    /// </summary>
    public static class PmsPostalCode
    {
        public static string Format(PmsGuestExportPayload guest)
        {
            // An address counts as foreign only when it has a country name other than Brasil or
            // Brazil, in any letter case. A foreign null zip stays null. For Brazil, "01310-100"
            // becomes "01310100".
            if (!string.IsNullOrWhiteSpace(guest.AddressCountryName)
                && !string.Equals(guest.AddressCountryName, "Brasil", System.StringComparison.OrdinalIgnoreCase)
                && !string.Equals(guest.AddressCountryName, "Brazil", System.StringComparison.OrdinalIgnoreCase))
            {
                return guest.AddressZipCode == null ? null : guest.AddressZipCode.Trim();
            }

            string digits = Regex.Replace(guest.AddressZipCode ?? string.Empty, "[^0-9]", "");
            return digits.Length == 0 ? null : digits;
        }
    }
}
