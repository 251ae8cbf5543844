/*
 * Holds, as plain mutable data, what an Oracle diagnostic run gathers and concludes: the sync
 * checkpoint state, query timings, reservation counts per hotel, sampled guest rows, the collected
 * facts, the final outcome and a contract validation tally. Apart from DiagnosticSyncState's
 * derived flag, the only logic is in constructors that create empty collections, so a consumer can
 * add to lists and dictionaries without null checks. Facts start with ReadContractValid set to
 * true, so a run that never touches the read contract still reads as valid.
 */
using System;
using System.Collections.Generic;

namespace RaldeNo.Services.Integrator.Integration.Diagnostics
{
    public sealed class DiagnosticSyncState
    {
        public string FilePath { get; set; }
        public bool FileExists { get; set; }
        public DateTime? Timestamp { get; set; }
        public string Source { get; set; }

        /// <summary>
        /// True when there is no usable checkpoint. A missing file, or an existing file with a null
        /// Timestamp, both count as initial load. For example, FileExists true with Timestamp null
        /// gives true, and only an existing file with a timestamp gives false.
        /// </summary>
        public bool IsInitialLoad
        {
            get { return !FileExists || !Timestamp.HasValue; }
        }
    }

    public sealed class TimedQuery
    {
        public string Name { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public sealed class HotelReservationCount
    {
        public int HotelId { get; set; }
        public long ReservationCount { get; set; }
    }

    public sealed class DiagnosticGuestRow
    {
        public string HotelId { get; set; }
        public string ReservationId { get; set; }
        public string RoomNumber { get; set; }
        public DateTime? CheckInExpected { get; set; }
        public DateTime? CheckOutExpected { get; set; }
        public int Status { get; set; }
        public string GuestId { get; set; }
        public bool IsPrincipal { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DocumentNumber { get; set; }
        public int? DocumentTypePmsCode { get; set; }
        public DateTime? Birthdate { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string AddressText { get; set; }
        public AddressPointerState ResidentialPointer { get; set; }
        public bool HasResidentialTypeMatch { get; set; }
        public bool ResidentialSharedWithOtherPurpose { get; set; }
        public bool HasCellularPhoneLine { get; set; }
        public bool PhoneFromCellular { get; set; }
    }

    public sealed class TotvsCmOracleDiagnosticFacts
    {
        public bool HotelExists { get; set; }
        public string HotelName { get; set; }
        public long ConfiguredHotelReservationCount { get; set; }
        /// <summary>
        /// One entry per hotel id, in whatever order the producer adds them.
        /// </summary>
        public IList<HotelReservationCount> ReservationsByHotel { get; set; }
        public string OracleSysDate { get; set; }
        public string OracleSysTimestamp { get; set; }
        public string SessionTimeZone { get; set; }
        public string CheckpointInSessionZone { get; set; }
        public long InitialLoadCount { get; set; }
        /// <summary>
        /// Keyed by reservation status code, with the number of reservations in that status as the
        /// value.
        /// </summary>
        public IDictionary<int, long> InitialLoadByStatus { get; set; }
        public long IncrementalCount { get; set; }
        public IList<DiagnosticGuestRow> SampleGuests { get; set; }
        public IList<string> MissingWritePrivileges { get; set; }
        public bool ReadContractValid { get; set; }
        public string ReadContractError { get; set; }
        public IList<TimedQuery> QueryTimings { get; set; }

        /// <summary>
        /// Collections are never left null after construction, although the public setters can
        /// still replace them with null.
        /// </summary>
        public TotvsCmOracleDiagnosticFacts()
        {
            ReservationsByHotel = new List<HotelReservationCount>();
            InitialLoadByStatus = new Dictionary<int, long>();
            SampleGuests = new List<DiagnosticGuestRow>();
            MissingWritePrivileges = new List<string>();
            QueryTimings = new List<TimedQuery>();
            ReadContractValid = true;
        }
    }

    /// <summary>
    /// Skipped and SkipReason sit beside Verdict, while Errors, Warnings and Details collect
    /// message lines. The constructor creates the three lists empty.
    /// </summary>
    public sealed class TotvsCmOracleDiagnosticOutcome
    {
        public bool Skipped { get; set; }
        public string SkipReason { get; set; }
        public ReleaseVerdict Verdict { get; set; }
        public string Summary { get; set; }
        public string Diagnosis { get; set; }
        public bool QueriedOracle { get; set; }
        public IList<string> Errors { get; set; }
        public IList<string> Warnings { get; set; }
        public IList<string> Details { get; set; }

        public TotvsCmOracleDiagnosticOutcome()
        {
            Errors = new List<string>();
            Warnings = new List<string>();
            Details = new List<string>();
        }
    }

    public sealed class ContractValidationSummary
    {
        public int AcceptedCount { get; set; }
        public int RejectedCount { get; set; }
        /// <summary>
        /// Maps a rejection reason text to how many items were rejected for it. The dictionary
        /// starts empty, not null.
        /// </summary>
        public IDictionary<string, int> RejectionsByReason { get; set; }

        public ContractValidationSummary()
        {
            RejectionsByReason = new Dictionary<string, int>();
        }
    }
}
