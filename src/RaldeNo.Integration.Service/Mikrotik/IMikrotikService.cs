/*
 * Contract for a service reached through Initialize, IsConnected and Finalize that handles user
 * records as untyped objects, looked up or removed by login, resets counters, reports an
 * InternetStatus and runs raw string-array commands, with bool results and an Error text for
 * failures.
 */
using System.Collections.Generic;

namespace RaldeNo.Integration.Service.Mikrotik
{
    public interface IMikrotikService
    {
        string Error { get; }
        bool Initialize();
        void Finalize();
        bool IsConnected();
        bool RemoveUser(string login);
        bool UpdateUser(object user);
        bool InsertUser(object newUser);
        object GetUser(string login);
        IEnumerable<object> GetActiveUsers();
        IEnumerable<object> GetUsersWithUpTime();
        bool ResetCounters(string userId);
        bool ResetCountersToLogin(string login);
        InternetStatus GetInternetStatus();
        object Execute(string[] command);
    }
}
