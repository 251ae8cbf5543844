using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Mutual exclusion for the TOTVS CM Oracle guest export.
    ///
    /// The key is the database identity — host/data source plus login, not the
    /// literal connection string — so differently spelled connection strings
    /// for the same database still take turns. Passwords are not part of the key.
    ///
    /// It is a named kernel mutex, so it also serializes exports running in
    /// other processes on the same machine.
    /// </summary>
    public sealed class CmOracleExportLock : IDisposable
    {
        internal static TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);

        private readonly Mutex _mutex;
        private bool _released;

        private CmOracleExportLock(Mutex mutex)
        {
            _mutex = mutex;
        }

        public static string MutexName(string connectionString)
        {
            string hash;
            using (var sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(CmOracleConnectionIdentity.From(connectionString)));
                // Keeps the first 16 bytes of SHA-256 as 32 hex characters. The name stays short
                // and carries no connection text.
                hash = BitConverter.ToString(digest, 0, 16).Replace("-", string.Empty);
            }
            // On Windows the Global\ prefix makes the mutex visible across sessions. Elsewhere the
            // name is used as is.
            string prefix = Environment.OSVersion.Platform == PlatformID.Win32NT ? "Global\\" : string.Empty;
            return prefix + "JalbeZoCmOracleExport_" + hash;
        }

        /// <summary>
        /// Waits for any export of the same database to finish instead of
        /// starting a second one. The wait is bounded by the default timeout.
        /// </summary>
        public static CmOracleExportLock Acquire(string connectionString)
        {
            return Acquire(connectionString, DefaultTimeout);
        }

        public static CmOracleExportLock Acquire(string connectionString, TimeSpan timeout)
        {
            // Created without initial ownership; ownership comes only from WaitOne.
            var mutex = new Mutex(false, MutexName(connectionString));
            bool acquired;
            try
            {
                acquired = mutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                // The previous holder terminated without releasing; the mutex is
                // ours now and the request proceeds.
                acquired = true;
            }
            if (!acquired)
            {
                // The handle is released here, because no lock object will own it on the timeout
                // path.
                mutex.Dispose();
                throw new TimeoutException(string.Format(
                    "Outro export CM Oracle para o mesmo banco não terminou em {0} s.",
                    (int)timeout.TotalSeconds));
            }
            return new CmOracleExportLock(mutex);
        }

        /// <summary>
        /// Repeated calls are ignored. ReleaseMutex throws if called from a thread other than the
        /// one that acquired the mutex, so dispose on the acquiring thread.
        /// </summary>
        public void Dispose()
        {
            if (_released)
            {
                return;
            }
            _released = true;
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
