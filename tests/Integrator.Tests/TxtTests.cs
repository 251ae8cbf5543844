/*
 * Exercises the TXT PMS path against the local web and router host. Hotel posts company 40 with in
 * and out folders and loads it through Program; Process, Jobs and the controller then read that
 * loaded state, so Hotel must run before them. Helpers build fixed-width lines, which are passed
 * to IntegrationManager or straight to the extractor and parser. Results are read back from the
 * host's accesses, router users and reservations, or from files in the folders.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using RaldeNo.Integration.Service.Integration;
using RaldeNo.Integration.Service.Integration.Controllers;
using RaldeNo.Integration.Service.Integration.Entities;
using RaldeNo.Integration.Service.Integration.Extractors;
using RaldeNo.Integration.Service.Integration.Managers;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator;
using RaldeNo.Services.Integrator.Integration.Entities;
using RaldeNo.Services.Integrator.Integration.Extractors;
using RaldeNo.Services.Integrator.Services;
using StructureMap;
using Xunit;

namespace Integrator.Tests
{
    /// <summary>
    /// The TXT PMS: receive-file lines (CKI, CKO, ALT, MOV, RSV) through TxtController's IntegrationManager, the HOS guest
    /// export and the folder health, with the company on the web stand-in and the router stand-in, wired by Program.
    /// </summary>
    public class TxtTests
    {
        private const int CompanyId = 40;

        // Company 40 (Txt) on the stand-in, loaded by the program; returns the folder holding in/ and out/.
        private static string Hotel(StandIn standIn, string mode = "Default", int loginType = 1, int passwordType = 3, bool preCheckin = false)
        {
            // Each call gets its own temp folder, so one test's receive and send files never meet
            // another's.
            var folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "in"));
            Directory.CreateDirectory(Path.Combine(folder, "out"));
            // EndTime 12:00:00 is why the expected end dates below are the checkout day plus 12
            // hours.
            standIn.Configure(CompanyId, "{\"PreCheckinModuleEnabled\":" + (preCheckin ? "true" : "false") + "," + standIn.MikrotikJson
                + ",\"IntegrationConfiguration\":{\"Pms\":1,\"InputPath\":\"" + Path.Combine(folder, "in") + "\",\"OutputPath\":\""
                + Path.Combine(folder, "out") + "\",\"LoginType\":" + loginType + ",\"PasswordType\":" + passwordType
                + ",\"EndTime\":\"12:00:00\",\"ConnectionPlanId\":1}}", mode);
            // Jobs reads ApplicationBootStrapper.Company, which the tests expect this call to fill
            // from the company just posted.
            Program.LoadCompany();
            return folder;
        }

        private static string Cki(string apto, string name, int days, string code = "")
        {
            // Layout is kind 3, apartment 6, name 40, checkout date 10 and access code 6, for 65
            // characters in all. days counts from today and may be negative.
            return "CKI" + apto.PadRight(6) + name.PadRight(40) + Date(days) + code.PadRight(6);
        }

        private static string Date(int days)
        {
            // Invariant culture keeps the slash separators whatever the machine's culture is.
            return DateTime.Today.AddDays(days).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        private static string Rsv(string reservationId = "R-1001", string status = "01", string guestId = "G-77", string checkIn = "2099-01-10", string checkOut = "2099-01-12")
        {
            // Fields are kind 3, reservation id 20, status 2, guest id 20, room 6, check-in 10,
            // check-out 10, first name 30, last name 30, a one-character field, document 20, birth
            // date 10, e-mail 60, phone 20 and country 30. They sum to 272, the length the parser
            // demands.
            return "RSV" + reservationId.PadRight(20) + status + guestId.PadRight(20) + "305".PadRight(6) + checkIn + checkOut
                + "Maria".PadRight(30) + "Oliveira".PadRight(30) + "C" + "12345678900".PadRight(20) + "1990-04-01"
                + "maria@example.com".PadRight(60) + "+5511999990000".PadRight(20) + "Brasil".PadRight(30);
        }

        private static bool Process(string line)
        {
            // A new manager handles each line. The returned bool is false for the lines these
            // tests expect to be refused.
            return new IntegrationManager(IntegrationPms.Txt).ProcessLine(line);
        }

        private static List<Access> Accesses(StandIn standIn)
        {
            return JsonConvert.DeserializeObject<List<Access>>(standIn.Get("admin/web/companies/" + CompanyId + "/accesses"));
        }

        private static HotelPmsJobs Jobs()
        {
            // Built from the bootstrapper state Hotel left, the StructureMap container's
            // repositories and a file checkpoint, so it runs jobs for the company the program
            // loaded.
            return new HotelPmsJobs(ApplicationBootStrapper.Company, InternalApiCredential.FromBootstrapper(), ApplicationBootStrapper.IntegratorMode,
                ObjectFactory.GetInstance<ICompanyRepository>(), ObjectFactory.GetInstance<IAccountStatementRepository>(), new FilePmsSyncCheckpoint(), "1.0");
        }

        [Fact]
        public void StartReadsReceiveFileFromInputPathSkipsBadLinesAndDeletesIt()
        {
            using var standIn = new StandIn();
            var file = Path.Combine(Hotel(standIn), "in", Program.TxtFileName);
            // Two unusable lines come before a valid check-in: an unknown kind, and a line shorter
            // than its three-letter kind.
            File.WriteAllText(file, "XYZ linha desconhecida\r\nCK\r\n" + Cki("101", "Joao Silva", 2) + "\r\n", System.Text.Encoding.Latin1);

            using (Program.StartSingleHotel("1.0"))
                StandIn.WaitUntil(() => !File.Exists(file) && Accesses(standIn).Count == 1);

            Assert.Equal(101, Accesses(standIn)[0].Apartment);
            // Max over file names picks the lexicographically last lines-*.log, taken here as the
            // newest log.
            var lines = File.ReadAllText(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Logs"), "lines-*.log").Max());
            Assert.Matches("RECEBIDA COM ERRO .*XYZ linha desconhecida", lines);
        }

        [Fact]
        public void ReceiveFileStillHeldByThePmsIsKeptForTheNextReading()
        {
            using var standIn = new StandIn();
            var folder = Hotel(standIn, "PmsOnly");
            var file = Path.Combine(folder, "in", Program.TxtFileName);
            File.WriteAllText(file, Cki("101", "Joao Silva", 2) + "\r\n", System.Text.Encoding.Latin1);
            var controller = new TxtController(IntegrationPms.Txt, Path.Combine(folder, "in"), Path.Combine(folder, "out"), Program.TxtFileName, Program.TxtFileName);
            // The private reader is invoked by reflection so that a single reading runs on demand.
            var read = typeof(TxtController).GetMethod("ProcessReceiveFileIntegration", BindingFlags.NonPublic | BindingFlags.Instance);

            // The exclusive handle with FileShare.None keeps the reader from opening the file, and
            // the file must then survive for the next reading.
            using (new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None))
                read.Invoke(controller, null);
            Assert.True(File.Exists(file));

            // Once the handle is released, the same call reads the file, deletes it and adds
            // exactly one access.
            read.Invoke(controller, null);
            Assert.False(File.Exists(file));
            Assert.Equal(101, Assert.Single(Accesses(standIn)).Apartment);
        }

        /// <summary>
        /// Expected login and password are regexes, so each only has to appear inside the value.
        /// Type 2 gives the lower-cased first name, type 5 the lower-cased full name, and type 0
        /// four digits. The fields 0101 and A101 both yield apartment 101.
        /// </summary>
        [Theory]
        [InlineData(1, 3, "101", "101", "silva")]     // Apartment / Surname
        [InlineData(2, 1, "0101", "joao", "101")]     // Name / Apartment
        [InlineData(4, 5, "A101", "4321", "joão da silva")]   // Code / FullName
        [InlineData(0, 0, "101", null, null)]         // Generated / Generated: 4 digits
        public void CheckinAddsAccessWithCompanyLoginAndPasswordTypes(int loginType, int passwordType, string apto, string login, string password)
        {
            using var standIn = new StandIn();
            Hotel(standIn, "PmsOnly", loginType, passwordType);

            // Every row uses the same name and access code, so only the login and password types
            // vary.
            Assert.True(Process(Cki(apto, "João da Silva", 2, "4321")));

            var access = Assert.Single(Accesses(standIn));
            Assert.Equal(101, access.Apartment);
            Assert.Equal("João da Silva", access.GuestName);
            // Two days ahead, plus the 12:00 EndTime from the company configuration.
            Assert.Equal(DateTime.Today.AddDays(2).AddHours(12), access.EndDate);
            Assert.Equal(Status.Open, access.Status);
            Assert.Matches(login ?? "^[0-9]{4}$", access.Login);
            Assert.Matches(password ?? "^[0-9]{4}$", access.Password);
        }

        [Fact]
        public void CheckinIsSkippedForPastCheckoutAndRefusedForLoginInUse()
        {
            using var standIn = new StandIn();
            Hotel(standIn, "PmsOnly");

            // A checkout date already past counts as processed but adds nothing. A second check-in
            // whose login, the apartment under type 1, is already in use is refused and leaves one
            // access.
            Assert.True(Process(Cki("101", "Joao Silva", -1)));
            Assert.Empty(Accesses(standIn));
            Assert.True(Process(Cki("101", "Joao Silva", 1)));
            Assert.False(Process(Cki("101", "Ana Costa", 1)));
            Assert.Single(Accesses(standIn));
        }

        [Fact]
        public void CheckinWithoutApartmentNumberFailsAndAddsNothing()
        {
            using var standIn = new StandIn();
            Hotel(standIn, "PmsOnly");

            // An apartment field with no digits makes the check-in fail.
            Assert.False(Process(Cki("ABC", "Joao Silva", 1)));
            Assert.Empty(Accesses(standIn));
        }

        [Theory]
        [InlineData("Default", "[]")]
        [InlineData("PmsOnly", "\"name\":\"101\"")]
        public void CheckoutClosesApartmentAndRemovesHotspotUserWhenModeRunsRouter(string mode, string routerUsers)
        {
            using var standIn = new StandIn();
            Hotel(standIn, mode);
            Process(Cki("101", "Joao Silva", 2));
            // A router user and an active session are seeded as if the guest were online.
            standIn.Post("admin/mikrotik/users", "{\"name\":\"101\",\"password\":\"silva\"}");
            standIn.Post("admin/mikrotik/active", "{\"user\":\"101\",\"address\":\"10.5.50.2\"}");

            // CKO plus the apartment padded to six. In Default mode the router user is removed,
            // leaving an empty list; in PmsOnly it stays. A second checkout of the closed
            // apartment returns false.
            Assert.True(Process("CKO101   "));
            Assert.Equal(Status.Closed, Accesses(standIn)[0].Status);
            Assert.Contains(routerUsers, standIn.Get("admin/mikrotik/users"));
            Assert.False(Process("CKO101   "));
        }

        [Theory]
        [InlineData(3, "souza")]          // Surname
        [InlineData(5, "pedro souza")]    // FullName
        public void AltChangesNameEndDateAndCredentialsAndRemovesOldRouterUser(int passwordType, string password)
        {
            using var standIn = new StandIn();
            Hotel(standIn, "Default", loginType: 2, passwordType: passwordType);
            Process(Cki("101", "Joao Silva", 2));
            standIn.Post("admin/mikrotik/users", "{\"name\":\"joao\",\"password\":\"silva\"}");

            // ALT plus apartment 6, new name 40 and new checkout date. With login type 2 the login
            // follows the new first name, so the router user made from the old first name is
            // removed.
            Assert.True(Process("ALT101   " + "Pedro Souza".PadRight(40) + Date(5)));

            var access = Assert.Single(Accesses(standIn));
            Assert.Equal(("Pedro Souza", "pedro", password), (access.GuestName, access.Login, access.Password));
            Assert.Equal(DateTime.Today.AddDays(5).AddHours(12), access.EndDate);
            Assert.Equal("[]", standIn.Get("admin/mikrotik/users"));
        }

        [Fact]
        public void MovMovesAccessesAndRenamesRouterUser()
        {
            using var standIn = new StandIn();
            Hotel(standIn, "Default", loginType: 1, passwordType: 1);
            Process(Cki("101", "Joao Silva", 2));
            standIn.Post("admin/mikrotik/users", "{\"name\":\"101\",\"password\":\"101\"}");

            // MOV plus source and target apartments, six characters each. With the apartment as
            // both login and password, both become 202, and the router user is renamed with its
            // password.
            Assert.True(Process("MOV101   202   "));

            var access = Assert.Single(Accesses(standIn));
            Assert.Equal((202, "202", "202"), (access.Apartment, access.Login, access.Password));
            var user = Assert.Single(JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(standIn.Get("admin/mikrotik/users")));
            Assert.Equal(("202", "202"), (user["name"], user["password"]));
        }

        [Fact]
        public void RsvPostsReservationToWebServerAndBadLineIsNotPosted()
        {
            using var standIn = new StandIn();
            Hotel(standIn, "PmsOnly");

            // Same length as a good line, but the check-in is written day-first with slashes, so
            // the parser refuses it and nothing is posted. The Single below proves that only the
            // good line reached the host.
            Assert.False(Process(Rsv(checkIn: "10/01/2099")));
            Assert.True(Process(Rsv()));

            var posted = Assert.Single(JsonConvert.DeserializeObject<List<ReceivedReservation>>(standIn.Get("admin/web/companies/" + CompanyId + "/reservations")));
            Assert.Equal("Txt", posted.PmsType);
            // The status field 01 arrives as 1, and the PMS type arrives as its name.
            Assert.Equal(("R-1001", "G-77", "305", 1), (posted.Reservation.PmsReservationId, posted.Reservation.PmsGuestId, posted.Reservation.RoomNumber, posted.Reservation.Status));
            // The one-character field C comes out as document type 0, and the birth date is read
            // from its dashed year-first form.
            Assert.Equal<(string, string, int?, DateTime?)>(("Maria", "Oliveira", 0, new DateTime(1990, 4, 1)), (posted.Reservation.Guest.FirstName, posted.Reservation.Guest.LastName, posted.Reservation.Guest.DocumentType, posted.Reservation.Guest.Birthdate));
        }

        private sealed class ReceivedReservation
        {
            public string PmsType { get; set; }
            public PmsReservationPayload Reservation { get; set; }
        }

        [Fact]
        public void GuestExportWritesHosLinesToOutputPathAndAcksEachGuest()
        {
            using var standIn = new StandIn();
            var folder = Hotel(standIn, "Default", preCheckin: true);
            // Two pending exports are seeded for pmsType 1, each with its own reservation and
            // registration ids.
            standIn.Post("admin/web/companies/" + CompanyId + "/pending-guest-exports?pmsType=1",
                "[{\"ReservationId\":555,\"GuestRegistrationId\":9,\"PmsReservationId\":\"R-555\",\"FirstName\":\"Ana\"},"
                + "{\"ReservationId\":556,\"GuestRegistrationId\":10,\"PmsReservationId\":\"R-556\",\"FirstName\":\"Rui\"}]");

            Jobs().ExportGuests();

            var lines = File.ReadAllLines(Path.Combine(folder, "out", Program.TxtFileName));
            // Each line starts with HOS and the reservation's PMS id, in seed order, one
            // 670-character line per guest.
            Assert.Equal(new[] { "HOSR-555", "HOSR-556" }, lines.Select(l => l.Substring(0, 8)));
            Assert.All(lines, l => Assert.Equal(670, l.Length));
            // Splitting on the success marker gives one more piece than there are matches, so the
            // minus one counts the acks: one per guest.
            Assert.Equal(2, standIn.Get("admin/web/companies/" + CompanyId + "/export-acks").Split("\"Success\":true").Length - 1);
            // After the acks, no export is still listed as pending.
            Assert.DoesNotContain("\"Pending\":true", standIn.Get("admin/web/companies/" + CompanyId + "/pending-guest-exports"));
        }

        [Fact]
        public void PmsStatusReportsUnavailableTxtFolder()
        {
            using var standIn = new StandIn();
            // Deleting the out folder leaves the configured output path missing when the status is
            // published.
            Directory.Delete(Path.Combine(Hotel(standIn), "out"));

            Jobs().PublishStatus();

            Assert.Contains("\"Status\":2,\"MessageCode\":3", standIn.Get("admin/web/companies/" + CompanyId + "/pms-statuses"));
        }

        [Theory]
        [InlineData("CKI", typeof(CheckinEntity))]
        [InlineData("CHI", typeof(CheckinEntity))]
        [InlineData("CKO", typeof(CheckoutEntity))]
        [InlineData("CHO", typeof(CheckoutEntity))]
        [InlineData("ALT", typeof(AltEntity))]
        [InlineData("ANP", typeof(AltEntity))]
        [InlineData("MOV", typeof(MovEntity))]
        [InlineData("MUD", typeof(MovEntity))]
        [InlineData("RSV", null)]
        [InlineData("XYZ", null)]
        public void LineKindComesFromTheFirstLetters(string kind, Type entity)
        {
            // Replaces the first three letters of a valid check-in line so only the kind varies.
            // CHI, CHO, ANP and MUD map to the same entities as CKI, CKO, ALT and MOV, and this
            // extractor gives RSV no entity.
            var line = kind + Cki("101", "João da Silva", 2, "4321").Substring(3);

            Assert.Equal(entity, new XmlExtractorType().ExtractEntity(line)?.GetType());
        }

        [Theory]
        [InlineData("")]
        [InlineData("CK")]
        public void LineShorterThanItsKindHasNoEntity(string line)
        {
            // Empty and two-letter lines are shorter than any three-letter kind, so extraction
            // yields null instead of throwing.
            Assert.Null(new XmlExtractorType().ExtractEntity(line));
        }

        [Fact]
        public void CheckinLineIsReadWithTheShippedLayout()
        {
            var entity = (CheckinEntity)new XmlExtractorType().ExtractEntity(Cki("0101", "João da Silva", 2, "4321"));

            // The apartment keeps its leading zero and the code field becomes a number. The first
            // name comes back without its accent while the full name keeps it, and the surname is
            // the last word.
            Assert.Equal(("0101", "Joao", "Silva", "João da Silva", 4321), (entity.Apto, entity.NomeHospede, entity.SobreNomeHospede, entity.NomeCompleto, entity.CodigoAcesso));
            Assert.Equal(DateTime.Today.AddDays(2), entity.DataSaida);
        }

        [Theory]
        [InlineData("Silva Joao", "Joao", "Silva")]
        [InlineData("Silva", "Silva", "Silva")]
        public void CheckinNameIsReadWithTheSurnameFirstLayout(string name, string firstName, string surname)
        {
            var config = XmlConfig.Load();
            // Position 0 reads the surname from the first word, so a one-word name serves as both
            // first name and surname.
            config.GetConfigItem(IntegrationAction.CKI).LastNamePosition = 0;
            var extractor = new XmlExtractorType();
            // The private config field is replaced by reflection so that this extractor uses the
            // changed layout.
            typeof(XmlExtractorType).GetField("_XmlConfig", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(extractor, config);

            var entity = (CheckinEntity)extractor.ExtractEntity(Cki("101", name, 2));

            Assert.Equal((firstName, surname, name), (entity.NomeHospede, entity.SobreNomeHospede, entity.NomeCompleto));
        }

        [Theory]
        [InlineData(0, "Linha RSV com 271 caracteres; esperado 272.")]
        [InlineData(1, "Id reserva PMS obrigatório.")]
        [InlineData(2, "Id hóspede PMS obrigatório.")]
        [InlineData(3, "Data check-in inválida.")]
        [InlineData(4, "Data check-out inválida.")]
        [InlineData(5, "Status da reserva inválido.")]
        public void RsvLineFieldErrorsAreNamed(int fault, string error)
        {
            // One faulty line per row: dropping the first character leaves 271 characters; the
            // others have a blank reservation id, a blank guest id, month 13, a blank check-out,
            // and a non-numeric status.
            var line = new[] { Rsv().Substring(1), Rsv(reservationId: ""), Rsv(guestId: ""), Rsv(checkIn: "2099-13-01"), Rsv(checkOut: "          "), Rsv(status: "AB") }[fault];

            // A refusal returns false with a null payload and a message naming the bad field.
            Assert.False(TxtReservationParser.TryParse(line, out var payload, out var message));
            Assert.Null(payload);
            Assert.Equal(error, message);
        }

        [Fact]
        public void HosLineHasFixedFieldsPaddedAndCut()
        {
            // Inputs are chosen to exercise padding and cutting: a 25-character guest id, a zip
            // code with a dash, and a lower-case gender code.
            var line = TxtHosLineFormatter.Format(new PmsGuestExportPayload
            {
                PmsReservationId = "R-1", PmsGuestId = new string('G', 25), ReservationId = 42, FirstName = "Ana", GenderCode = "f",
                DocumentTypePmsCode = 13, Birthdate = new DateTime(1990, 4, 1), AddressZipCode = "01310-100", RoomNumber = "303",
                CheckOutExpected = new DateTime(2099, 1, 12), ReservationStatusCode = 3
            });

            Assert.Equal(670, line.Length);
            // HOS, the reservation id padded to 20, the guest id cut to 20, the internal id
            // zero-padded to 12 digits, then the first name: 3+20+20+12+3 = 58 characters.
            Assert.Equal("HOS" + "R-1".PadRight(20) + new string('G', 20) + "000000000042Ana", line.Substring(0, 58));
            // The gender code upper-cased, followed by the letter that document type 13 maps to.
            Assert.Equal("FP", line.Substring(115, 2));
            Assert.Equal("1990-04-01", line.Substring(137, 10));
            // The zip code keeps only its digits and is padded to 10.
            Assert.Equal("01310100  ", line.Substring(447, 10));
            // The last 28 characters from 642 are the room padded to 16, the expected checkout as
            // yyyy-MM-dd, and status 3 as two digits.
            Assert.Equal("303".PadRight(16) + "2099-01-1203", line.Substring(642));
        }

        [Theory]
        [InlineData(-2, "C")]
        [InlineData(13, "P")]
        [InlineData(5, "O")]
        [InlineData(null, " ")]
        public void HosDocumentTypeLetter(int? pmsCode, string letter)
        {
            // Null maps to a space, which keeps the field one character wide.
            Assert.Equal(letter, TxtHosLineFormatter.MapDocumentTypeToLetter(pmsCode));
        }
    }
}
