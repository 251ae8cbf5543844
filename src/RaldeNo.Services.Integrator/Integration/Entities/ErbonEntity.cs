/*
 * Guest booking record with room text, checkout as text, booking and guest ids. Assigning
 * GuestName trims it and splits it into Name and Surname, keeping the original letter case.
 */
using Newtonsoft.Json;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class ErbonEntity
    {
        public string RoomDescription { get; set; }
        public string CheckOutDate { get; set; }
        public int IdBooking { get; set; }
        public int IdGuest { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }

        public string GuestName
        {
            get { return _guestName; }
            set
            {
                // Unlike the lowercasing entities, the case is kept: "Ana Souza" gives Name "Ana"
                // and Surname "Souza". Null leaves both unchanged. An all-space value sets both to
                // "".
                _guestName = value?.Trim();

                var nameSplited = _guestName?.Split(' ') ?? new string[0];

                if (nameSplited.Length > 0)
                {
                    Name = nameSplited[0];
                    Surname = nameSplited[nameSplited.Length - 1];
                }
            }
        }
        private string _guestName { get; set; }
    }
}
