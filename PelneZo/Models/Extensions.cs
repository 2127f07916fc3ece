using System;
using System.Threading;

namespace PelneZo.Models
{
	public static class Extensions
	{
		// Over wraps a IDispose with detection of no completion within a timespan
		public static IDisposable CreateTimeoutScope(this IDisposable disposable, TimeSpan timeSpan)
		{
			var cts = new CancellationTokenSource(timeSpan);
			// If the scope isn't closed within timeSpan, the wrapped object is disposed early.
			// Closing afterwards disposes it again, so it must tolerate repeated Dispose.
			var registration = cts.Token.Register(disposable.Dispose);
			return new DisposableScope(() =>
			{
				// Unregister first so the timeout can't fire while the scope is closing.
				registration.Dispose();
				cts.Dispose();
				disposable.Dispose();
			});
		}

		// Nested class to take an action to use as a Dispose
		public sealed class DisposableScope : IDisposable
		{
			private readonly Action _closeScopeAction;

			public DisposableScope(Action closeScopeAction)
			{
				_closeScopeAction = closeScopeAction;
			}

			public void Dispose() => _closeScopeAction();
		}
	}
}
