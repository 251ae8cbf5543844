/*
 * Reconciles the guest list returned by a hotel PMS with the stored Access records: it creates
 * accesses for new guests, updates changed ones and closes those that have left, and can mirror
 * these changes onto a MikroTik router. SynchronizeWithPms fetches and materializes the guest
 * list, then hands it to ProcessIntegration. ProcessIntegration matches guests to accesses by the
 * pair IdReservation plus IdGuest, splits them into new, changed and departed sets, and drives
 * AddAccess, UpdateAccess and DeleteAccess. Logins and passwords are derived according to the
 * company's IntegrationConfiguration. Each outcome is appended through LogLine to a daily text
 * file, which is guarded by a lock shared by every instance in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RaldeNo.Integration.Service.Integration.Cinnamon;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Integration.Service.Mikrotik;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Entities;


namespace RaldeNo.Integration.Service.Integration
{
    /// <summary>
    /// Implements the timer-driven integration contract. The billing side of IBillingController is
    /// present only as members that throw NotSupportedException.
    /// </summary>
    public class IntegratorByTimer : IIntegratorByTimer, IBillingController
    {
        // Serialização do log de integração — escritores concorrentes da mesma máquina.
        private static readonly object IntegrationLogLock = new object();

        /// <summary>
        /// Source of current, new, updated and closed Access records; every reconciliation decision
        /// reads from or writes to it.
        /// </summary>
        private readonly IAccessRepository _accessRepository;
        /// <summary>
        /// Invoked once per ProcessIntegration run, and only when the environment mode runs
        /// MikroTik, so each cycle gets its own service instance.
        /// </summary>
        private readonly Func<IMikrotikService> _mikrotikFactory;

        /// <summary>
        /// Company explicitamente configurada (ex.: <see cref="RaldeNo.Integration.Service.Integration.Cinnamon.IntegratorByTimerCinnamon.ConfigureCompany"/>).
        /// Quando nula, a Company do host em execução é resolvida na hora (por requisição, via
        /// <see cref="IntegrationCompany"/>) — nunca armazenada estáticamente na instância, evitando
        /// que um host multi-instância carregue uma Company obsoleta.
        /// </summary>
        private readonly Company _company;

        /// <summary>
        /// Defaults the MikroTik service source to MikrotikFactory.GetInstance and leaves the
        /// company to be resolved from the host.
        /// </summary>
        public IntegratorByTimer(IAccessRepository accessRepository)
            : this(accessRepository, MikrotikFactory.GetInstance)
        {
        }

        public IntegratorByTimer(IAccessRepository accessRepository, Func<IMikrotikService> mikrotikFactory)
            : this(accessRepository, mikrotikFactory, null)
        {
        }

        /// <summary>
        /// Only the factory is null-checked; a null company is valid and means that the host's
        /// Company is used.
        /// </summary>
        public IntegratorByTimer(IAccessRepository accessRepository, Func<IMikrotikService> mikrotikFactory, Company company)
        {
            _accessRepository = accessRepository;
            _mikrotikFactory = mikrotikFactory ?? throw new ArgumentNullException(nameof(mikrotikFactory));
            _company = company;
        }

        protected Company IntegrationCompany
        {
            // Evaluated on every read, so a change to ApplicationBootStrapper.Company is seen on
            // the next access when no company was injected.
            get { return _company ?? ApplicationBootStrapper.Company; }
        }

        /// <summary>
        /// Fills a dynamic router-user object with the access login, password and connection-plan
        /// profile. It also sets a comment holding the apartment and the current local time in
        /// day-month-year hyphenated form.
        /// </summary>
        public object CreateUserForMikrotik(Access access)
        {
            dynamic userForAccess = DynamicFactory.Get(Session.User);

            userForAccess.name = access.Login;
            userForAccess.password = access.Password;
            userForAccess.profile = access.ConnectionPlanId;
            userForAccess.comment = $"Acesso - Apto: {access.Apartment} - DataHora: {DateTime.Now:dd-MM-yyyy HH:mm:ss}";

            return userForAccess;
        }

        /// <summary>
        /// Appends one line to a log file named after the current local day. The file is kept in an
        /// Integracao folder beside the executing assembly, so each deployment keeps its own log.
        /// </summary>
        public void LogLine(string type, string line)
        {
            //grava o log na pasta de integração do ambiente, não usa o shared path do banco
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Integracao");

            // Creates the folder on first use, so that AppendAllText does not fail on a missing
            // directory.
            if (Directory.Exists(path) == false)
            {
                Directory.CreateDirectory(path);
            }

            string fullPath = $"{DateTime.Now:dd_MM_yyyy}.txt";
            fullPath = Path.Combine(path, fullPath);

            // classifica a origem do registro quando existe um scope (job de integração)
            string scope = ErrorsLogger.CurrentScope;
            // Prefixes the line with the bracketed scope when one is set, for example "[JobX] ".
            // With no scope, nothing is prefixed.
            string scopePrefix = string.IsNullOrEmpty(scope) ? string.Empty : $"[{scope}] ";

            // The lock is static, so concurrent calls from any instance in this process never
            // interleave writes to the same daily file.
            lock (IntegrationLogLock)
            {
                // The format is a timestamp, the optional scope, the type, then the text followed
                // by two spaces and a newline. AppendAllText creates the file if it does not exist
                // yet.
                File.AppendAllText(fullPath, $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {scopePrefix}{type} {line}  {Environment.NewLine}");
            }
        }

        /// <summary>
        /// Produces a numeric string from cryptographically random bytes, suitable as a login or
        /// password.
        /// </summary>
        public string GenerateRandomKey()
        {
            using (var generator = new RNGCryptoServiceProvider())
            {
                byte[] bytes = new byte[4];
                generator.GetBytes(bytes);
                // Four random bytes are read as an unsigned int, reduced modulo 8888 and shifted
                // by 1111, so results lie between 1111 and 9998. For example, 10000 % 8888 = 1112,
                // which gives "2223".
                return (1111 + (int)(BitConverter.ToUInt32(bytes, 0) % (9999 - 1111))).ToString();
            }
        }

        /// <summary>
        /// Returns the last space-separated word, so "Ana Maria Souza" gives "Souza". A single
        /// word, or an empty string, is returned unchanged.
        /// </summary>
        public string ExtractSurname(string surname)
        {
            var surNames = surname.Split(' ');

            if (surNames.Length <= 1)
            {
                return surname;
            }

            return surNames[surNames.Length - 1];
        }

        /// <summary>
        /// Marks the access Closed only when the router confirms that the user was removed.
        /// ProcessIntegration reads that status to decide whether to close the record in the
        /// repository.
        /// </summary>
        public void DeleteAccess(Access access, IMikrotikService mikrotikService)
        {
            if (mikrotikService.RemoveUser(access.Login))
            {
                access.Status = Status.Closed;
            }
        }

        /// <summary>
        /// Builds and stores a new open access for a PMS guest. It returns false, without saving,
        /// when no login or password can be derived, when a multiple check-in is not allowed, or on
        /// any exception.
        /// </summary>
        public bool AddAccess(IntegrationBaseEntity entity)
        {
            try
            {
                // Apartment takes the first run of digits, so "Apto 12B" becomes 12. With no
                // digits, Convert.ToInt32 of an empty string throws, and the catch returns false.
                var access = new Access
                {
                    Apartment = Convert.ToInt32(Regex.Match(entity.Apartment, @"\d+").Value),
                    EndDate = DateTime.Now.AddDays(30),
                    AdditionalInformation = new AdditionalInformation()
                    {
                        IdReservation = entity.IdReservation,
                        IdGuest = entity.IdGuest
                    },
                    Status = Status.Open,
                    GuestName = entity.FullName.Trim().ToLower(),
                    Email = entity.Email,
                    Phone = entity.Phone
                };

                // Login source per configuration. Cpf is handled like Generated, with a random
                // key. A type not listed here leaves Login as constructed, so it is caught by the
                // null check below.
                switch (IntegrationCompany.IntegrationConfiguration.LoginType)
                {
                    case LoginPasswordType.Generated:
                        access.Login = GenerateRandomKey();
                        break;
                    case LoginPasswordType.Apartment:
                        access.Login = access.Apartment.ToString();
                        break;
                    case LoginPasswordType.Name:
                        // Split always yields at least one element, so FirstOrDefault returns the
                        // first word. A null Name throws instead and ends in the catch.
                        access.Login = entity.Name.Split(' ').FirstOrDefault();
                        break;
                    case LoginPasswordType.Surname:
                        access.Login = entity.Surname.Split(' ').FirstOrDefault();
                        break;
                    case LoginPasswordType.Cpf:
                        access.Login = GenerateRandomKey();
                        break;
                    case LoginPasswordType.Email:
                        access.Login = entity.Email;
                        break;
                    case LoginPasswordType.Phone:
                        access.Login = entity.Phone?.Trim();
                        break;
                }

                // Password source per configuration. Here Free falls through to the Surname
                // branch.
                switch (IntegrationCompany.IntegrationConfiguration.PasswordType)
                {
                    case LoginPasswordType.Generated:
                        access.Password = GenerateRandomKey();
                        break;
                    case LoginPasswordType.Apartment:
                        access.Password = access.Apartment.ToString();
                        break;
                    case LoginPasswordType.Name:
                        access.Password = entity.Name.Split(' ').FirstOrDefault();
                        break;
                    case LoginPasswordType.Surname:
                    case LoginPasswordType.Free:
                        access.Password = entity.Surname.Split(' ').FirstOrDefault();
                        break;
                    case LoginPasswordType.Cpf:
                        access.Password = GenerateRandomKey();
                        break;
                    case LoginPasswordType.Email:
                        access.Password = entity.Email;
                        break;
                    case LoginPasswordType.Phone:
                        access.Password = entity.Phone?.Trim();
                        break;
                   
                }

                // Occurs, for example, when Email or Phone was chosen as the source and the PMS
                // sent null. The guest is skipped, and AddAccess is tried again on the next cycle
                // because no access exists for it.
                if (access.Login == null || access.Password == null)
                {
                    return false;
                }

                //se end date vier a data certa mas vier sem horario, efetua acesso ate o final do dia
                if (access.EndDate.TimeOfDay.TotalMilliseconds <= 0)
                {
                    access.EndDate = access.EndDate.Add(IntegrationCompany.IntegrationConfiguration.EndTime);
                }

                // Finds other current accesses that already use this login.
                var currentAccesses = _accessRepository.GetCurrentAccessesForLogin(access.Login);

                //verificacao de multiplo checkin
                if (currentAccesses.Any())
                {
                    // A second access with the same login is refused unless multiple check-in is
                    // enabled.
                    if (!IntegrationCompany.IntegrationConfiguration.AllowMultipleCheckin)
                    {
                        return false;
                    }

                    // Even when it is enabled, an identical login and password pair is refused, so
                    // no two current accesses share both.
                    if (currentAccesses.Any(x => x.Password == access.Password))
                    {
                        return false;
                    }
                }

                _accessRepository.Add(access);

                return true;
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Refreshes a stored access from PMS data and, when a router user exists, pushes the new
        /// login and password to it. The repository is saved only when the router step succeeds or
        /// is not needed.
        /// </summary>
        public void UpdateAccess(IntegrationBaseEntity entity, Access access, IMikrotikService mikrotikService)
        {
            try
            {
                dynamic userForAccess = null;

                if (mikrotikService != null)
                {
                    // The router lookup uses the login held before it is recomputed below. Moving
                    // this after the login switch would look up the new name.
                    userForAccess = mikrotikService.GetUser(access.Login);
                }

                access.GuestName = entity.FullName.Trim().ToLower();

                access.Apartment = Convert.ToInt32(Regex.Match(entity.Apartment, @"\d+").Value);

                // A blank PMS email keeps the stored one, whereas Phone is always overwritten,
                // even with null.
                if (!string.IsNullOrEmpty(entity.Email))
                {
                    access.Email = entity.Email;
                }

                access.Phone = entity.Phone;

                // Login is recomputed on every update. With Generated or Cpf, this means a new
                // random login each time an update runs.
                switch (IntegrationCompany.IntegrationConfiguration.LoginType)
                {
                    case LoginPasswordType.Generated:
                        access.Login = GenerateRandomKey();
                        break;
                    case LoginPasswordType.Apartment:
                        access.Login = access.Apartment.ToString();
                        break;
                    case LoginPasswordType.Name:
                        access.Login = entity.Name.Split(' ').FirstOrDefault();
                        break;
                    case LoginPasswordType.Surname:
                        access.Login = entity.Surname.Split(' ').FirstOrDefault();
                        break;
                    case LoginPasswordType.Cpf:
                        access.Login = GenerateRandomKey();
                        break;
                    case LoginPasswordType.Email:
                        access.Login = entity.Email;
                        break;
                    case LoginPasswordType.Phone:
                        access.Login = entity.Phone?.Trim();
                        break;
                }

                // A password the guest has already changed is preserved; otherwise it is
                // re-derived the same way as in AddAccess.
                if (!access.PasswordChanged)
                {
                    switch (IntegrationCompany.IntegrationConfiguration.PasswordType)
                    {
                        case LoginPasswordType.Generated:
                            access.Password = GenerateRandomKey();
                            break;
                        case LoginPasswordType.Apartment:
                            access.Password = access.Apartment.ToString();
                            break;
                        case LoginPasswordType.Cpf:
                            access.Password = GenerateRandomKey();
                            break;
                        case LoginPasswordType.Name:
                            access.Password = entity.Name.Split(' ').FirstOrDefault();
                            break;
                        case LoginPasswordType.Surname:
                        case LoginPasswordType.Free:
                            access.Password = entity.Surname.Split(' ').FirstOrDefault();
                            break;
                        case LoginPasswordType.Email:
                            access.Password = entity.Email;
                            break;
                        case LoginPasswordType.Phone:
                            access.Password = entity.Phone?.Trim();
                            break;
                    }
                }

                // Sem usuário no MikroTik (hóspede ainda não entrou pelo portal) só a base é atualizada;
                // falha do MikroTik deixa a base como está, para nova tentativa no próximo ciclo.
                if (mikrotikService != null && (userForAccess != null || !string.IsNullOrEmpty(mikrotikService.Error)))
                {
                    try
                    {
                        userForAccess.name = access.Login;
                        userForAccess.password = access.Password;

                        // A false result logs the router error and the guest name, then returns so
                        // that the repository still holds the old values.
                        if (!mikrotikService.UpdateUser(userForAccess))
                        {
                            // Invisibilidade de falha do MT ficava só no arquivo de log —
                            // agora também reporta ao painel pwr.
                            string mtError = mikrotikService.Error;

                            if (!string.IsNullOrEmpty(mtError))
                            {
                                ErrorsLogger.LogError(mtError);
                            }

                            ErrorsLogger.Log($"*ACESSO NÃO ATUALIZADO: {entity.Name}");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorsLogger.LogError(string.IsNullOrEmpty(mikrotikService.Error) ? ex.Message : mikrotikService.Error);
                        ErrorsLogger.Log($"*ACESSO NÃO ATUALIZADO: {entity.Name}");
                        return;
                    }
                }
                // Reached when there is no router service, when the router update succeeded, or
                // when no user exists and no error was reported.
                _accessRepository.Update(access);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failed update never stops the
                // remaining guests in ProcessIntegration.
                ErrorsLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Reconciliação dos acessos contra a base de hóspedes do PMS. A consulta do PMS ocorre aqui,
        /// ANTES de qualquer ciclo de conexão do MikroTik. Erro de consulta aborta o job sem entrar no
        /// ciclo MT e sem fechar acesso nenhum — "erro ≠ lista vazia".
        /// </summary>
        public bool SynchronizeWithPms(Func<IEnumerable<IntegrationBaseEntity>> fetchGuests, string pmsName)
        {
            List<IntegrationBaseEntity> pmsGuests;

            try
            {
                // ToList forces a lazy query to run inside the try, so PMS errors raised during
                // enumeration are caught here rather than later.
                pmsGuests = fetchGuests()?.ToList();
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError(
                    "INTEGRAÇÃO",
                    $"Consulta de hóspedes ao PMS {pmsName} falhou; reconciliação abortada sem fechar acessos.",
                    ex);
                return false;
            }

            if (pmsGuests == null)
            {
                ErrorsLogger.LogError(
                    "INTEGRAÇÃO",
                    $"Consulta de hóspedes ao PMS {pmsName} não retornou resultado; reconciliação abortada sem fechar acessos.");
                return false;
            }

            // The result of the reconciliation is returned as is.
            return ProcessIntegration(pmsGuests);
        }

        public bool ProcessIntegration(List<IntegrationBaseEntity> pmsGuests)
        {
            // Guards direct callers: a null list aborts, whereas an empty list is a valid input
            // that would close every current access.
            if (pmsGuests == null)
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "Lista de hóspedes do PMS ausente; reconciliação abortada sem fechar acessos.");
                return false;
            }

            // A escolha do executor é por ambiente (IntegratorModePolicy), não por code-path.
            bool useMikrotik = IntegratorModePolicy.RunsMikrotik(ApplicationBootStrapper.IntegratorMode);
            // The factory is called only in a MikroTik mode; otherwise the service stays null, and
            // the update and delete steps work on the repository alone.
            IMikrotikService mikrotikService = useMikrotik ? _mikrotikFactory() : null;

            try
            {
                if (useMikrotik)
                {
                    mikrotikService.Initialize();
                }

                // Accesses without AdditionalInformation cannot be matched to a reservation, so
                // they are ignored and never closed by this cycle.
                var currentAccesses = _accessRepository.GetCurrentAccesses()
                    .Where(x => x.AdditionalInformation != null);

                // Guests whose IdReservation and IdGuest pair has no current access. Two guests on
                // the same reservation with different IdGuest values get separate accesses.
                var newAccesses =
                        pmsGuests.Where(x => !currentAccesses.Any(h => h.AdditionalInformation != null
                            &&  h.AdditionalInformation.IdReservation == x.IdReservation && h.AdditionalInformation.IdGuest == x.IdGuest))
                            .ToList();

                // Guests that already have a matching access; each is checked below for real
                // changes.
                var updatedAccesses =
                        pmsGuests.Where(g => currentAccesses.Any(ca => ca.AdditionalInformation != null && ca.AdditionalInformation.IdReservation == g.IdReservation && ca.AdditionalInformation.IdGuest == g.IdGuest))
                                .ToList();

                // Current accesses whose pair is absent from the PMS list. These are treated as
                // check-outs.
                var deletedAccesses =
                        currentAccesses.Where(currentAccess => !pmsGuests.Any(guest => currentAccess.AdditionalInformation != null && guest.IdReservation == currentAccess.AdditionalInformation.IdReservation
                                                                                    && guest.IdGuest == currentAccess.AdditionalInformation.IdGuest))
                                    .ToList();

                newAccesses.ForEach(guest =>
                {
                    // CHECKIN is logged only when AddAccess actually stored the access.
                    if (AddAccess(guest))
                    {
                        LogLine("CHECKIN", $"IdReserva: {guest.IdReservation} - Apartamento: {guest.Apartment} - Nome: {guest.Name} - Sobrenome: {guest.Surname} - Email: {guest.Email}");
                    }
                });

                updatedAccesses.ForEach(guest =>
                {
                    Access access = currentAccesses.FirstOrDefault(x => x.AdditionalInformation != null
                                    && x.AdditionalInformation.IdReservation == guest.IdReservation
                                    && x.AdditionalInformation.IdGuest == guest.IdGuest);

                    // Guards against an access that no longer matches.
                    if (access == null)
                    {
                        return;
                    }

                    // Email differences ignore case, and a blank PMS email never counts as a
                    // change.
                    bool emailDiverge = !string.IsNullOrEmpty(guest.Email) && !string.Equals(guest.Email, access.Email, StringComparison.OrdinalIgnoreCase);

                    // The update is skipped when the apartment parses to the stored number, the
                    // trimmed lowercase name matches, and the email does not differ.
                    if (int.TryParse(guest.Apartment, out int apartment) && apartment == access.Apartment && guest.FullName?.Trim().ToLower() == access.GuestName.ToLower() && !emailDiverge)
                    {
                        return;
                    }

                    UpdateAccess(guest, access, mikrotikService);
                    LogLine("ALTERAÇÃO", $"IdReserva: {guest.IdReservation} - Apartamento: {guest.Apartment} - Nome: {guest.Name} - Sobrenome: {guest.Surname} - Email: {guest.Email}");
                });

                // Departed guests are closed in the repository. In MikroTik mode, this happens
                // only after the router user is gone.
                deletedAccesses.ForEach(access =>
                {
                    // executor por ambiente — sem MK em OPEN/SIMULATE
                    if (useMikrotik)
                    {
                        DeleteAccess(access, mikrotikService);

                        // Não removido do MikroTik: o acesso segue aberto e a remoção é tentada no próximo ciclo
                        if (access.Status != Status.Closed)
                        {
                            // The access stays open, so it appears again in deletedAccesses on the
                            // next cycle and removal is retried.
                            return;
                        }
                    }

                    // Closing by Id is reached directly in modes without MikroTik.
                    _accessRepository.Close(access.Id);

                    LogLine("CHECKOUT", $"IdReserva: {access.IntegrationAdditionalInformation} - Apartamento: {access.Apartment} - NomeHospede: {access.GuestName} - Email: {access.Email}");
                });

                return true;
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining steps and returns false. Changes already
                // stored earlier in the cycle remain in place.
                ErrorsLogger.LogError(ex);
                return false;
            }
            finally
            {
                // Finaliza o ciclo do MK, só se aberto
                if (mikrotikService != null && mikrotikService.IsConnected())
                {
                    mikrotikService.Finalize();
                }
            }
        }

        public bool SendBilling(int id, string line)
        {
            // Billing is not supported by this integrator.
            throw new NotSupportedException();
        }

        public event Action<int> BilledWithSuccess;
        public event Action<int> BilledWithError;

        /// <summary>
        /// Throws NotSupportedException unless a derived class overrides it.
        /// </summary>
        public virtual void Initialize()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Trims the value, then returns its first space-separated word in lowercase, so " Ana
        /// Maria" gives "ana".
        /// </summary>
        private string _extractFirstName(string firstName)
        {
            firstName = firstName.Trim();
            return firstName.Split(' ')[0].ToLower();
        }

        /// <summary>
        /// Trims the value, then returns its last space-separated word in lowercase, so "Maria
        /// Souza" gives "souza".
        /// </summary>
        private string _extractLastName(string lastName)
        {
            lastName = lastName.Trim();
            var lastNameSplit = lastName.Split(' ');
            return lastNameSplit[lastNameSplit.Length - 1].ToLower();
        }
    }
}
