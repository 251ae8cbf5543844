/*
 * Treats two guests as equal when their Name and Surname both match, ignoring every other field.
 */
using RaldeNo.Services.Integrator.Integration.Entities;
using System.Collections.Generic;

namespace RaldeNo.Services.Integrator.Integration.Repositories
{
    public class DesbravadorGuestComparer : IEqualityComparer<DesbravadorGuest>
    {
        public bool Equals(DesbravadorGuest x, DesbravadorGuest y)
        {
            return x.Name == y.Name && x.Surname == y.Surname;
        }

        public int GetHashCode(DesbravadorGuest obj)
        {
            // The same value for every guest keeps hashing consistent with Equals, so hashed
            // collections decide matches through Equals alone.
            return 0;
        }
    }
}
