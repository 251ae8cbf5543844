/*
 * INI reader and writer that parses the whole file in the constructor into an ordered list of
 * sections. Section and key lookups ignore case. Lines before the first header go to an unnamed
 * section, a missing file leaves everything empty, and a repeated key keeps its last value.
 * SaveSettings rewrites the whole file from memory, dropping comments and blank lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RaldeNo.Services.Core
{
    /// <summary>
    /// Lê e grava arquivos INI ([seção] e chave=valor).
    /// </summary>
    public class IniFile
    {
        private readonly string _path;
        private readonly List<KeyValuePair<string, Dictionary<string, string>>> _sections =
            new List<KeyValuePair<string, Dictionary<string, string>>>();

        public IniFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;

            Dictionary<string, string> section = Section(string.Empty);
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // Only whole-line comments are skipped. "Mode=PmsOnly ; x" keeps the value
                // "PmsOnly ; x".
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // "[ Integrator ]" becomes "Integrator". A repeated header reopens the
                    // existing section instead of creating a second one.
                    section = Section(line.Substring(1, line.Length - 2).Trim());
                    continue;
                }
                var separator = line.IndexOf('=');
                // The split is at the first '=', so "Password = a=b" gives the key Password and
                // the value "a=b". Lines without '=' or starting with '=' are ignored.
                if (separator > 0)
                    section[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }

        public string GetSetting(string section, string key)
        {
            string value;
            // Returns null for a missing key. Looking up an unknown section creates it empty, but
            // empty sections are not saved.
            return Section(section).TryGetValue(key, out value) ? value : null;
        }

        public IDictionary<string, string> GetSection(string section)
        {
            return Section(section);
        }

        public void AddSetting(string section, string key, string value)
        {
            Section(section)[key] = value;
        }

        public void SaveSettings()
        {
            var text = new StringBuilder();
            foreach (var section in _sections)
            {
                if (section.Value.Count == 0)
                    continue;
                // The unnamed section is written without a header. It must come first to be read
                // back into the unnamed section, which is the case when it was created by loading.
                if (section.Key.Length > 0)
                    text.AppendLine("[" + section.Key + "]");
                foreach (var setting in section.Value)
                    text.AppendLine(setting.Key + "=" + setting.Value);
                text.AppendLine();
            }
            File.WriteAllText(_path, text.ToString());
        }

        private Dictionary<string, string> Section(string name)
        {
            foreach (var section in _sections)
            {
                if (string.Equals(section.Key, name, StringComparison.OrdinalIgnoreCase))
                    return section.Value;
            }
            var created = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _sections.Add(new KeyValuePair<string, Dictionary<string, string>>(name, created));
            return created;
        }
    }
}
