/*
 * Access record exchanged as JSON with the web server's access endpoints through AccessRepository:
 * login credentials, apartment, guest contact, end date and status. AdditionalInformation carries
 * the PMS reservation and guest ids as numbers.
 */
using System;

namespace RaldeNo.Services.Core.Entities
{
    public class Access
    {
        public int Id { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public int Apartment { get; set; }

        public string GuestName { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public DateTime EndDate { get; set; }

        /// <summary>
        /// Open and Enable are the same value (0); Closed is 1.
        /// </summary>
        public Status Status { get; set; }

        public int ConnectionPlanId { get; set; }

        /// <summary>Nome do usuário do hotspot do acesso, como o servidor web o mantém.</summary>
        public string MikrotikLogin { get; set; }

        public bool PasswordChanged { get; set; }

        /// <summary>
        /// Free text, separate from the typed AdditionalInformation object below.
        /// </summary>
        public string IntegrationAdditionalInformation { get; set; }

        public AdditionalInformation AdditionalInformation { get; set; }
    }

    public class AdditionalInformation
    {
        public int IdReservation { get; set; }

        public int IdGuest { get; set; }
    }
}
