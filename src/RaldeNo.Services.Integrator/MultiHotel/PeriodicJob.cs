/*
 * Runs an action repeatedly on a one-shot timer that is re-armed only after each run, so runs
 * never overlap. The interval is measured from the end of one run to the start of the next. Each
 * run first takes a slot from a semaphore that may be shared with other jobs. A reset event lets
 * Dispose wait for a run in progress.
 */
using System;
using System.Threading;
using RaldeNo.Services.Core;

namespace RaldeNo.Services.Integrator.MultiHotel
{
	public sealed class PeriodicJob : IDisposable
	{
		/// <summary>
		/// -1 ms disables the timer's periodic signalling, so each Change arms a single shot.
		/// </summary>
		private static readonly TimeSpan Never = TimeSpan.FromMilliseconds(-1);
		private readonly string _scope;
		private readonly string _name;
		private readonly TimeSpan _initialDelay;
		private readonly TimeSpan _interval;
		private readonly Action _action;
		private readonly SemaphoreSlim _gate;
		private readonly object _sync = new object();
		private readonly ManualResetEvent _idle = new ManualResetEvent(true);
		private Timer _timer;
		private bool _disposed;

		public PeriodicJob(
			string scope,
			string name,
			TimeSpan initialDelay,
			TimeSpan interval,
			Action action,
			SemaphoreSlim gate)
		{
			if (interval <= TimeSpan.Zero)
			{
				throw new ArgumentOutOfRangeException(nameof(interval));
			}

			_scope = scope;
			_name = name;
			// Negative initial delays are clamped to zero.
			_initialDelay = initialDelay < TimeSpan.Zero ? TimeSpan.Zero : initialDelay;
			_interval = interval;
			_action = action ?? throw new ArgumentNullException(nameof(action));
			_gate = gate ?? throw new ArgumentNullException(nameof(gate));
		}

		public string Name { get { return _name; } }
		public TimeSpan Interval { get { return _interval; } }
		public int Executions { get; private set; }

		public void Start()
		{
			lock (_sync)
			{
				if (_disposed || _timer != null)
				{
					return;
				}

				_timer = new Timer(_ => Run(), null, _initialDelay, Never);
			}
		}

		private void Run()
		{
			lock (_sync)
			{
				if (_disposed)
				{
					return;
				}
				// The busy state is set under the same lock that Dispose takes, so a run that
				// passed the disposed check is always seen by Dispose's wait.
				_idle.Reset();
			}

			var acquired = false;
			try
			{
				// Espera liberável: se a rotina for encerrada enquanto aguarda a vez, a execução é descartada.
				while (!(acquired = _gate.Wait(200)))
				{
					if (IsDisposed())
					{
						return;
					}
				}

				// Disposal can happen between taking the slot and this check. The slot is still
				// released in finally.
				if (IsDisposed())
				{
					return;
				}

				using (ErrorsLogger.BeginScope(_scope))
				{
					try
					{
						_action();
					}
					catch (Exception exception)
					{
						ErrorsLogger.LogError("Multi-hotel", "Rotina " + _name + " falhou.", exception);
					}
				}

				// Counts runs that reached the action, including those where it threw.
				Executions++;
			}
			catch (Exception exception)
			{
				try
				{
					ErrorsLogger.LogError("Multi-hotel", "Agendamento da rotina " + _name + " falhou.", exception);
				}
				catch
				{
				}
			}
			finally
			{
				if (acquired)
				{
					_gate.Release();
				}
				// Rescheduling happens after the slot is released, so the next run is timed from
				// this one's end. ScheduleNext does nothing once the job is disposed.
				ScheduleNext();
				_idle.Set();
			}
		}

		private bool IsDisposed()
		{
			lock (_sync)
			{
				return _disposed;
			}
		}

		private void ScheduleNext()
		{
			lock (_sync)
			{
				if (!_disposed && _timer != null)
				{
					_timer.Change(_interval, Never);
				}
			}
		}

		public void Dispose()
		{
			Timer timer;
			lock (_sync)
			{
				if (_disposed)
				{
					return;
				}
				_disposed = true;
				timer = _timer;
				_timer = null;
			}

			timer?.Dispose();
			// Waits up to 30 seconds for an in-flight run. The event is disposed only if that wait
			// succeeds, because a run still in progress will call Set on it.
			if (_idle.WaitOne(TimeSpan.FromSeconds(30)))
			{
				_idle.Dispose();
			}
		}
	}
}
