/*
 * Decides whether exports of the Oracle CM_* tables run Live or Preview by reading the
 * [Integration] section of an INI file. Load() resolves config-internal.ini in the application
 * base directory and passes it to Load(path). Load(path) falls back to Live when the file or the
 * section is absent, and otherwise requires a valid mode. TryReadIntegrationSettings collects the
 * two raw values in a single pass over the lines, and IsTrue turns the preview flag text into a
 * bool. Live() and Preview() build instances directly without touching disk.
 */
using System;
using System.IO;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Política de leitura das tabelas CM_* do Oracle. Sem arquivo ou sem a seção
    /// [Integration], o modo é Live; com a seção, CmOracleExportMode é obrigatório.
    /// </summary>
    internal sealed class CmOracleExportSettings
    {
        private const string SectionName = "Integration";
        private const string ModeKey = "CmOracleExportMode";
        private const string IncludeParameterValuesKey = "CmOracleExportPreviewIncludeParameterValues";

        private CmOracleExportSettings(CmOracleExportMode mode, bool includeParameterValues)
        {
            Mode = mode;
            IncludeParameterValues = includeParameterValues;
        }

        public CmOracleExportMode Mode { get; private set; }
        public bool IsPreview { get { return Mode == CmOracleExportMode.Preview; } }
        public bool IncludeParameterValues { get; private set; }

        public static CmOracleExportSettings Live()
        {
            // This factory pins IncludeParameterValues to false, but Load can still return a Live
            // instance with it true when the file sets the key.
            return new CmOracleExportSettings(CmOracleExportMode.Live, false);
        }

        public static CmOracleExportSettings Preview(bool includeParameterValues = false)
        {
            return new CmOracleExportSettings(CmOracleExportMode.Preview, includeParameterValues);
        }

        public static CmOracleExportSettings Load()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config-internal.ini");
            return Load(path);
        }

        internal static CmOracleExportSettings Load(string path)
        {
            // A missing file or blank path is not an error: the caller gets the default Live
            // policy.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return Live();
            string modeText;
            string includeText;
            // A file without any [Integration] header also yields Live, even if the keys appear
            // under other sections.
            if (!TryReadIntegrationSettings(path, out modeText, out includeText))
                return Live();
            // Once the section exists, an absent, empty or whitespace-only mode is rejected rather
            // than defaulted.
            if (string.IsNullOrWhiteSpace(modeText))
                throw new InvalidOperationException(
                    "A seção [Integration] existe, mas CmOracleExportMode não foi configurado. " +
                    "Use 'Live' ou 'Preview'.");
            var normalized = modeText == null ? null : modeText.Trim();
            // Matching ignores case and surrounding spaces, so 'preview' or ' LIVE ' pass, while
            // any other text, such as 'Test', throws.
            if (!string.IsNullOrEmpty(normalized) &&
                !string.Equals(normalized, "Live", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(normalized, "Preview", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "CmOracleExportMode inválido. Use somente 'Live' ou 'Preview'.");
            var mode = string.Equals(normalized, "Preview", StringComparison.OrdinalIgnoreCase)
                ? CmOracleExportMode.Preview
                : CmOracleExportMode.Live;
            // The flag is applied for either mode, and unset text gives false.
            return new CmOracleExportSettings(mode, IsTrue(includeText));
        }

        private static bool TryReadIntegrationSettings(
            string path, out string mode, out string includeParameterValues)
        {
            mode = null;
            includeParameterValues = null;
            var section = string.Empty;
            var sectionFound = false;

            foreach (var raw in File.ReadAllLines(path))
            {
                var line = (raw ?? string.Empty).Trim();
                // After trimming, lines starting with ; or # are treated as comments.
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal) ||
                    line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                if (line.StartsWith("[", StringComparison.Ordinal) &&
                    line.EndsWith("]", StringComparison.Ordinal))
                {
                    // Header text is trimmed, so '[ integration ]' matches. A line starting with
                    // '[' but not ending with ']' falls through and is parsed as a key line.
                    section = line.Substring(1, line.Length - 2).Trim();
                    if (string.Equals(section, SectionName, StringComparison.OrdinalIgnoreCase))
                        sectionFound = true;
                    continue;
                }

                // Keys before the first header, or under any other section, are ignored.
                if (!string.Equals(section, SectionName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var separator = line.IndexOf('=');
                // Skips lines without '=' or with nothing before it. The value is everything after
                // the first '=', so 'a=b=c' gives 'b=c'.
                if (separator < 1) continue;
                var key = line.Substring(0, separator).Trim();
                var value = line.Substring(separator + 1).Trim();
                if (string.Equals(key, ModeKey, StringComparison.OrdinalIgnoreCase))
                {
                    // mode stays non-null after any assignment, even an empty one, and is not
                    // reset between repeated [Integration] sections. A second occurrence anywhere
                    // in them therefore throws.
                    if (mode != null)
                        throw new InvalidOperationException(
                            "CmOracleExportMode foi configurado mais de uma vez.");
                    mode = value;
                }
                else if (string.Equals(
                    key, IncludeParameterValuesKey, StringComparison.OrdinalIgnoreCase))
                {
                    // Repeats of this key are allowed, and the last one wins.
                    includeParameterValues = value;
                }
            }

            // True whenever a header matched, even if neither key appeared, in which case Load
            // throws for the missing mode.
            return sectionFound;
        }

        private static bool IsTrue(string value)
        {
            // Accepts true, 1, yes or sim after trimming, ignoring case. Null, 'false', '0' or any
            // other text gives false.
            return string.Equals(value == null ? null : value.Trim(), "true",
                       StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value == null ? null : value.Trim(), "1",
                       StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value == null ? null : value.Trim(), "yes",
                       StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value == null ? null : value.Trim(), "sim",
                       StringComparison.OrdinalIgnoreCase);
        }
    }
}
