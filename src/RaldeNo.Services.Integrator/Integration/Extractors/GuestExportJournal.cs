/*
 * Keeps a per-company JSON journal of guest-export outcomes. GetState reconciles each guest's
 * stored state with its payload, and ShouldAttempt decides from that state whether to export.
 * Record updates the counters and queues the acknowledgement in Pending, and Flush later delivers
 * the queue through a caller's delegate. Every change is saved by rewriting the whole file, and
 * AdvanceCycle moves the cycle counter that drives back-off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Local journal of guest-export decisions. Web acknowledgement is delayed/collective.
    /// </summary>
    public sealed class GuestExportJournal
    {
        private readonly string _path; private readonly Document _document;
        public string Version { get; private set; }
        /// <summary>
        /// Flush skips rejected acknowledgements until AdvanceCycle clears this set; they stay in
        /// Pending meanwhile.
        /// </summary>
        private readonly HashSet<PmsExportAckPayload> _rejectedThisCycle = new HashSet<PmsExportAckPayload>();
        public long Cycle { get { return _document.Cycle; } }
        public GuestExportJournal(string path, string version)
        {
            _path = path; Version = version;
            // A missing file starts an empty journal. A file that parses to null or lacks its
            // collections throws rather than being overwritten.
            _document = File.Exists(path) ? JsonConvert.DeserializeObject<Document>(File.ReadAllText(path)) : new Document();
            if (_document == null || _document.Guests == null || _document.Pending == null) throw new InvalidDataException("Registro de exportação inválido; preservar o arquivo para recuperação.");
            // Generation is made once per file and saved at once, so a new file brings a new
            // Version from ForCompany.
            if (string.IsNullOrEmpty(_document.Generation)) { _document.Generation = Guid.NewGuid().ToString("N"); Save(); }
        }
        public static GuestExportJournal ForCompany(Company company)
        {
            var c = company.IntegrationConfiguration;
            string target = Hash((c == null ? "" : c.ConnectionString) + "|" + (c == null ? "" : c.CmHotelId.ToString()));
            string identity = Hash(typeof(GuestExportJournal).Module.ModuleVersionId + ":" + target);
            // Version is the first 32 hex characters of SHA-256 over the module version id and a
            // hash of connection string and hotel id. It is then followed by ':' and 16 characters
            // of Generation. Any change to these resets guest states in GetState.
            var journal = new GuestExportJournal(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "export-state", "cm-oracle-" + company.Id + ".json"), identity.Substring(0, 32));
            journal.Version += ":" + journal._document.Generation.Substring(0, 16); return journal; }
        public long AdvanceCycle() { _rejectedThisCycle.Clear(); _document.Cycle++; Save(); return Cycle; }
        public sealed class State { public string Revision { get; set; } public string Version { get; set; } public int DataFailures { get; set; } public int TemporaryFailures { get; set; } public long NextCycle { get; set; } public bool BlockedByCheckIn { get; set; } public string ManualRequestSeen { get; set; } public string LastError { get; set; } public PmsExportAckPayload ConfirmedResult { get; set; } }
        public sealed class Document { public long Cycle { get; set; } public string Generation { get; set; } public Dictionary<int, State> Guests { get; set; } = new Dictionary<int, State>(); public List<PmsExportAckPayload> Pending { get; set; } = new List<PmsExportAckPayload>(); }

        public State GetState(PmsGuestExportPayload guest)
        {
            // State is rebuilt when none exists, when the payload's ExportRevision differs, or
            // when it was stored under another Version.
            State s; if (!_document.Guests.TryGetValue(guest.GuestRegistrationId, out s) || s.Revision != guest.ExportRevision || s.Version != Version)
            {
                // A check-in block and the last seen manual request survive every rebuild; a
                // confirmed result survives only when the revision is unchanged.
                bool blocked = s != null && s.BlockedByCheckIn;
                State previous = s != null && s.Revision == guest.ExportRevision ? s : null;
                // Counters and next cycle are seeded from the payload only when it reports this
                // same revision and integrator version; otherwise they restart at zero.
                bool stateMatches = guest.ExportStateRevision == guest.ExportRevision && guest.IntegratorVersion == Version;
                s = new State { Revision = guest.ExportRevision, Version = Version, DataFailures = stateMatches ? guest.DataFailureCount : 0, TemporaryFailures = stateMatches ? guest.TemporaryFailureCount : 0, NextCycle = stateMatches ? guest.NextExportCycle : 0, BlockedByCheckIn = blocked || guest.BlockedByCheckIn, ConfirmedResult = previous == null ? null : previous.ConfirmedResult, ManualRequestSeen = s == null ? null : s.ManualRequestSeen };
                _document.Guests[guest.GuestRegistrationId] = s;
            } return s;
        }
        /// <summary>
        /// A new manual request id forces an attempt despite confirmation, block or back-off;
        /// otherwise only an unconfirmed, unblocked guest is tried.
        /// </summary>
        public bool ShouldAttempt(PmsGuestExportPayload guest) { var s = GetState(guest); if (!string.IsNullOrEmpty(guest.ManualRequestId)) return guest.ManualRequestId != s.ManualRequestSeen; return s.ConfirmedResult == null && !s.BlockedByCheckIn && (s.DataFailures < 10 || Cycle >= s.NextCycle); }
        public void Record(PmsGuestExportPayload guest, PmsExportAckPayload result)
        {
            var s = GetState(guest);
            // Success clears counters and the last error, and a check-in outcome sets the block. A
            // Data error counts, and from the tenth on it sets NextCycle 15 ahead: a tenth failure
            // at cycle 40 gives 55, and a failure at 55 gives 70. Other errors count as temporary
            // only.
            if (result.Success) { s.ConfirmedResult = result; s.DataFailures = 0; s.TemporaryFailures = 0; s.NextCycle = 0; s.LastError = null; }
            else if (result.Outcome == "BlockedByCheckIn") s.BlockedByCheckIn = true;
            else if (result.ErrorCategory == "Data") { s.DataFailures++; if (s.DataFailures >= 10) s.NextCycle = Cycle + 15; }
            else s.TemporaryFailures++;
            s.ManualRequestSeen = guest.ManualRequestId;
            result.DataFailureCount = s.DataFailures; result.TemporaryFailureCount = s.TemporaryFailures; result.NextExportCycle = s.NextCycle;
            string diagnosticKey = result.ErrorCategory + "|" + result.ErrorCode + "|" + result.ErrorMessage;
            // Details are dropped on success and when the error matches the previous one, so a
            // repeating failure sends them only once.
            if (result.Success || s.LastError == diagnosticKey) result.TechnicalDetails = null;
            if (!result.Success) s.LastError = diagnosticKey;
            _document.Pending.Add(result); Save();
        }
        /// <summary>
        /// Runs over a snapshot so entries can be removed in the loop. RetryLater returns false
        /// with the rest still queued, Rejected skips the entry for this cycle, and anything else
        /// removes and saves it.
        /// </summary>
        public bool Flush(Func<PmsExportAckPayload, PmsExportAckDelivery> deliver) { foreach (var r in _document.Pending.ToArray()) if (!_rejectedThisCycle.Contains(r)) { var d = deliver(r); if (d == PmsExportAckDelivery.RetryLater) return false; if (d == PmsExportAckDelivery.Rejected) _rejectedThisCycle.Add(r); else { _document.Pending.Remove(r); Save(); } }
            return true;
        }
        public void Save()
        {
            // The document goes to a uniquely named temp file, is flushed to disk and is then
            // swapped in, so the journal is only replaced by a complete copy; finally removes a
            // leftover temp.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))); string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_document)); using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
                if (File.Exists(_path)) File.Replace(temp, _path, null); else File.Move(temp, _path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        private static string Hash(string s) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", ""); }
    }
}
