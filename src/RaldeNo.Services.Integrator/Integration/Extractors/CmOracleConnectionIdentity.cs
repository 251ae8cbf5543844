using System;
using System.Collections.Generic;
using System.Text;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Canonical identity of the source database addressed by a TOTVS CM
    /// Oracle connection string: its host/data source and login.
    ///
    /// Differently spelled connection strings that address the same database
    /// get the same identity. Keywords are case insensitive, whitespace is
    /// insignificant, and any other part (port, password, options) is kept out
    /// of the key.
    /// </summary>
    public static class CmOracleConnectionIdentity
    {
        private static readonly string[] DataSourceKeys = new[] { "data source", "datasource", "server" };
        private static readonly string[] UserKeys = new[] { "user id", "userid", "uid", "user" };

        /// <summary>
        /// "Data Source=DB1; User Id=App;Password=x" yields "db1|app". When neither key is present,
        /// the whole connection string, lowercased and stripped of whitespace, becomes the
        /// identity.
        /// </summary>
        public static string From(string connectionString)
        {
            var values = Parse(connectionString);
            string dataSource = FirstValue(values, DataSourceKeys);
            string user = FirstValue(values, UserKeys);
            if (dataSource == null && user == null)
            {
                return Normalize(connectionString);
            }
            // A missing side becomes empty, so a string with only a user gives "|app".
            return (Normalize(dataSource) ?? string.Empty) + "|" + (Normalize(user) ?? string.Empty);
        }

        private static Dictionary<string, string> Parse(string connectionString)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (connectionString ?? string.Empty).Split(new[] { ';' }))
            {
                int separator = pair.IndexOf('=');
                // Pairs without '=' or with an empty key are ignored.
                if (separator <= 0)
                {
                    continue;
                }
                string key = pair.Substring(0, separator).Trim().ToLowerInvariant();
                // When a key is repeated, the first occurrence wins.
                if (!values.ContainsKey(key))
                {
                    // Everything after the first '=' is kept, so values containing '=' stay
                    // intact.
                    values[key] = pair.Substring(separator + 1);
                }
            }
            return values;
        }

        /// <summary>
        /// The order of the keys sets their priority. A blank value falls through to the next
        /// alias.
        /// </summary>
        private static string FirstValue(Dictionary<string, string> values, IEnumerable<string> keys)
        {
            foreach (string key in keys)
            {
                string value;
                if (values.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return null;
        }

        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            var builder = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                if (!char.IsWhiteSpace(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                }
            }
            return builder.ToString();
        }
    }
}
