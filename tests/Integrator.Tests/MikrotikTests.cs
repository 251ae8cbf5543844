/*
 * Tests the hotspot-user calls of MikrotikService and LinqToMk against the router behind StandIn.
 * Users and active sessions are seeded through StandIn's admin/mikrotik endpoints, and the results
 * are read back from them. Each test gets its service from Router, which writes the company
 * configuration and loads it before asking MikrotikFactory for the service. Most tests call
 * Initialize first and Finalize last.
 */
using RaldeNo.Integration.Service.Integration;
using RaldeNo.Integration.Service.Mikrotik;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator;
using Xunit;

namespace Integrator.Tests
{
    /// <summary>The hotspot-user calls of MikrotikService/LinqToMk against the router stand-in, created as the program creates them.</summary>
    public class MikrotikTests
    {
        /// <summary>
        /// The Mikrotik JSON is combined with an integration configuration so that LoadCompany has
        /// a complete company before MikrotikFactory.GetInstance is called.
        /// </summary>
        private static IMikrotikService Router(StandIn standIn, string mikrotikJson)
        {
            standIn.Configure(5, "{" + mikrotikJson + ",\"IntegrationConfiguration\":{\"Pms\":1}}");
            Program.LoadCompany();
            return MikrotikFactory.GetInstance();
        }

        [Fact]
        public void UserIsAddedFoundChangedAndRemovedOnTheRouter()
        {
            using var standIn = new StandIn();
            var router = (MikrotikService)Router(standIn, standIn.MikrotikJson);
            // An active session for 101silva is seeded so GetActiveUser has something to find.
            standIn.Post("admin/mikrotik/active", "{\"user\":\"101silva\",\"mac-address\":\"AA:BB:CC:00:11:22\"}");
            var access = new Access { Login = "101silva", Password = "1234", Apartment = 101, ConnectionPlanId = 2 };
            var newUser = new IntegratorByTimer(null).CreateUserForMikrotik(access);

            Assert.True(router.Initialize());
            Assert.True(router.InsertUser(newUser));
            // A second insert of the same name returns false and leaves the router's message in
            // Error.
            Assert.False(router.InsertUser(newUser));
            Assert.Contains("already have user", router.Error);

            dynamic user = router.GetUser("101silva");
            Assert.Equal("1234", (string)user.password);
            // The profile is "2" because it comes from ConnectionPlanId 2, and router ids start
            // with an asterisk.
            Assert.Equal("2", (string)user.profile);
            Assert.StartsWith("*", (string)user.id);
            // The router field mac-address is read as mac_address, with the hyphen turned into an
            // underscore.
            Assert.Equal("AA:BB:CC:00:11:22", (string)((dynamic)router.GetActiveUser("101silva")).mac_address);

            user.name = "102silva";
            user.password = "102";
            Assert.True(router.UpdateUser(user));
            // ExistUserAtInterface also compares the password, so the old password 1234 no longer
            // matches.
            Assert.True(router.ExistUserAtInterface("102silva", "102"));
            Assert.False(router.ExistUserAtInterface("102silva", "1234"));
            // Renaming through UpdateUser replaces the entry, so the old name is not found any
            // more.
            Assert.Null(router.GetUser("101silva"));

            Assert.Equal(MikrotikResultType.Success, router.SetProfileToUser("102silva", "vip", "1d").Result);
            Assert.Equal("1d", (string)((dynamic)router.GetUser("102silva")).limit_uptime);

            // Removing the old name, which no longer exists, still returns true, as removal of an
            // unknown user does at the end of the file.
            Assert.True(router.RemoveUser("101silva"));
            Assert.True(router.RemoveUser("102silva"));
            // After both removals, the users list and the active list on the router are both
            // empty.
            Assert.Equal("[]", standIn.Get("admin/mikrotik/users"));
            Assert.Equal("[]", standIn.Get("admin/mikrotik/active"));
            // The held object refers to a user that has been deleted, so the update fails with "no
            // such item".
            Assert.False(router.UpdateUser(user));
            Assert.Contains("no such item", router.Error);
            router.Finalize();
        }

        [Fact]
        public void PrintedValuesWithEqualsSignsAndFieldsNamedWithIdComeBackWhole()
        {
            using var standIn = new StandIn();
            var router = (MikrotikService)Router(standIn, standIn.MikrotikJson);
            standIn.Post("admin/mikrotik/users", "{\"name\":\"101\",\"password\":\"4321\",\"comment\":\"quarto=101 plano=2\"}");
            standIn.Post("admin/mikrotik/active", "{\"user\":\"101\",\"idle-time\":\"5m\"}");

            Assert.True(router.Initialize());
            dynamic user = router.GetUser("101");
            // A printed value that itself contains equals signs comes back whole rather than cut
            // at the first one.
            Assert.Equal("quarto=101 plano=2", (string)user.comment);
            Assert.Equal("4321", (string)user.password);

            // Select, Where and First are chained on LinqToMk directly; idle-time is named
            // idle_time here too.
            dynamic active = router._linqToMk.Select("user", "idle_time").Where("user", "101").First(Session.UserActive);
            Assert.Equal("5m", (string)active.idle_time);
            router.Finalize();
        }

