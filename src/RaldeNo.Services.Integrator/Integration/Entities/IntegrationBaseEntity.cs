/*
 * Common guest shape across PMS sources, holding name parts, ids and contacts. Apartment is
 * normalized on assignment to the first run of digits in the given text.
 */
using System.Text.RegularExpressions;

namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class IntegrationBaseEntity
    {
        private string _apartament;
        public string Apartment
        {
            get { return _apartament; }
            // Example: " Apto 101 " stores "101", and text without digits stores "". Assigning
            // null throws NullReferenceException from Trim.
            set { _apartament = Regex.Match(value.Trim(), @"\d+").Value; }
        }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string FullName { get; set; }
        public int IdReservation { get; set; }
        public int IdGuest { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }

    }
}
