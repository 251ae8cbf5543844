/*
 * Stores one UTC sync checkpoint in an INI file, section PmsSync and key LastSyncUtc, either in a
 * default file beside the executable or at a per-company path. Reads and writes log errors and
 * return false instead of throwing. The value is written in round-trip "O" format, so it parses
 * back with its Kind.
 */
using System;
using System.Globalization;
using System.IO;
using RaldeNo.Services.Core;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    public static class PmsSyncState
    {
        private static readonly string SyncStateFile =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pms-sync-state.ini");

        private const string IniSection = "PmsSync";
        private const string IniKeyLastSync = "LastSyncUtc";
        private const int MaxInitialLookbackDays = 30;

        public static string DefaultPath { get { return SyncStateFile; } }

        /// <summary>
        /// Company 7 maps to pms-sync-state.company-7.ini in the base directory.
        /// </summary>
        public static string PathForCompany(int companyId)
        {
            string fileName = string.Format("pms-sync-state.company-{0}.ini", companyId);
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>
        /// Checks only the default file, not any per-company path.
        /// </summary>
        public static bool HasCheckpoint()
        {
            DateTime timestamp;
            return TryLoadLastSyncTimestamp(out timestamp);
        }

        /// <summary>
        /// Attempts to parse the persisted checkpoint.
        /// A missing or malformed file MUST return <c>false</c> so the caller
        /// falls back to the initial relevance window rather than to a stale
        /// default timestamp.
        /// </summary>
        public static bool TryLoadLastSyncTimestamp(out DateTime timestamp)
        {
            return TryLoadLastSyncTimestamp(SyncStateFile, out timestamp);
        }

        public static bool TryLoadLastSyncTimestamp(string path, out DateTime timestamp)
        {
            timestamp = default(DateTime);

            if (!File.Exists(path))
                return false;

            try
            {
                var ini = new IniFile(path);
                string raw = ini.GetSetting(IniSection, IniKeyLastSync);
                // RoundtripKind reads the "O" text written by Persist back as a UTC value; an
                // empty or unparsable setting returns false.
                if (DateTime.TryParse(raw, null, DateTimeStyles.RoundtripKind, out timestamp))
                    return true;
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError("PmsSyncState", "Erro ao ler timestamp de sincronização", ex);
            }

            return false;
        }

        public static DateTime LoadLastSyncTimestamp()
        {
            DateTime ts;
            if (TryLoadLastSyncTimestamp(out ts))
                return ts;
            // Without a checkpoint, the window starts 30 days before now.
            return DateTime.UtcNow.AddDays(-MaxInitialLookbackDays);
        }

        public static bool PersistLastSyncTimestamp(DateTime utcNow)
        {
            return PersistLastSyncTimestamp(SyncStateFile, utcNow);
        }

        /// <summary>
        /// An exception, such as an unwritable directory, is logged and reported as false.
        /// </summary>
        public static bool PersistLastSyncTimestamp(string path, DateTime utcNow)
        {
            try
            {
                IniFile ini;
                if (File.Exists(path))
                {
                    ini = new IniFile(path);
                }
                else
                {
                    // A new file is seeded with the section and an empty key before IniFile loads
                    // it; the key is then set and saved.
                    File.WriteAllText(path, string.Format("[{0}]\r\n{1}=\r\n", IniSection, IniKeyLastSync));
                    ini = new IniFile(path);
                }

                ini.AddSetting(IniSection, IniKeyLastSync, utcNow.ToString("O"));
                ini.SaveSettings();
                return true;
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError("PmsSyncState", "Erro ao persistir timestamp de sincronização", ex);
                return false;
            }
        }
    }
}
