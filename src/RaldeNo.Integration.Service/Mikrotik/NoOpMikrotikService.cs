/*
 * Implements IMikrotikService without doing any work, so code runs unchanged when
 * MikrotikFactory's switch variable is set. Every bool method reports success, GetUser and Execute
 * return null, user lists come back empty, and the internet status is always Up.
 */
using System.Collections.Generic;

namespace RaldeNo.Integration.Service.Mikrotik
{
    public sealed class NoOpMikrotikService : IMikrotikService
    {
        public string Error { get { return string.Empty; } }

        public bool Initialize() { return true; }

        public void Finalize() { }

        public bool IsConnected() { return true; }

        public bool RemoveUser(string login) { return true; }

        public bool UpdateUser(object user) { return true; }

        public bool InsertUser(object newUser) { return true; }

        /// <summary>
        /// Callers get null instead of a user here, so code reading its fields must allow for a
        /// missing result.
        /// </summary>
        public object GetUser(string login) { return null; }

        public IEnumerable<object> GetActiveUsers() { return new object[0]; }

        public IEnumerable<object> GetUsersWithUpTime() { return new object[0]; }

        public bool ResetCounters(string userId) { return true; }

        public bool ResetCountersToLogin(string login) { return true; }

        public InternetStatus GetInternetStatus() { return InternetStatus.Up; }

        public object Execute(string[] command) { return null; }
    }
}
