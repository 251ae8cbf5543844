/*
 * Guest-in-reservation record whose Name and Surname getters return trimmed, lower-cased text, and
 * whose FullName joins them with one space.
 */
namespace RaldeNo.Integration.Service.Integration.Entities
{
    public class CmEntity
    {
        private string _name { get; set; }
        private string _surname { get; set; }

        public int IdReservation { get; set; }
        public int IdGuest { get; set; }
        public int Apartment { get; set; }
        /// <summary>
        /// Reading Name before it is set throws, because Trim is called on the null backing value;
        /// Surname behaves the same.
        /// </summary>
        public string Name { get { return _name.Trim().ToLower(); } set { _name = value; } }
        public string Surname { get { return _surname.Trim().ToLower(); } set { _surname = value; } }
        public string FullName { get { return (Name + ' ' + Surname).ToLower().Trim(); } }
    }
}
