/*
 * Guest stay record with reservation and guest ids, a numeric apartment, start and end dates, and
 * a full name split into first and last tokens.
 */
using System;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class LotusEntity
    {
        public int IdReservation { get; set; }
        public int IdGuest { get; set; }
        public int Apartment { get; set; }

        public string FullName
        {
            get { return _fullName; }
            set
            {
                // Null throws from Trim. Case is kept, so "Ana Maria Souza" gives Name "Ana" and
                // Surname "Souza". A one-word name fills both parts with the same token.
                _fullName = value.Trim();

                var fullNameSplited = _fullName.Split(' ');

                if (fullNameSplited.Length > 0)
                {
                    Name = fullNameSplited[0];

                    Surname = fullNameSplited[fullNameSplited.Length - 1];
                }
            }
        }

        public string Name { get; set; }
        public string Surname { get; set; }
        private string _fullName { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

    }
}
