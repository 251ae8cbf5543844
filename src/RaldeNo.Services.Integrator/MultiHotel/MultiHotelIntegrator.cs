/*
 * Runs integration for several hotels in one process, with one runtime per company. A retry job
 * periodically loads each hotel whose company is not running yet. It validates the company on its
 * own, then checks it for conflicts against the running companies and the others loaded in the
 * same round, and starts a runtime for each survivor. A hotel that fails any step is tried again
 * in the next round. One lock guards the running map and the disposed flag. Every runtime receives
 * the same semaphore, sized by MaxParallelHotels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Services;

namespace RaldeNo.Services.Integrator.MultiHotel
{
	public sealed class MultiHotelIntegrator : IDisposable
	{
		/// <summary>
		/// index is the hotel's position in the configured list, and gate is the semaphore shared
		/// by every hotel.
		/// </summary>
		public delegate IHotelRuntime RuntimeFactory(
			InternalApiCredential credential,
			Company company,
			int index,
			SemaphoreSlim gate,
			MultiHotelOptions options);

		private readonly IList<InternalApiCredential> _hotels;
		private readonly MultiHotelOptions _options;
		private readonly Func<InternalApiCredential, Company> _loadCompany;
		private readonly RuntimeFactory _createRuntime;
		private readonly SemaphoreSlim _gate;
		private readonly object _sync = new object();
		/// <summary>
		/// Runtimes keyed by company id. A configured hotel whose credential company id is absent
		/// here is treated as pending.
		/// </summary>
		private readonly Dictionary<int, IHotelRuntime> _running = new Dictionary<int, IHotelRuntime>();
		private PeriodicJob _retryJob;
		private bool _disposed;

		public MultiHotelIntegrator(
			IList<InternalApiCredential> hotels,
			MultiHotelOptions options,
			Func<InternalApiCredential, Company> loadCompany,
			RuntimeFactory createRuntime)
		{
			// A null or empty hotel list is rejected. The list is then copied, so later changes to
			// the caller's list do not alter which hotels are retried.
			if (hotels == null || hotels.Count == 0)
			{
				throw new ArgumentException("Informe ao menos um hotel.", nameof(hotels));
			}

			_hotels = hotels.ToList();
			_options = options ?? throw new ArgumentNullException(nameof(options));
			_loadCompany = loadCompany ?? throw new ArgumentNullException(nameof(loadCompany));
			_createRuntime = createRuntime ?? throw new ArgumentNullException(nameof(createRuntime));
			// Initial and maximum counts are equal, so with the default of 4 at most four holders
			// can have the gate at once.
			_gate = new SemaphoreSlim(options.MaxParallelHotels, options.MaxParallelHotels);
		}

		public static MultiHotelIntegrator FromConfiguration(
			IntegratorHotelSettings settings,
			IntegratorMode mode,
			string version)
		{
			if (mode != IntegratorMode.PmsOnly)
			{
				throw new InvalidOperationException("O modo multi-hotel exige [Integrator] Mode=PmsOnly no config.ini.");
			}

			// Configuration errors are logged but not fatal. Startup fails only when no valid
			// hotel remains.
			foreach (var error in settings.Errors)
			{
				ErrorsLogger.LogError("Multi-hotel", error);
			}

			if (settings.Hotels.Count == 0)
			{
				throw new InvalidOperationException("[Integrator.Hotels] não tem nenhum hotel válido; confira o config.ini pelo Configurador.");
			}

			// A missing parallelism setting uses the default of 4, and FromEnvironment also
			// replaces zero or negative values with it.
			var options = MultiHotelOptions.FromEnvironment(settings.MaxParallelHotels ?? MultiHotelOptions.DefaultMaxParallelHotels);
			ErrorsLogger.Log(
				"Modo multi-hotel CM Oracle | Hotéis=" + settings.Hotels.Count
				+ " | Empresas=" + string.Join(",", settings.Hotels.Select(hotel => hotel.CompanyId))
				+ " | Paralelismo=" + options.MaxParallelHotels);

			return new MultiHotelIntegrator(
				settings.Hotels,
				options,
				credential => new CompanyRepository(credential).GetById(credential.CompanyId),
				(credential, company, index, gate, hotelOptions) => HotelRuntime.Create(
					credential,
					company,
					index,
					gate,
					hotelOptions,
					version));
		}

		public IList<int> RunningCompanyIds
		{
			get
			{
				lock (_sync)
				{
					return _running.Keys.OrderBy(id => id).ToList();
				}
			}
		}

		public void Start()
		{
			lock (_sync)
			{
				// Start does nothing when called twice or after Dispose. The retry job starts with
				// zero delay, so the first load happens at once, and it has its own one-slot
				// semaphore instead of the hotels' shared gate.
				if (_disposed || _retryJob != null)
				{
					return;
				}

				_retryJob = new PeriodicJob(
					"Multi-hotel",
					"carga de hotéis pendentes",
					TimeSpan.Zero,
					_options.RetryInterval,
					StartPendingHotels,
					new SemaphoreSlim(1, 1));
				_retryJob.Start();
			}
		}

		public void StartPendingHotels()
		{
			List<InternalApiCredential> pending;
			List<Company> accepted;
			lock (_sync)
			{
				if (_disposed)
				{
					return;
				}
				// Snapshots are taken under the lock so that the slow company loads below run
				// without holding it.
				pending = _hotels.Where(hotel => !_running.ContainsKey(hotel.CompanyId)).ToList();
				accepted = _running.Values.Select(runtime => runtime.Company).ToList();
			}

			if (pending.Count == 0)
			{
				return;
			}

			var loaded = new List<KeyValuePair<InternalApiCredential, Company>>();
			foreach (var credential in pending)
			{
				using (ErrorsLogger.BeginScope(HotelRuntime.ScopeOf(credential.CompanyId)))
				{
					var company = Load(credential);
					if (company == null)
					{
						continue;
					}

					var rejection = MultiHotelCompanyValidator.Validate(company);
					if (rejection != null)
					{
						ErrorsLogger.LogError("Multi-hotel", "Hotel recusado: " + rejection + ".");
						continue;
					}

					loaded.Add(new KeyValuePair<InternalApiCredential, Company>(credential, company));
				}
			}

			// Running companies and this round's loaded ones are passed together. Any id that
			// FindConflicts returns is rejected with a message about a CmHotelId already used by
			// another company.
			var conflicts = MultiHotelCompanyValidator.FindConflicts(accepted, loaded.Select(pair => pair.Value));
			foreach (var pair in loaded)
			{
				using (ErrorsLogger.BeginScope(HotelRuntime.ScopeOf(pair.Key.CompanyId)))
				{
					if (conflicts.Contains(pair.Value.Id))
					{
						ErrorsLogger.LogError(
							"Multi-hotel",
							"Hotel recusado: o CmHotelId "
							+ pair.Value.IntegrationConfiguration.CmHotelId
							+ " já está em outra empresa do mesmo Oracle.");
						continue;
					}

					StartHotel(pair.Key, pair.Value);
				}
			}
		}

		private Company Load(InternalApiCredential credential)
		{
			try
			{
				var company = _loadCompany(credential);
				// Pending hotels are found by credential company id, while runtimes are stored by
				// the company's own id. A mismatch would leave the hotel pending forever, so it is
				// rejected.
				if (company != null && company.Id != credential.CompanyId)
				{
					ErrorsLogger.LogError("Multi-hotel", "Hotel recusado: a Internal API devolveu a empresa " + company.Id + ".");
					return null;
				}
				if (company == null)
				{
					ErrorsLogger.LogError("Multi-hotel", "Hotel recusado: a Internal API não devolveu a empresa.");
				}
				return company;
			}
			catch (Exception exception)
			{
				// Load errors return null, so only this hotel is skipped, and it is tried again in
				// the next round.
				ErrorsLogger.LogError(
					"Multi-hotel",
					"Não foi possível carregar a empresa; nova tentativa em " + _options.RetryInterval.TotalMinutes + " min.",
					exception);
				return null;
			}
		}

		private void StartHotel(InternalApiCredential credential, Company company)
		{
			lock (_sync)
			{
				// Checked again under the lock because Dispose or another round may have run since
				// the snapshot.
				if (_disposed || _running.ContainsKey(company.Id))
				{
					return;
				}

				var index = _hotels.IndexOf(credential);
				IHotelRuntime runtime;
				try
				{
					// If creation or start throws, the hotel is not added, so it stays pending and
					// is retried.
					runtime = _createRuntime(credential, company, index, _gate, _options);
					runtime.Start();
				}
				catch (Exception exception)
				{
					ErrorsLogger.LogError("Multi-hotel", "Não foi possível iniciar as rotinas do hotel.", exception);
					return;
				}

				_running.Add(company.Id, runtime);
				ErrorsLogger.Log(
					"Hotel iniciado | IDHOTEL=" + company.IntegrationConfiguration.CmHotelId
					+ " | Extrato=" + company.EnableAccountStatement
					+ " | Pré-check-in=" + company.PreCheckinModuleEnabled);
			}
		}

		public void Dispose()
		{
			PeriodicJob retryJob;
			List<IHotelRuntime> runtimes;
			lock (_sync)
			{
				if (_disposed)
				{
					return;
				}

				// Runtimes are collected and the map cleared under the lock, but they are disposed
				// outside it so slow shutdowns do not hold the lock.
				_disposed = true;
				retryJob = _retryJob;
				runtimes = _running.Values.ToList();
				_running.Clear();
			}

			// Disposing the retry job waits for an in-flight load round. Any StartHotel call it
			// makes afterwards sees the disposed flag and returns.
			retryJob?.Dispose();
			foreach (var runtime in runtimes)
			{
				// Each runtime is stopped separately, so one failing shutdown does not skip the
				// rest.
				try
				{
					runtime.Dispose();
				}
				catch (Exception exception)
				{
					ErrorsLogger.LogError("Multi-hotel", "Falha ao parar um hotel.", exception);
				}
			}
		}
	}
}