        [Fact]
        public void InsertKeepsEveryFieldAndTheNewRouterId()
        {
            using var standIn = new StandIn();
            var router = (MikrotikService)Router(standIn, standIn.MikrotikJson);
            var newUser = new IntegratorByTimer(null).CreateUserForMikrotik(new Access { Login = "101silva", Password = "1234", Apartment = 101, ConnectionPlanId = 2 });
            // DynamicFactory gives an empty profile object, whose fields are set with underscore
            // names before the insert.
            dynamic profile = DynamicFactory.Get(Session.UserProfile);
            profile.name = "hospede";
            profile.idle_timeout = "5m";

            Assert.True(router.Initialize());
            Assert.True(router.InsertUser(newUser));
            // GetLastId returns the router id of the most recent insert, here the user's.
            Assert.Equal((string)((dynamic)router.GetUser("101silva")).id, router._linqToMk.GetLastId());

            // Inserting the profile makes its id the last id, in place of the user's.
            Assert.True(router._linqToMk.Insert(profile));
            dynamic saved = router._linqToMk.Where("name", "hospede").First(Session.UserProfile);
            Assert.Equal("5m", (string)saved.idle_timeout);
            Assert.Equal((string)saved.id, router._linqToMk.GetLastId());
            router.Finalize();
        }

        [Fact]
        public void FieldChangedTwiceIsSentOnceWithItsLastValue()
        {
            using var standIn = new StandIn();
            var router = (MikrotikService)Router(standIn, standIn.MikrotikJson);
            standIn.Post("admin/mikrotik/users", "{\"name\":\"101\",\"password\":\"a\"}");

            Assert.True(router.Initialize());
            // The password is changed twice on the same object before a single update.
            dynamic user = router.GetUser("101");
            user.password = "b";
            user.password = "c";

            Assert.True(router.UpdateUser(user));
            // Only the last value, c, is checked against the router.
            Assert.True(router.ExistUserAtInterface("101", "c"));
            router.Finalize();
        }

        [Fact]
        public void UsersWithUpTimeAreFilteredByTheRouterQuery()
        {
            using var standIn = new StandIn();
            var router = Router(standIn, standIn.MikrotikJson);
            // Only user 101 has an uptime field, so the filter must return one user.
            standIn.Post("admin/mikrotik/users", "{\"name\":\"101\",\"password\":\"a\",\"uptime\":\"1h5m\"}");
            standIn.Post("admin/mikrotik/users", "{\"name\":\"102\",\"password\":\"b\"}");

            Assert.True(router.Initialize());
            var users = router.GetUsersWithUpTime().ToList();

            Assert.Single(users);
            Assert.Equal("101", (string)((dynamic)users[0]).name);
            router.Finalize();
        }

        [Fact]
        public void RefusedLoginLeavesTheServiceDisconnectedAndTheRouterUntouched()
        {
            using var standIn = new StandIn();
            // The wrong password makes the router refuse the login.
            var router = Router(standIn, standIn.MikrotikJson.Replace("\"Password\":\"admin\"", "\"Password\":\"errada\""));
            standIn.Post("admin/mikrotik/users", "{\"name\":\"101\",\"password\":\"a\"}");

            // Initialize returns false, the service reports itself not connected, and GetUser
            // returns null instead of throwing. The seeded user is still on the router afterwards.
            Assert.False(router.Initialize());
            Assert.False(router.IsConnected());
            Assert.Null(router.GetUser("101"));
            // Error holds the router's reply to the refused login, which begins with !fatal.
            Assert.StartsWith("!fatal", router.Error);
            Assert.Contains("\"name\":\"101\"", standIn.Get("admin/mikrotik/users"));
        }

        [Fact]
        public void UnknownUserIsReportedAsMissing()
        {
            using var standIn = new StandIn();
            var router = (MikrotikService)Router(standIn, standIn.MikrotikJson);

            Assert.True(router.Initialize());
            // For a missing user, lookups return null or false, and SetProfileToUser gives
            // UserNotExistInInterface rather than an error.
            Assert.Null(router.GetUser("999"));
            Assert.False(router.ExistUserAtInterface("999"));
            Assert.False(router.ResetCountersToLogin("999"));
            Assert.Equal(MikrotikResultType.UserNotExistInInterface, router.SetProfileToUser("999", "vip", "1d").Result);
            // Removing a user who does not exist counts as success and leaves Error empty.
            Assert.True(router.RemoveUser("999"));
            Assert.Equal("", router.Error);
            router.Finalize();
        }
    }
}
