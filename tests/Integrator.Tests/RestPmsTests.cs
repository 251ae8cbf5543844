/*
 * Drives each REST PMS's controller through whole reconcile cycles. The Pmss table holds, per key,
 * a settings template, the StandIn route for the guest list, a mapping from Guest to that PMS's
 * field names and an optional login admin name. Start configures the company and builds the
 * controller. PutGuests changes what the PMS returns, and Cycle runs one SynchronizeWithPms over
 * the repository's GetGuests, found by reflection. Accesses then reads back what the web server
 * holds. Because the company comes from Program.LoadCompany and the shared
 * ApplicationBootStrapper.Company, configuration must precede Start, and changes to the shared
 * company reach later cycles.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaldeNo.Integration.Service.Integration;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator;
using RaldeNo.Services.Integrator.Integration.Entities;
using StructureMap;
using Xunit;

namespace Integrator.Tests
{
    /// <summary>
    /// The Wi-Fi access reconcile of the REST PMSs (Erbon, Silbeck, CM Web, App Hits, Concept Prime, Desbravador
    /// FrontOffice and Light Web, Lotus API) as the start joins it: company on the web stand-in, guests on the PMS stand-in,
    /// Program.CreateController, and the cycle the controller's timer runs.
    /// </summary>
    public class RestPmsTests
    {
        /// <summary>
        /// Used both in the company's configuration and in the admin/web/companies routes the tests
        /// read, so the two always name the same company.
        /// </summary>
        private const int CompanyId = 30;

        /// <summary>
        /// Fields are fed to each PMS's Item mapping, which renames them to that PMS's JSON fields.
        /// </summary>
        private sealed record Guest(string Room, string Name, int Reservation, int GuestId);

        // Per PMS: the company's integration settings ({0} = stand-in base URL), where a tester puts the guests,
        // how one guest reads in that PMS's answer, and the PMS name on the stand-in's admin routes when it logs in.
        private static readonly Dictionary<string, (string Settings, string ListPath, Func<Guest, object> Item, string Admin)> Pmss = new()
        {
            ["Erbon"] = ("\"Pms\":17,\"Erbon\":{{\"Url\":\"{0}erbon\",\"Login\":\"u\",\"Password\":\"p\",\"HotelId\":\"H1\"}}",
                "admin/pms/erbon/guests/H1",
                g => new { IdBooking = g.Reservation, IdGuest = g.GuestId, RoomDescription = g.Room, GuestName = g.Name, CheckOutDate = "2099-01-01" }, "erbon"),
            ["Silbeck"] = ("\"Pms\":18,\"Silbeck\":{{\"IntegrationUrl\":\"{0}silbeck\",\"ClientId\":\"u\",\"ClientSecret\":\"p\"}}",
                "admin/pms/silbeck/guests/u",
                g => new { Id = g.Reservation, Apartamento = g.Room, ListaHospede = new[] { new { Id = g.GuestId, Nome = g.Name, Email = (string)null, Telefone = "(11) 9999-0000" } } }, "silbeck"),
            ["CmWeb"] = ("\"Pms\":19,\"IntegrationUrl\":\"{0}cmweb\"", "admin/pms/cmweb/guests/default?format=string",
                g => new { CODUH = g.Room, PRIMEIRONOME = g.Name.Trim().Split(' ')[0], SOBRENOME = g.Name.Trim().Split(' ')[^1], NOMECOMPLETO = g.Name, IDRESERVASFRONT = g.Reservation, IDHOSPEDE = g.GuestId }, null),
            ["AppHits"] = ("\"Pms\":20,\"AppHitsApi\":{{\"IntegrationUrl\":\"{0}apphits\"}}", "admin/web/companies/" + CompanyId + "/apphits/rooming-list",
                g => new { room = g.Room, name = g.Name, folioid = g.Reservation, entityid = g.GuestId, checkout = "2099-01-01" }, null),
            ["ConceptPrime"] = ("\"Pms\":21,\"IntegrationUrl\":\"{0}conceptprime\"", "admin/pms/conceptprime/guests/default",
                g => new { uh = g.Room, hospede = g.Name, id_reserva = g.Reservation, id_conta = g.GuestId, status_hospede = "Check-In" }, null),
            ["DesbravadorFrontOffice"] = ("\"Pms\":22,\"DesbravadorLightWebApi\":{{\"IntegrationUrl\":\"{0}desbravador-fo\",\"HotelId\":\"H1\",\"ApiUser\":\"u\",\"ApiPassword\":\"p\"}}",
                "admin/pms/desbravador-fo/guests/H1",
                g => new { IdHospedagem = g.Reservation, Nome = g.Name, NroApto = g.Room, Documento = "RG " + g.GuestId }, "desbravador-fo"),
            ["DesbravadorLightWeb"] = ("\"Pms\":23,\"DesbravadorLightWebApi\":{{\"IntegrationUrl\":\"{0}desbravador-lw\",\"HotelId\":\"H1\",\"ApiUser\":\"u\",\"ApiPassword\":\"p\"}}",
                "admin/pms/desbravador-lw/guests/H1",
                g => new { nroApto = g.Room, dataIn = "2025-01-01", idhospedagemhospede = g.GuestId, nomeHospede = g.Name, idReserva = g.Reservation }, "desbravador-lw"),
            ["LotusApi"] = ("\"Pms\":7,\"LotusApi\":{{\"UpdateGuestsApiUrl\":\"{0}lotusapi/guests/update\",\"GetGuestsApiUrl\":\"{0}lotusapi/guests\","
                + "\"UpdateAccountStatementsApiUrl\":\"{0}lotusapi/statements/update\",\"GetAccountStatementsApiUrl\":\"{0}lotusapi/statements\"}}",
                "admin/pms/lotusapi/guests/default?format=commas",
                g => new { numres = g.Reservation, numapt = int.Parse(new string(g.Room.Where(char.IsDigit).ToArray())), sequencia = g.GuestId, datapar = "2099-01-01", nome = g.Name }, null),
        };

        // The company on the web stand-in (login = first name, password = surname unless told) and the controller
        // the start creates for it.
        private static IIntegratorController Start(StandIn standIn, string pms, string extra = "", string mode = "PmsOnly", int loginType = 2, int passwordType = 3)
        {
            // LoadCompany takes no arguments, so AddCompany has to configure the company first.
            // The access repository comes from the ObjectFactory container.
            AddCompany(standIn, pms, extra, mode, loginType, passwordType);
            return Program.CreateController(Program.LoadCompany(), ObjectFactory.GetInstance<IAccessRepository>());
        }

        /// <summary>
        /// The extra text is spliced in raw before IntegrationConfiguration, so callers end it with
        /// a comma. The default types 2 and 3 give the first-name login and surname password the
        /// main theory checks.
        /// </summary>
        private static void AddCompany(StandIn standIn, string pms, string extra, string mode = "PmsOnly", int loginType = 2, int passwordType = 3)
        {
            var (settings, _, _, admin) = Pmss[pms];
            // string.Format puts the base URL into {0}, which is why the templates double their
            // JSON braces: "{{" comes out as "{".
            standIn.Configure(CompanyId, "{" + extra + "\"IntegrationConfiguration\":{\"LoginType\":" + loginType + ",\"PasswordType\":" + passwordType + ","
                + string.Format(settings, standIn.BaseUrl) + "}}", mode);
            // Only PMSs that log in have an admin name. Their credentials on StandIn are set to
            // the same u/p the settings carry, so the first login succeeds.
            if (admin != null)
                standIn.Put("admin/pms/" + admin + "/credentials", "{\"user\":\"u\",\"password\":\"p\"}");
        }

        private static void PutGuests(StandIn standIn, string pms, params Guest[] guests)
        {
            // Each guest goes through the PMS's mapping and the list is sent as a JSON array to
            // its route. With no guests it sends [], which makes everyone leave.
            standIn.Put(Pmss[pms].ListPath, JsonConvert.SerializeObject(guests.Select(Pmss[pms].Item)));
        }

        // What the controller's timer runs: SynchronizeWithPms over its PMS repository's GetGuests.
        // (The handler is a lambda or a private method over a private repository, so the repository is found by reflection.)
        private static bool Cycle(IIntegratorController controller)
        {
            // True when the cycle synchronized, false when reading the PMS failed, as the 500 and
            // refused-login tests show. The controller's type name is passed as the second
            // argument.
            return ((IntegratorByTimer)controller).SynchronizeWithPms(GetGuests(controller), controller.GetType().Name);
        }

        private static Func<IEnumerable<IntegrationBaseEntity>> GetGuests(IIntegratorController controller)
        {
            // Takes the first private instance field whose value has a public GetGuests method.
            // Null fields are skipped by ?., and First throws if no field qualifies.
            var repository = controller.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .Select(field => field.GetValue(controller)).First(value => value?.GetType().GetMethod("GetGuests") != null);
            // The method is invoked on every call, so each cycle reads the PMS's current answer
            // rather than a cached one.
            return () => (IEnumerable<IntegrationBaseEntity>)repository.GetType().GetMethod("GetGuests").Invoke(repository, null);
        }

        private static string Logged(Action action)
        {
            // Console output is process-wide, so the previous writer is kept and restored in
            // finally even when an assertion inside the action throws.
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        private static List<Access> Accesses(StandIn standIn)
        {
            // Reads the company's accesses as the web server holds them after the last cycle.
            return JsonConvert.DeserializeObject<List<Access>>(standIn.Get("admin/web/companies/" + CompanyId + "/accesses"));
        }

        [Theory]
        [InlineData("Erbon")]
        [InlineData("Silbeck")]
        [InlineData("CmWeb")]
        [InlineData("AppHits")]
        [InlineData("ConceptPrime")]
        [InlineData("DesbravadorFrontOffice")]
        [InlineData("DesbravadorLightWeb")]
        [InlineData("LotusApi")]
        public void GuestsBecomeAccessesFollowChangesAndCloseOnLeaving(string pms)
        {
            using var standIn = new StandIn();
            var controller = Start(standIn, pms);
            // Rooms "101A" and "Apto 102" carry letters, and the accesses keep only the digits,
            // 101 and 102.
            PutGuests(standIn, pms, new Guest("101A", "Ana Maria Souza", 1, 11), new Guest("Apto 102", "Bruno Lima", 2, 12));

            Assert.True(Cycle(controller));
            var ana = Accesses(standIn).Single(a => a.AdditionalInformation.IdReservation == 1);
            Assert.Equal((101, "ana maria souza", 11, Status.Open), (ana.Apartment, ana.GuestName, ana.AdditionalInformation.IdGuest, ana.Status));
            // From "Ana Maria Souza" the login is the first word and the password the last word,
            // compared in lower case.
            Assert.Equal(("ana", "souza"), (ana.Login.ToLower(), ana.Password.ToLower()));
            Assert.Equal(102, Accesses(standIn).Single(a => a.AdditionalInformation.IdGuest == 12).Apartment);

            var admin = Pmss[pms].Admin;
            // Expiring the tokens makes the next PMS call fail with 401, so a PMS that logs in
            // must log in again within this cycle.
            if (admin != null)
                standIn.Post("admin/pms/" + admin + "/expire-tokens", "{}");
            // Guest 11 keeps reservation 1 but moves to room 205 with surname Costa. Guest 12 is
            // no longer listed.
            PutGuests(standIn, pms, new Guest("205", "Ana Maria Costa", 1, 11));
            Assert.True(Cycle(controller));

            var accesses = Accesses(standIn);
            Assert.Equal(2, accesses.Count);
            // Looking Ana up by her first access id shows the change updated that access in place
            // instead of adding one, which is also why the count stays 2.
            ana = accesses.Single(a => a.Id == ana.Id);
            Assert.Equal((205, "ana maria costa", "costa", Status.Open), (ana.Apartment, ana.GuestName, ana.Password.ToLower(), ana.Status));
            Assert.Equal(Status.Closed, accesses.Single(a => a.AdditionalInformation.IdGuest == 12).Status);

            // That key stops after the leave check and skips the login-count and failure steps.
            if (pms == "AppHits")
                return;
            if (admin != null)
                Assert.Equal(2, (int)((JObject)JObject.Parse(standIn.Get("admin/pms/" + admin + "/calls"))["counts"]).Properties().Single(p => p.Name != "guests").Value); // logged in again on the 401
            // A 500 makes the cycle return false, and Ana stays Open, so a failed read closes
            // nobody.
            standIn.Post("admin/pms/" + (admin ?? pms.ToLower()) + "/fail", "{\"status\":500}");
            Assert.False(Cycle(controller));
            Assert.Equal(Status.Open, Accesses(standIn).Single(a => a.Id == ana.Id).Status);
        }

        [Fact]
        public void RouterUsersFollowTheGuestsInDefaultMode()
        {
            using var standIn = new StandIn();
            // Default mode adds the router configuration. With login and password types 0 the
            // login follows the guest's name, as Bruno's surname change shows below.
            var controller = Start(standIn, "CmWeb", standIn.MikrotikJson + ",", "Default", loginType: 0, passwordType: 0);
            // Ana's name is padded with spaces and stays the same in every later list, so her
            // credentials must not change.
            PutGuests(standIn, "CmWeb", new Guest("101", " Ana Souza ", 1, 11), new Guest("102", "Bruno Lima", 2, 12));
            Assert.True(Cycle(controller));
            var before = Accesses(standIn).ToDictionary(a => a.AdditionalInformation.IdGuest);
            foreach (var access in before.Values) // the portal puts the hotspot user on the router when the guest logs in
                standIn.Post("admin/mikrotik/users", JsonConvert.SerializeObject(new { name = access.Login, password = access.Password }));

            PutGuests(standIn, "CmWeb", new Guest("101", " Ana Souza ", 1, 11), new Guest("102", "Bruno Costa", 2, 12));
            Assert.True(Cycle(controller));
            var after = Accesses(standIn).ToDictionary(a => a.AdditionalInformation.IdGuest);
            Assert.Equal((before[11].Login, before[11].Password), (after[11].Login, after[11].Password));
            Assert.NotEqual(before[12].Login, after[12].Login);
            var users = JArray.Parse(standIn.Get("admin/mikrotik/users")).Select(u => ((string)u["name"], (string)u["password"]));
            // The router ends with exactly the current credentials: Bruno's old user was replaced
            // by his new login.
            Assert.Equal(new[] { (after[11].Login, after[11].Password), (after[12].Login, after[12].Password) }.OrderBy(u => u), users.OrderBy(u => u));
            // Marks Bruno's user as having an active session so the test can check it is removed
            // when he leaves.
            standIn.Post("admin/mikrotik/active", "{\"user\":\"" + after[12].Login + "\",\"address\":\"10.0.0.12\"}");

            PutGuests(standIn, "CmWeb", new Guest("101", " Ana Souza ", 1, 11));
            Assert.True(Cycle(controller));
            // After Bruno leaves, only Ana's user is left on the router and his active session is
            // gone.
            Assert.Equal(after[11].Login, (string)JArray.Parse(standIn.Get("admin/mikrotik/users")).Single()["name"]);
            Assert.Equal("[]", standIn.Get("admin/mikrotik/active"));
            Assert.Equal(Status.Closed, Accesses(standIn).Single(a => a.Id == after[12].Id).Status);
        }

        // The web server's accesses keep to what the router really got: a change the router refuses, or one it can't be
        // asked for, leaves the access as it was, and a guest who left stays open until the router lets the user go.
        [Fact]
        public void AccessesKeepInStepWithTheRouter()
        {
            using var standIn = new StandIn();
            // With these types the login is the room number, as the "101" and "104" logins below
            // show.
            var controller = Start(standIn, "Erbon", standIn.MikrotikJson + ",", "Default", loginType: 1, passwordType: 3);
            PutGuests(standIn, "Erbon", new Guest("101", "Ana Souza", 1, 11), new Guest("102", "Bruno Lima", 2, 12), new Guest("103", "Carla Dias", 3, 13));
            Assert.True(Cycle(controller));
            foreach (var user in new[] { "101", "102", "205" }) // 103 never logged in through the portal; 205 is someone else's
                standIn.Post("admin/mikrotik/users", "{\"name\":\"" + user + "\",\"password\":\"x\"}");
            Func<int, Access> access = guestId => Accesses(standIn).Single(a => a.AdditionalInformation.IdGuest == guestId);
            Func<string[]> routerUsers = () => JArray.Parse(standIn.Get("admin/mikrotik/users")).Select(u => (string)u["name"]).OrderBy(u => u).ToArray();

            // Ana moves to 205, a name already on the router, so the rename is refused. Carla
            // moves from 103 to 104 and has no router user, so her access changes freely.
            PutGuests(standIn, "Erbon", new Guest("205", "Ana Souza", 1, 11), new Guest("102", "Bruno Lima", 2, 12), new Guest("104", "Carla Dias", 3, 13));
            Assert.True(Cycle(controller));
            Assert.Equal(("101", 101), (access(11).Login, access(11).Apartment)); // the router refused the name 205
            Assert.Equal(("104", 104), (access(13).Login, access(13).Apartment));

            // The shared company's router password is changed, so the next cycle cannot reach the
            // router. Bruno is absent but must stay Open, and the router users must stay as they
            // were.
            ApplicationBootStrapper.Company.MikrotikConfiguration.Password = "errada";
            PutGuests(standIn, "Erbon", new Guest("205", "Ana Souza", 1, 11), new Guest("104", "Carla Dias", 3, 13));
            Assert.True(Cycle(controller));
            Assert.Equal((Status.Open, "101"), (access(12).Status, access(11).Login));
            Assert.Equal(new[] { "101", "102", "205" }, routerUsers());

            ApplicationBootStrapper.Company.MikrotikConfiguration.Password = StandIn.RouterPassword;
            // The guest list is unchanged, so this cycle only retries what the router refused:
            // Bruno is closed and his user 102 removed, while the user 205 that isn't his stays.
            Assert.True(Cycle(controller));
            Assert.Equal(Status.Closed, access(12).Status);
            Assert.Equal(new[] { "101", "205" }, routerUsers());
        }

        // A guest whose room comes without digits is left as it was; the other guests are still updated and closed.
        [Fact]
        public void RoomWithoutDigitsDoesNotStopTheCycle()
        {
            using var standIn = new StandIn();
            var controller = Start(standIn, "Erbon");
            PutGuests(standIn, "Erbon", new Guest("101", "Ana Souza", 1, 11), new Guest("102", "Bruno Lima", 2, 12), new Guest("103", "Carla Dias", 3, 13));
            Assert.True(Cycle(controller));

            // "Suite" has no digits, so Ana's access keeps apartment 101. Bruno is still closed
            // and Carla still moves to 104 in the same cycle.
            PutGuests(standIn, "Erbon", new Guest("Suite", "Ana Souza", 1, 11), new Guest("104", "Carla Dias", 3, 13));
            Assert.True(Cycle(controller));

            var accesses = Accesses(standIn).ToDictionary(a => a.AdditionalInformation.IdGuest);
            Assert.Equal((101, Status.Open), (accesses[11].Apartment, accesses[11].Status));
            Assert.Equal(Status.Closed, accesses[12].Status);
            Assert.Equal(104, accesses[13].Apartment);
        }

        // After six refused logins in a row the cycle gives up, and the next cycle logs in afresh.
        [Theory]
        [InlineData("Erbon")]
        [InlineData("DesbravadorFrontOffice")]
        public void RefusedLoginsAreTriedAgainNextCycle(string pms)
        {
            using var standIn = new StandIn();
            var controller = Start(standIn, pms);
            PutGuests(standIn, pms, new Guest("101", "Ana Souza", 1, 11));
            Assert.True(Cycle(controller));

            var admin = "admin/pms/" + Pmss[pms].Admin + "/";
            // Changing the password and expiring the tokens makes every login this cycle refused,
            // so it returns false.
            standIn.Put(admin + "credentials", "{\"user\":\"u\",\"password\":\"outra\"}");
            standIn.Post(admin + "expire-tokens", "{}");
            Assert.False(Cycle(controller));

            standIn.Put(admin + "credentials", "{\"user\":\"u\",\"password\":\"p\"}");
            // With the right credentials back and an empty list, the next cycle logs in again and
            // closes Ana, the only access.
            PutGuests(standIn, pms);
            Assert.True(Cycle(controller));
            Assert.Equal(Status.Closed, Accesses(standIn).Single().Status);
        }

        // A reservation guest without a name is read, and so are the others of the payload.
        [Fact]
        public void DesbravadorReservationGuestWithoutNameIsRead()
        {
            // One reservation detail with two guests: guest 7 has a null name, guest 8 a padded
            // one.
            var reservation = JsonConvert.DeserializeObject<DesbravadorReservation>(
                "{\"idreserva\":5,\"det\":[{\"nrquarto\":\"101\",\"hospedes\":[{\"idhospede\":7,\"nome\":null},{\"idhospede\":8,\"nome\":\" Ana Maria Souza \"}]}]}");

            var guests = reservation.Details.Single().Guests;
            // A null name leaves FullName and Name null instead of failing the read of the whole
            // payload.
            Assert.Equal((7, null, null), (guests[0].IdGuest, guests[0].FullName, guests[0].Name));
            // The full name is trimmed and lower-cased, with the first word as Name and the last
            // as Surname.
            Assert.Equal(("ana maria souza", "ana", "souza"), (guests[1].FullName, guests[1].Name, guests[1].Surname));
        }

        // Each repository's reading of its PMS answer: apartment digits, name splitting, ids, what it leaves out.
        [Theory]
        [InlineData("ConceptPrime", "{\"uh\":\"301\",\"hospede\":\"CHER \",\"id_reserva\":null,\"id_conta\":5,\"status_hospede\":\"CHECK-IN\"}", "301|cher||0|5")]
        [InlineData("ConceptPrime", "{\"uh\":\"302\",\"hospede\":\"Ana Souza\",\"id_reserva\":1,\"id_conta\":5,\"status_hospede\":\"Check-Out\"}", null)]
        [InlineData("DesbravadorFrontOffice", "{\"IdHospedagem\":7,\"Nome\":\" JOSE DA SILVA \",\"NroApto\":\"Apto 12\",\"Documento\":\"12345678901\"}", "12|jose|silva|7|78901")]
        [InlineData("DesbravadorFrontOffice", "{\"IdHospedagem\":8,\"Nome\":\"Ana\",\"NroApto\":\"13\",\"Documento\":\"123.456.789-01\"}", "13|ana||8|123")]
        [InlineData("DesbravadorLightWeb", "{\"nroApto\":\"0304\",\"idhospedagemhospede\":44,\"nomeHospede\":\"Maria\",\"idReserva\":null}", "0304|maria|maria|44|44")]
        [InlineData("Silbeck", "{\"Id\":9,\"Apartamento\":\"Bloco B - 101\",\"ListaHospede\":[{\"Id\":3,\"Nome\":\"Ana  Souza\",\"Telefone\":\"(11) 98888-7777\"}]}", "101|ana|souza|9|3|11988887777")]
        [InlineData("Erbon", "{\"IdBooking\":4,\"IdGuest\":8,\"RoomDescription\":\"Suite 12B\",\"GuestName\":\"  Pedro Alves \"}", "12|Pedro|Alves|4|8")]
        [InlineData("LotusApi", "{\"numres\":3,\"numapt\":12,\"sequencia\":1,\"datapar\":\"2000-01-01\",\"nome\":\"Saiu Ontem\"}", null)]
        [InlineData("AppHits", "{\"room\":\"B12\",\"name\":\" Ana Souza \",\"folioid\":1,\"entityid\":2}", "12|ana|souza|1|2")]
        [InlineData("DesbravadorLightWeb", "{\"nroApto\":\"0305\",\"idhospedagemhospede\":45,\"nomeHospede\":null,\"idReserva\":9}", "0305|||9|45")]
        [InlineData("Erbon", "{\"IdBooking\":5,\"IdGuest\":9,\"RoomDescription\":\"14\",\"GuestName\":null}", "14|||5|9")]
        [InlineData("LotusApi", "{\"numres\":6,\"numapt\":15,\"sequencia\":2,\"datapar\":\"2099-01-01\",\"nome\":null}", "15|||6|2")]
        public void RepositoryReadsItsPmsAnswer(string pms, string item, string expected)
        {
            using var standIn = new StandIn();
            var controller = Start(standIn, pms);
            // Puts a one-item list straight on the PMS route, bypassing the Guest mapping, so each
            // case can send fields exactly as the PMS would.
            standIn.Put(Pmss[pms].ListPath, "[" + item + "]");

            // Each guest is read as Apartment|Name|Surname|IdReservation|IdGuest, plus |Phone when
            // there is one. For example "Bloco B - 101" becomes 101, the phone "(11) 98888-7777"
            // becomes 11988887777, and "Suite 12B" becomes 12 with the name's case kept.
            var guests = GetGuests(controller)().Select(g => string.Join("|", g.Apartment, g.Name, g.Surname, g.IdReservation, g.IdGuest)
                + (g.Phone == null ? "" : "|" + g.Phone));

            // A null expectation means the repository leaves the guest out: a check-out status, or
            // a departure date already past.
            Assert.Equal(expected == null ? new string[0] : new[] { expected }, guests);
        }

        // A setting the PMS needs that the company lacks is logged and the start goes on without the access reconcile.
        [Theory]
        [InlineData("\"Pms\":17,\"Erbon\":{\"Url\":\"http://127.0.0.1:1/\"}", "HotelId da integração com o pms Erbon não definida!")]
        [InlineData("\"Pms\":20,\"AppHitsApi\":{}", "Url da API da App Hits não definida!")]
        [InlineData("\"Pms\":21", "Não foi possível iniciar a integração de acessos do PMS ConceptPrime")]
        [InlineData("\"Pms\":18,\"Silbeck\":{\"ClientId\":\"u\"}", "Não foi possível iniciar a integração de acessos do PMS Silbeck")]
        public void MissingSettingIsLoggedAndTheStartGoesOn(string settings, string message)
        {
            using var standIn = new StandIn();
            // Only the listed settings are configured, so the PMS's repository lacks what it needs
            // while the rest of the start still works.
            standIn.Configure(CompanyId, "{\"IntegrationConfiguration\":{" + settings + "}}", "PmsOnly");

            // The whole start runs inside Logged so that every message written to Console during
            // it can be checked afterwards.
            var log = Logged(() =>
            {
                // The heartbeat carrying "3.1" shows the start went on past the failed PMS setup.
                // Disposing at the end of the block stops it before the log is read.
                using var running = Program.StartSingleHotel("3.1");
                Assert.NotNull(running);
                StandIn.WaitUntil(() => standIn.Get("admin/web/companies/" + CompanyId + "/heartbeats").Contains("3.1"));
            });

            Assert.Contains(message, log);
        }

        [Fact]
        public void LotusApiAccountStatementsReachTheWebServer()
        {
            using var standIn = new StandIn();
            // The account-statement flag goes in through the extra text, before
            // IntegrationConfiguration.
            AddCompany(standIn, "LotusApi", "\"EnableAccountStatement\":true,");
            // Three rows: reservation 1 has a D of 12.5 and a C of 5 at the same point of sale,
            // and reservation 2 one D of 80.
            standIn.Put("admin/pms/lotusapi/statements/default", "["
                + "{\"numres\":1,\"apto\":101,\"nomepdv\":\"Bar\",\"tipolanc\":\"D\",\"docum\":\"Cerveja\",\"valor\":12.5,\"datalan\":\"2025-01-10\",\"horalan\":\"21:30:00\",\"hospede\":\"ANA SOUZA\"},"
                + "{\"numres\":1,\"apto\":101,\"nomepdv\":\"Bar\",\"tipolanc\":\"C\",\"docum\":\"Estorno\",\"valor\":5,\"datalan\":\"2025-01-10\",\"horalan\":\"22:00:00\",\"hospede\":\"ANA SOUZA\"},"
                + "{\"numres\":2,\"apto\":102,\"nomepdv\":\"Restaurante\",\"tipolanc\":\"D\",\"docum\":\"Jantar\",\"valor\":80,\"datalan\":\"2025-01-11\",\"horalan\":\"20:00:00\",\"hospede\":\"BRUNO LIMA\"}]");

            // Waits until the web server holds any statement, then disposes the running start.
            using (Program.StartSingleHotel("3.1"))
                StandIn.WaitUntil(() => standIn.Get("admin/web/companies/" + CompanyId + "/account-statements") != "[]");

            var statements = JArray.Parse(standIn.Get("admin/web/companies/" + CompanyId + "/account-statements"));
            // Two statements, one for each reservation's apartment.
            Assert.Equal(2, statements.Count);
            var ana = statements.Single(x => (int)x["Apartment"] == 101);
            Assert.Equal(("ANA SOUZA", "Bar"), ((string)ana["GuestName"], (string)ana["PointsOfSale"].Single()["Name"]));
            // Both rows of reservation 1 fall under one "Bar" point of sale. The D row keeps its
            // value and the C row is negated, giving 12.5 and -5.0.
            Assert.Equal(new[] { 12.5, -5.0 }, ana["PointsOfSale"][0]["Items"].Select(i => (double)i["Price"]));
            // The item's DateTime joins datalan and horalan: 2025-01-10 and 21:30:00.
            Assert.Equal(new DateTime(2025, 1, 10, 21, 30, 0), (DateTime)ana["PointsOfSale"][0]["Items"][0]["DateTime"]);
        }
    }
}
