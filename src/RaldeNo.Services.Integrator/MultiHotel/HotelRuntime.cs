using System;
using System.Collections.Generic;
using System.Threading;
using RaldeNo.Integration.Service.Integration.Controllers;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Extractors;
using RaldeNo.Services.Integrator.Services;

namespace RaldeNo.Services.Integrator.MultiHotel
{
	/// <summary>
	/// Rotinas de um hotel no modo multi-hotel: a sincronização de acessos do CM e as rotinas de
	/// HotelPmsJobs, cada uma num PeriodicJob com a credencial, os repositórios e o checkpoint do hotel.
	/// </summary>
	public sealed class HotelRuntime : IHotelRuntime
	{
		private readonly List<PeriodicJob> _jobs = new List<PeriodicJob>();
		private readonly InternalApiCredential _credential;
		private readonly int _index;
		private readonly SemaphoreSlim _gate;
		private readonly MultiHotelOptions _options;
		private readonly string _version;

		private HotelRuntime(InternalApiCredential credential, Company company, int index, SemaphoreSlim gate,
			MultiHotelOptions options, string version)
		{
			_credential = credential;
			Company = company;
			_index = index;
			_gate = gate;
			_options = options;
			_version = version;
		}

		public Company Company { get; private set; }

		public static IHotelRuntime Create(InternalApiCredential credential, Company company, int index,
			SemaphoreSlim gate, MultiHotelOptions options, string version)
		{
			return new HotelRuntime(credential, company, index, gate, options, version);
		}

		public static string ScopeOf(int companyId)
		{
			return "Empresa " + companyId;
		}

		/// <summary>
		/// Validation runs before any job is built, so a rejected company throws and starts
		/// nothing.
		/// </summary>
		public void Start()
		{
			var rejection = MultiHotelCompanyValidator.Validate(Company);
			if (rejection != null)
			{
				throw new InvalidOperationException(rejection);
			}

			// Each hotel gets its own repositories and a checkpoint file keyed by company id, so
			// hotels never share sync state.
			var controller = new CmController(Company, new AccessRepository(_credential));
			var jobs = new HotelPmsJobs(
				Company,
				_credential,
				IntegratorMode.PmsOnly,
				new CompanyRepository(_credential),
				new AccountStatementRepository(_credential),
				new FilePmsSyncCheckpoint(PmsSyncState.PathForCompany(Company.Id)),
				_version);

			Add("sincronização de acessos", _options.ReconcileInterval, () => controller.Synchronize());
			Add("status", _options.StatusInterval, jobs.PublishStatus);
			Add("extrato de contas", _options.AccountStatementInterval, jobs.UpdateAccountStatement);
			Add("import de reservas", _options.ReservationImportInterval, jobs.ImportReservations);
			Add("export de hóspedes", _options.GuestExportInterval, jobs.ExportGuests);
			// All jobs share the same gate, which bounds how many run at once across every hotel.
			_jobs.ForEach(job => job.Start());
		}

		private void Add(string name, TimeSpan interval, Action action)
		{
			// Offsets every job of this hotel by step times index, e.g. a 3 s step and index 2
			// give a 6 s first delay; index 0 starts at once.
			var delay = TimeSpan.FromTicks(_options.StaggerStep.Ticks * _index);
			_jobs.Add(new PeriodicJob(ScopeOf(Company.Id), name, delay, interval, action, _gate));
		}

		public void Dispose()
		{
			_jobs.ForEach(job => job.Dispose());
			_jobs.Clear();
		}
	}

	/// <summary>
	/// Regras que um hotel precisa cumprir para rodar no modo multi-hotel (CM Oracle).
	/// </summary>
	public static class MultiHotelCompanyValidator
	{
		/// <summary>
		/// Returns null when the company may run, otherwise the reason it is rejected.
		/// </summary>
		public static string Validate(Company company)
		{
			var configuration = company.IntegrationConfiguration;
			if (configuration == null || configuration.Pms != IntegrationPms.TotvsCmOracle)
			{
				return "a empresa " + company.Id + " não é TOTVS CM Oracle";
			}
			if (string.IsNullOrWhiteSpace(configuration.ConnectionString))
			{
				return "a empresa " + company.Id + " não tem string de conexão do Oracle";
			}
			// CmHotelId must be present and at least 1.
			if (!configuration.CmHotelId.HasValue || configuration.CmHotelId.Value < 1)
			{
				return "a empresa " + company.Id + " não tem CmHotelId";
			}
			return null;
		}

		/// <summary>
		/// Ids das empresas carregadas cujo CmHotelId, no mesmo Oracle, já é de outra empresa
		/// (aceita antes, ou carregada antes na mesma lista).
		/// </summary>
		public static ISet<int> FindConflicts(IEnumerable<Company> accepted, IEnumerable<Company> loaded)
		{
			var taken = new Dictionary<string, int>();
			foreach (var company in accepted)
			{
				taken[KeyOf(company)] = company.Id;
			}

			var conflicts = new HashSet<int>();
			foreach (var company in loaded)
			{
				var key = KeyOf(company);
				int owner;
				if (taken.TryGetValue(key, out owner) && owner != company.Id)
				{
					conflicts.Add(company.Id);
					continue;
				}
				taken[key] = company.Id;
			}
			return conflicts;
		}

		private static string KeyOf(Company company)
		{
			// The key pairs the Oracle connection identity with CmHotelId, so the same hotel id on
			// two different databases does not clash.
			return CmOracleConnectionIdentity.From(company.IntegrationConfiguration.ConnectionString)
				+ "#" + company.IntegrationConfiguration.CmHotelId;
		}
	}
}
