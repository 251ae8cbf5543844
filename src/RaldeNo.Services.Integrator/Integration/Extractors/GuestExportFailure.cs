/*
 * Classifies and describes guest export failures from an exception chain. Category sorts a failure
 * into Data, Temporary or Unknown. It uses the exception type, a given error code and ORA- codes
 * found in messages along the InnerException chain. Code pulls out the first ORA- code text, and
 * Sanitize masks the guest's own values and other sensitive patterns in a message.
 * TechnicalDetails appends diagnostics stored in the exceptions' Data. The methods share no state
 * and can be called in any order.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// O commit final do PMS retornou ou confirmou que a gravação é incerta.
    /// </summary>
    public sealed class PmsWriteUncertainException : Exception
    {
        /// <summary>
        /// Keeps the given exception as InnerException, so Code and TechnicalDetails, which walk
        /// the chain, still reach its ORA- text and diagnostics.
        /// </summary>
        public PmsWriteUncertainException(Exception inner) : base("Resultado do commit no PMS incerto.", inner) { }
    }

    internal static class GuestExportFailure
    {
        public static string Category(Exception exception, string errorCode)
        {
            // Checked first, so an uncertain commit stays Unknown even when its inner exception
            // carries an ORA- code that would otherwise make it Data or Temporary.
            if (exception is PmsWriteUncertainException) return "Unknown";
            // With a null exception and none of these codes, the loop below does not run and the
            // result is Unknown.
            if (errorCode == "LOCALITY_NOT_FOUND" || errorCode == "HOTEL_SCOPE_NOT_CONFIGURED" || errorCode == "GUEST_OUTSIDE_HOTEL_SCOPE") return "Data";
            for (var current = exception; current != null; current = current.InnerException)
            {
                var match = Regex.Match(current.Message ?? "", @"ORA-(\d{5})");
                // A message without an ORA- code gives 0, which matches none of the codes or
                // ranges below.
                int ora = match.Success ? int.Parse(match.Groups[1].Value) : 0;
                // Each level runs the Data test before the Temporary test, and the outer level is
                // tested before its inner exception. So an outer IOException wrapping an ORA-01400
                // message is Temporary, while an outer ORA-01400 message wrapping a
                // TimeoutException is Data. && binds tighter than ||, so the last term is the
                // range 1800 to 1899.
                if (ora == 2291 || ora == 2292 || ora == 1400 || ora == 1722 || ora == 12899 || ora >= 1800 && ora < 1900)
                    return "Data";
                if (current is TimeoutException || current is System.IO.IOException || current is System.Net.WebException ||
                    ora >= 12500 && ora < 12600 || ora == 12170 || ora == 3113 || ora == 3114 || ora == 1033 || ora == 1034 || ora == 1089)
                    return "Temporary";
            }
            return "Unknown";
        }

        public static string Sanitize(string text, PmsGuestExportPayload guest)
        {
            if (text == null) return null;

            // String properties whose names contain Pms, Revision or Request, and
            // IntegratorVersion, are left unmasked. Sorting by value length, longest first, masks
            // a street such as 'Rua Ana' whole before a first name 'Ana' could turn it into 'Rua
            // <omitido>' and stop the street from matching.
            var properties = typeof(PmsGuestExportPayload).GetProperties()
                .Where(x => x.PropertyType == typeof(string) && !x.Name.Contains("Pms") && !x.Name.Contains("Revision") &&
                            !x.Name.Contains("Request") && x.Name != "IntegratorVersion")
                .OrderByDescending(x => ((string)x.GetValue(guest, null) ?? "").Length);

            foreach (PropertyInfo property in properties)
            {
                var raw = (string)property.GetValue(guest, null);
                // Values under three characters are skipped. The lookarounds require no letter,
                // digit or underscore on either side, so 'Ana' is not masked inside 'Mariana'.
                if (!string.IsNullOrEmpty(raw) && raw.Length >= 3)
                    text = Regex.Replace(
                        text,
                        @"(?<![\p{L}\p{N}_])" + Regex.Escape(raw) + @"(?![\p{L}\p{N}_])",
                        "<omitido>");
            }
            // Any single-quoted literal left after the guest values is masked, whatever it holds.
            text = Regex.Replace(text, @"'[^']*'", "'<omitido>'");
            // Case-insensitive; the captured key keeps its own spelling and the value up to ';' or
            // line end is masked. So 'Password=abc;Data Source=x' becomes 'Password=<omitido>;Data
            // Source=<omitido>'.
            text = Regex.Replace(text, @"(?i)(password|pwd|user id|data source)\s*=\s*[^;\r\n]+", "$1=<omitido>");
            text = Regex.Replace(text, @"[\w.+-]+@[\w.-]+\.[a-zA-Z]{2,}", "<email omitido>");
            return text;
        }

        public static string TechnicalDetails(Exception exception)
        {
            // Starts from the full ToString text, which already includes the inner exceptions,
            // then adds each level's CmOracleDiagnostic string, outermost first.
            var details = exception.ToString();
            for (var current = exception; current != null; current = current.InnerException)
            {
                var diagnostic = current.Data["CmOracleDiagnostic"] as string;
                if (!string.IsNullOrEmpty(diagnostic))
                    details += Environment.NewLine + diagnostic;
            }
            return details;
        }

        public static string Code(Exception exception, string fallback)
        {
            // Returns the first ORA- code found from outermost to innermost, as text such as
            // 'ORA-12899'. It can come from a different level than the one that decided Category.
            for (var current = exception; current != null; current = current.InnerException)
            {
                var match = Regex.Match(current.Message ?? "", @"ORA-\d{5}");
                if (match.Success) return match.Value;
            }
            return fallback;
        }
    }
}
