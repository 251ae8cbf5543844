/*
 * Manages hotspot users, active sessions, cookies and netwatch status on a MikroTik router through
 * one shared LinqToMk instance built from the constructor's credentials. Each operation chains
 * Where or Select filters on that instance and ends with First, ToList, Update, Insert, Delete or
 * ResetCounters against a Session table. Error exposes the wrapper's last error text, which the
 * single-user removal methods read to tell a missing entry from a failed query.
 */
using System.Collections;
using System.Collections.Generic;

namespace RaldeNo.Integration.Service.Mikrotik
{
    public class MikrotikService : IMikrotikService
    {
        #region Fields

        /// <summary>
        /// Every method sends its filters and commands through this one wrapper, so its connection
        /// state and error text are shared by all calls.
        /// </summary>
        public readonly LinqToMk _linqToMk;

        #endregion

        #region Properties

        public string Host { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// The credentials are passed to the wrapper unchanged, and the properties only keep copies
        /// of them.
        /// </summary>
        public MikrotikService(string host, string userName, string password)
        {
            _linqToMk = new LinqToMk(host, userName, password);

            Host = host;
            UserName = userName;
            Password = password;
        }

        #endregion

        #region Methods

        public string Error
        {
            get { return _linqToMk.Erro; }
        }

        /// <summary>
        /// Short-circuits: when already connected, the wrapper's Initialize is not called again.
        /// </summary>
        public bool Initialize()
        {
            return IsConnected() || _linqToMk.Initialize();
        }

        public void Finalize()
        {
            _linqToMk.Finalize();
        }

        public bool IsConnected()
        {
            return _linqToMk.IsConnected();
        }

        /// <summary>
        /// The active session is removed first. If that fails, &amp;&amp; skips the user-list
        /// removal and false is returned.
        /// </summary>
        public bool RemoveUser(string login)
        {
            return RemoveUserInActiveList(login) && RemoveUserInUserList(login);
        }

        /// <summary>
        /// Remove Cookie if exists
        /// 
        /// <param name="user">Login</param>
        /// <param name="mac">Mac</param>
        /// </summary>
        public bool RemoveCookie(string user, string mac)
        {
            // Deletes every cookie matching both the user and the MAC. Delete results are ignored,
            // so true comes back even when nothing matched or a delete failed.
            foreach (var cookie in _linqToMk.Where("user", user).Where("mac-address", mac).ToList(Session.UserCookie))
            {
                _linqToMk.Delete(cookie);
            }

            return true;
        }

        public bool RemoveUserInUserList(string login)
        {
            var userHotSpot = _linqToMk.Where("name", login).First(Session.User);

            // A found entry returns the Delete outcome. A missing one counts as success only while
            // the wrapper's error text is empty, so an absent user reads as already removed.
            if (userHotSpot != null)
            {
                return _linqToMk.Delete(userHotSpot);
            }

            // nulo também quando a consulta ao MikroTik falhou
            return string.IsNullOrEmpty(_linqToMk.Erro);
        }

        public bool RemoveUserInActiveList(string login)
        {
            // Active sessions are matched on the "user" field, while the user list is matched on
            // "name".
            var userHotSpotActive = _linqToMk.Where("user", login).First(Session.UserActive);

            if (userHotSpotActive != null)
            {
                return _linqToMk.Delete(userHotSpotActive);
            }

            // nulo também quando a consulta ao MikroTik falhou
            return string.IsNullOrEmpty(_linqToMk.Erro);
        }

        public bool RemoveAllUserInActiveList(string login)
        {
            // Unlike RemoveUserInActiveList, this deletes every matching session, ignores each
            // Delete result and always returns true.
            foreach (var userHotSpotActive in _linqToMk.Where("user", login).ToList(Session.UserActive))
            {
                _linqToMk.Delete(userHotSpotActive);
            }

            return true;
        }

        public MikrotikResult SetProfileToUser(string user, string profile, string limitUptime)
        {
            var hotSpotUser = _linqToMk.Where("name", user).First(Session.User);

            var result = new MikrotikResult();

            if (hotSpotUser == null)
            {
                result.Result = MikrotikResultType.UserNotExistInInterface;

                return result;
            }

            hotSpotUser.profile = profile;
            hotSpotUser.limit_uptime = limitUptime;

            // Counters are reset only after Update succeeds. A failed reset still yields
            // UnexpectedError even though the profile change was already accepted.
            var hasUpdate = _linqToMk.Update(hotSpotUser) && _linqToMk.ResetCounters(hotSpotUser.id);

            result.Result = hasUpdate ? MikrotikResultType.Success : MikrotikResultType.UnexpectedError;

            return result;
        }

        public bool UpdateUser(object user)
        {
            return _linqToMk.Update(user);
        }

        public bool InsertUser(object newUser)
        {
            return _linqToMk.Insert(newUser);
        }

        public object GetUser(string login)
        {
            return _linqToMk.Where("name", login).First(Session.User);
        }

        public object GetActiveUser(string login)
        {
            return _linqToMk.Where("user", login).First(Session.UserActive);
        }

        public bool ExistUserAtInterface(string userName, string password)
        {
            var user = _linqToMk.Select("name", "password").Where("name", userName).First(Session.User);

            // Only name and password are fetched. The name is compared again exactly after the
            // router filter, and the password must match the stored value exactly.
            return user != null && user.name == userName && user.password == password;
        }

        public bool ExistUserAtInterface(string userName)
        {
            var user = _linqToMk.Select("name").Where("name", userName).First(Session.User);
            return user != null && user.name == userName;
        }

        public bool ChangePassword(string userName, string password)
        {
            var user = _linqToMk.Where("name", userName).First(Session.User);

            // An unknown name returns false without any update.
            if (user == null)
                return false;

            user.password = password;

            return _linqToMk.Update(user);
        }

        public IEnumerable<object> GetActiveUsers()
        {
            return _linqToMk.ToList(Session.UserActive);
        }

        public IEnumerable<object> GetUsersWithUpTime()
        {
            // Keeps only users whose uptime is greater than "00:00:00", so users with no recorded
            // uptime are left out.
            return _linqToMk.Where("uptime", "00:00:00", Condition.GreaterThan).ToList(Session.User);
        }

        public bool ResetCounters(string userId)
        {
            return _linqToMk.ResetCounters(userId);
        }

        public bool ResetCountersToLogin(string login)
        {
            var userHotSpot = _linqToMk.Where("name", login).First(Session.User);

            // An unknown login returns false and ResetCounters is never called.
            return userHotSpot != null && _linqToMk.ResetCounters(userHotSpot.id);
        }

        public InternetStatus GetInternetStatus()
        {
            // Only the first netwatch entry is read, and with none present the status is None.
            var netwatch = _linqToMk.First(Session.ToolNetwatch);
            if (netwatch == null)
                return InternetStatus.None;
            // Status is compared to "up" after lowering its case, so "UP" gives Up, while "down"
            // or any other value gives Down.
            return netwatch.status.ToString().ToLower() == "up" ? InternetStatus.Up : InternetStatus.Down;
        }

        public object Execute(string[] command)
        {
            // Passes the raw command words to the wrapper and returns its response unchanged.
            return _linqToMk.Execute(command);
        }

        #endregion
    }
}
