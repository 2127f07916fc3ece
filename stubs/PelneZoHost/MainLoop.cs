// Stand-in for the phone's main thread: one thread running posted work in order, with its own
// SynchronizationContext, so the app's awaits and timer ticks come back to it. Timers are kept by
// the loop itself. It counts the app's async void handlers that are still running, so the host can
// wait until they are done.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PelneZoHost
{
	public class MainLoop : SynchronizationContext
	{
		private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		// Touched on the loop thread only.
		private readonly List<KeyValuePair<DateTime, Action>> _timers = new List<KeyValuePair<DateTime, Action>>();
		private readonly Thread _thread;
		private int _operations;

		public MainLoop()
		{
			_thread = new Thread(Run) { IsBackground = true };
			_thread.Start();
		}

		private void Run()
		{
			SetSynchronizationContext(this);
			while (true)
			{
				var wait = Timeout.InfiniteTimeSpan;
				if (_timers.Count > 0)
				{
					var left = _timers.Min(t => t.Key) - DateTime.UtcNow;
					wait = left < TimeSpan.Zero ? TimeSpan.Zero : left;
				}
				if (_queue.TryTake(out var action, wait))
				{
					action();
				}
				foreach (var timer in _timers.Where(t => t.Key <= DateTime.UtcNow).ToList())
				{
					_timers.Remove(timer);
					timer.Value();
				}
			}
		}

		public bool IsCurrent => Thread.CurrentThread == _thread;

		public bool Busy => Volatile.Read(ref _operations) > 0;

		public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

		/// <summary>
		/// Runs the action on the loop once the delay has passed.
		/// </summary>
		public void PostAfter(TimeSpan delay, Action action)
		{
			var due = DateTime.UtcNow + delay;
			_queue.Add(() => _timers.Add(new KeyValuePair<DateTime, Action>(due, action)));
		}

		public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

		public override SynchronizationContext CreateCopy() => this;

		public override void OperationStarted() => Interlocked.Increment(ref _operations);

		public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

		/// <summary>
		/// Runs the action on the loop and waits for it.
		/// </summary>
		public void Invoke(Action action)
		{
			if (IsCurrent)
			{
				action();
				return;
			}

			using (var done = new ManualResetEventSlim())
			{
				Exception error = null;
				_queue.Add(() =>
				{
					try { action(); }
					catch (Exception ex) { error = ex; }
					finally { done.Set(); }
				});
				done.Wait();
				if (error != null)
				{
					throw error;
				}
			}
		}
	}
}
