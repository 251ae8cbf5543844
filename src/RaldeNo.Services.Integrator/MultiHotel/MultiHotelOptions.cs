/*
 * Holds the parallelism and timing settings for multi-hotel mode and builds them from the shared
 * interval values, with an optional end-to-end override.
 */
using System;
using RaldeNo.Services.Integrator.Services;

namespace RaldeNo.Services.Integrator.MultiHotel
{
	public sealed class MultiHotelOptions
	{
		public const int DefaultMaxParallelHotels = 4;

		public int MaxParallelHotels { get; set; }
		public TimeSpan StaggerStep { get; set; }
		public TimeSpan RetryInterval { get; set; }
		public TimeSpan ReconcileInterval { get; set; }
		public TimeSpan StatusInterval { get; set; }
		public TimeSpan AccountStatementInterval { get; set; }
		public TimeSpan ReservationImportInterval { get; set; }
		public TimeSpan GuestExportInterval { get; set; }

		/// <summary>
		/// With an end-to-end override, every interval built through the helper uses that single
		/// value, and the stagger step drops from 3 s to 1 s. StatusInterval is never overridden.
		/// Without an override, the retry interval is 5 * 60 * 1000 ms, which is five minutes.
		/// </summary>
		public static MultiHotelOptions FromEnvironment(int maxParallelHotels)
		{
			var e2eOverride = IntegratorIntervals.MultiHotelE2EOverrideMs();
			Func<int, TimeSpan> interval = fallbackMs => TimeSpan.FromMilliseconds(e2eOverride ?? fallbackMs);
			return new MultiHotelOptions
			{
				MaxParallelHotels = maxParallelHotels > 0 ? maxParallelHotels : DefaultMaxParallelHotels,
				StaggerStep = TimeSpan.FromSeconds(e2eOverride.HasValue ? 1 : 3),
				RetryInterval = interval(5 * 60 * 1000),
				ReconcileInterval = interval(IntegratorIntervals.ReconcileMs()),
				StatusInterval = TimeSpan.FromMilliseconds(IntegratorIntervals.StatusMs),
				AccountStatementInterval = interval(IntegratorIntervals.AccountStatementMs),
				ReservationImportInterval = interval(IntegratorIntervals.ReservationImportMs),
				GuestExportInterval = interval(IntegratorIntervals.GuestExportMs())
			};
		}
	}
}
