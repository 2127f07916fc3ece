// Stand-in for Xamarin.Essentials.Clipboard: one text held by the process.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public static class Clipboard
	{
		private static string _text;

		public static Task<string> GetTextAsync() => Task.FromResult(_text);

		public static Task SetTextAsync(string text)
		{
			_text = text;
			return Task.CompletedTask;
		}
	}
}
