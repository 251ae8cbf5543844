using System;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Persists the last successful extraction window so the next cycle does
    /// not overlap already-processed data. The value is the successful start
    /// of the last cycle — never the finish.
    /// </summary>
    public sealed class FilePmsSyncCheckpoint : IPmsSyncCheckpoint
    {
        public FilePmsSyncCheckpoint()
            : this(PmsSyncState.DefaultPath)
        {
        }

        public FilePmsSyncCheckpoint(string path)
        {
            // A blank path is rejected here, so the error shows at construction rather than on the
            // first load or persist.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException("path");
            Path = path;
        }

        public string Path { get; private set; }

        public bool TryLoad(out DateTime timestamp)
        {
            return PmsSyncState.TryLoadLastSyncTimestamp(Path, out timestamp);
        }

        /// <summary>
        /// The result comes straight from PmsSyncState, and callers decide what to do on false.
        /// </summary>
        public bool Persist(DateTime timestamp)
        {
            return PmsSyncState.PersistLastSyncTimestamp(Path, timestamp);
        }
    }
}
