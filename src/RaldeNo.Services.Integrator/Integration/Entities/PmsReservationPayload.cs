/*
 * PMS-neutral reservation and guest shapes. The reservation payload can carry a single Guest, a
 * Guests list, or both. The guest payload holds identity and contacts. The row type flattens one
 * reservation together with one guest's columns, plus the hotel id.
 */
using System;
using System.Collections.Generic;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    /// <summary>
    /// Reserva e lista de hóspedes em um único payload.
    /// </summary>
    public class PmsReservationPayload
    {
        /// <summary>
        /// The reservation id, number and locator are kept as strings, so PMS identifiers of any
        /// format fit without conversion.
        /// </summary>
        public string PmsReservationId { get; set; }
        public string PmsReservationNumber { get; set; }
        public string Locator { get; set; }
        /// <summary>
        /// This is the PMS guest id at reservation level, alongside the Guest object and the Guests
        /// list, which carry their own ids.
        /// </summary>
        public string PmsGuestId { get; set; }
        public string RoomNumber { get; set; }
        public DateTime? CheckInExpected { get; set; }
        public DateTime? CheckOutExpected { get; set; }
        public int Status { get; set; }

        /// <summary>
        /// Guest and Guests are independent. Nothing here requires Guest to appear in Guests or to
        /// be the entry marked IsPrincipal.
        /// </summary>
        public PmsGuestPayload Guest { get; set; }
        public IList<PmsGuestPayload> Guests { get; set; }
    }

    /// <summary>
    /// Hóspede em schema independente de PMS.
    /// </summary>
    public class PmsGuestPayload
    {
        public string PmsGuestId { get; set; }
        /// <summary>
        /// The flag marks the main guest within a reservation's guest list.
        /// </summary>
        public bool IsPrincipal { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DocumentNumber { get; set; }
        public int? DocumentType { get; set; }
        /// <summary>
        /// Nationality is free text here, while the export payload uses local and PMS country ids.
        /// </summary>
        public string Nationality { get; set; }
        public DateTime? Birthdate { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    /// <summary>
    /// Flat row in which the reservation columns repeat next to each guest's columns. For example,
    /// a reservation with two guests yields two rows that share ReservationId and differ in
    /// GuestId.
    /// </summary>
    public class PmsReservationGuestRow
    {
        /// <summary>
        /// HotelId exists only on the row type, not on the reservation or guest payloads.
        /// </summary>
        public string HotelId { get; set; }
        public string ReservationId { get; set; }
        public string ReservationNumber { get; set; }
        public string Locator { get; set; }
        public string RoomNumber { get; set; }
        public DateTime? CheckInExpected { get; set; }
        public DateTime? CheckOutExpected { get; set; }
        public int Status { get; set; }

        public string GuestId { get; set; }
        public bool IsPrincipal { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// FullName appears only on the row type; the guest payload carries only first and last
        /// names.
        /// </summary>
        public string FullName { get; set; }
        public string DocumentNumber { get; set; }
        public int? DocumentType { get; set; }
        public DateTime? Birthdate { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }
}
