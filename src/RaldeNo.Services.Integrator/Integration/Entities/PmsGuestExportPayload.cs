/*
 * Typed payload for exporting one guest. It groups protocol state (revisions, failure counters,
 * next cycle, block flag, manual request id), entity keys on both the local and PMS side, personal
 * and address data, trip data, and reservation dates and status. Most localities and the
 * profession appear three ways: a nullable local id, a display name and a PMS id string.
 */
using System;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    /// <summary>
    /// Payload tipado de exportação de um hóspede.
    /// </summary>
    public class PmsGuestExportPayload
    {
        // Protocolo / idempotência operacional
        public string ExportStateRevision { get; set; }
        /// <summary>
        /// These are the same counters the acknowledgement payload returns, so an export and its
        /// acknowledgement can be matched field by field.
        /// </summary>
        public int DataFailureCount { get; set; }
        public int TemporaryFailureCount { get; set; }
        public long NextExportCycle { get; set; }
        /// <summary>
        /// This is a plain flag. Its effect on whether an export is sent is decided outside this
        /// type.
        /// </summary>
        public bool BlockedByCheckIn { get; set; }
        public string IntegratorVersion { get; set; }
        public string ExportRevision { get; set; }
        public int ExportProtocolVersion { get; set; }
        public string ManualRequestId { get; set; }

        // Chaves da entidade
        public int ReservationId { get; set; }
        /// <summary>
        /// Here the guest registration id is a non-nullable int, while the acknowledgement makes it
        /// nullable. An unset value serializes as 0.
        /// </summary>
        public int GuestRegistrationId { get; set; }
        /// <summary>
        /// PmsType and Role are integer codes whose meaning is not defined in this type.
        /// </summary>
        public int PmsType { get; set; }
        public string PmsReservationId { get; set; }
        public string PmsGuestId { get; set; }
        public int Role { get; set; }
        /// <summary>
        /// The flag marks the payload as a reduced data set. Fields left unfilled stay null, or 0
        /// for value types.
        /// </summary>
        public bool ReducedDataSet { get; set; }

        // Pessoa
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? Birthdate { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string GenderCode { get; set; }
        public string DocumentNumber { get; set; }
        /// <summary>
        /// The document type is a nullable integer in the PMS's own coding, unlike the free-text
        /// DocumentNumber.
        /// </summary>
        public int? DocumentTypePmsCode { get; set; }
        public string AddressStreet { get; set; }
        public string AddressNumber { get; set; }
        public string AddressComplement { get; set; }
        public string AddressNeighborhood { get; set; }
        public string AddressZipCode { get; set; }

        /// <summary>
        /// Each locality has three forms: the local id pairs with
        /// PmsLocalityMappingPayload.LocalId, and the PMS id string pairs with its PmsExternalId.
        /// Leaving the PMS id empty while the local id is set is allowed here.
        /// </summary>
        public int? AddressCityLocalId { get; set; }
        public string AddressCityName { get; set; }
        public string AddressCityPmsId { get; set; }
        public int? AddressStateLocalId { get; set; }
        public string AddressStateName { get; set; }
        /// <summary>
        /// AddressStateUF holds the state code string, kept alongside the state name and both of
        /// its ids.
        /// </summary>
        public string AddressStateUF { get; set; }
        public string AddressStatePmsId { get; set; }
        public int? AddressCountryLocalId { get; set; }
        public string AddressCountryName { get; set; }
        public string AddressCountryPmsId { get; set; }

        public int? NationalityCountryLocalId { get; set; }
        public string NationalityCountryName { get; set; }
        public string NationalityCountryPmsId { get; set; }

        public int? ProfessionLocalId { get; set; }
        public string ProfessionName { get; set; }
        public string ProfessionPmsId { get; set; }

        /// <summary>
        /// Travel reason and transport mode are strings already in PMS code form, not local ids.
        /// </summary>
        public string TravelReasonPmsCode { get; set; }
        public string TransportModePmsCode { get; set; }
        public string VehicleModel { get; set; }
        public string LicensePlate { get; set; }
        public string ArrivingFrom { get; set; }
        public string NextDestination { get; set; }

        // Reserva
        public string RoomNumber { get; set; }
        /// <summary>
        /// The expected dates are nullable, so a reservation without known dates is allowed.
        /// </summary>
        public DateTime? CheckInExpected { get; set; }
        public DateTime? CheckOutExpected { get; set; }
        /// <summary>
        /// The status is a required int that defaults to 0 when unset.
        /// </summary>
        public int ReservationStatusCode { get; set; }
    }
}
