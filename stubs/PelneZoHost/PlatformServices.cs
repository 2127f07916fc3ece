// Stand-in for the Xamarin.Forms platform of the phone: no renderer, only the services the app
// calls. The main thread is the MainLoop; named font sizes are plain numbers; the platform is
// Android, as the phone's head.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PelneZoHost
{
	public class PlatformServices : IPlatformServices
	{
		private readonly MainLoop _loop;

		public PlatformServices(MainLoop loop)
		{
			_loop = loop;
		}

		public bool IsInvokeRequired => !_loop.IsCurrent;

		public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

		public void BeginInvokeOnMainThread(Action action) => _loop.Post(_ => action(), null);

		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size)
			{
				case NamedSize.Micro: return 10;
				case NamedSize.Small: return 12;
				case NamedSize.Medium: return 16;
				case NamedSize.Large: return 20;
				default: return 14;
			}
		}

		/// <summary>
		/// Calls back on the main loop after each interval for as long as the callback returns true.
		/// </summary>
		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			_loop.PostAfter(interval, () =>
			{
				if (callback())
				{
					StartTimer(interval, callback);
				}
			});
		}

		public string RuntimePlatform => Device.Android;

		public Ticker CreateTicker() => throw new NotSupportedException();

		public string GetHash(string input) => throw new NotSupportedException();

		public string GetMD5Hash(string input) => throw new NotSupportedException();

		public Color GetNamedColor(string name) => throw new NotSupportedException();

		public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

		public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

		public void OpenUriAction(Uri uri) => throw new NotSupportedException();

		public void QuitApplication() => throw new NotSupportedException();

		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
			throw new NotSupportedException();
	}

	public class SystemResources : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources() => new ResourceDictionary();
	}
}
