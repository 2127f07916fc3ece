// Stand-in for the phone's main thread: one thread running posted work in order, with its own
// SynchronizationContext, so the app's awaits and timer ticks come back to it. It counts the app's
// async void handlers that are still running, so the host can wait until they are done.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PelneZoHost
{
	public class MainLoop : SynchronizationContext
	{
		private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		private readonly Thread _thread;
		private int _operations;

		public MainLoop()
		{
			_thread = new Thread(() =>
			{
				SetSynchronizationContext(this);
				foreach (var action in _queue.GetConsumingEnumerable())
				{
					action();
				}
			}) { IsBackground = true };
			_thread.Start();
		}

		public bool IsCurrent => Thread.CurrentThread == _thread;

		public bool Busy => Volatile.Read(ref _operations) > 0;

		public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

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
