// Stand-in for the phone: starts the app as its platform would and turns typed commands into
// touches on the page, found in the page's visual tree. The page is read back as text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using PelneZo;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PelneZoHost
{
	public class Phone
	{
		private readonly MainLoop _loop = new MainLoop();
		private AlertArguments _alert;

		public Phone()
		{
			Device.PlatformServices = new PlatformServices(_loop);
			DependencyService.Register<ISystemResourcesProvider, SystemResources>();
			MessagingCenter.Subscribe<Page, AlertArguments>(this, Xamarin.Forms.Page.AlertSignalName, (page, alert) =>
			{
				if (page == Page)
				{
					_alert = alert;
				}
			});

			_loop.Invoke(() =>
			{
				App = new App();
				Page = (MainPage)App.MainPage;
				App.SendStart();
				Page.IsPlatformEnabled = true;
				Page.SendAppearing();
			});
			WaitIdle();
		}

		public App App { get; private set; }

		public MainPage Page { get; private set; }

		/// <summary>
		/// Acts on one command line, or answers the open alert with it, and waits until the app's
		/// handlers are done. Returns false once the app is put away.
		/// </summary>
		public bool Run(string line)
		{
			if (_alert != null)
			{
				var alert = _alert;
				_alert = null;
				_loop.Invoke(() => alert.SetResult(line.Trim().Equals(alert.Accept, StringComparison.OrdinalIgnoreCase)));
				WaitIdle();
				return true;
			}

			var words = line.Trim().Split(new[] { ' ' }, 2);
			var rest = words.Length > 1 ? words[1] : "";
			switch (words[0])
			{
				case "press":
					_loop.Invoke(() =>
					{
						var button = Views<Button>().FirstOrDefault(b => b.Text == rest);
						if (button?.IsEnabled == true)
						{
							button.SendClicked();
						}
					});
					break;
				case "type":
					_loop.Invoke(() => Views<Editor>().First().Text = rest);
					break;
				case "switch":
					var parts = rest.Split(' ');
					_loop.Invoke(() => Views<Switch>().ElementAt(int.Parse(parts[0]) - 1).IsToggled = parts[1] == "on");
					break;
				case "tap":
					_loop.Invoke(() => Views<ListView>().First().NotifyRowTapped(int.Parse(rest) - 1));
					break;
				case "copy":
					Clipboard.SetTextAsync(rest);
					break;
				case "wait":
					Thread.Sleep(int.Parse(rest));
					break;
				case "sleep":
					_loop.Invoke(App.SendSleep);
					break;
				case "resume":
					_loop.Invoke(App.SendResume);
					break;
				case "show":
					break;
				case "quit":
					_loop.Invoke(App.SendSleep);
					return false;
				default:
					Console.WriteLine("unknown command: " + line);
					break;
			}
			WaitIdle();
			return true;
		}

		/// <summary>
		/// The page as text, read from its views, and the open alert.
		/// </summary>
		public string Show()
		{
			var text = new StringBuilder();
			_loop.Invoke(() =>
			{
				var switchNumber = 0;
				foreach (var view in Page.Descendants())
				{
					switch (view)
					{
						case Label label when !string.IsNullOrEmpty(label.Text):
							text.AppendLine("label " + label.Text);
							break;
						case Button button:
							text.AppendLine("button " + button.Text + (button.IsEnabled ? "" : " (disabled)"));
							break;
						case Switch toggle:
							text.AppendLine("switch " + ++switchNumber + (toggle.IsToggled ? " on" : " off"));
							break;
						case Editor editor:
							text.AppendLine("editor " + editor.Text);
							break;
						case ListView list:
							if (list.BackgroundColor != Color.Transparent)
							{
								text.AppendLine("list " + list.BackgroundColor.ToHex());
							}
							var row = 0;
							foreach (var item in (IEnumerable)list.ItemsSource)
							{
								var cell = (ViewCell)list.ItemTemplate.CreateContent();
								cell.BindingContext = item;
								var labels = cell.View.Descendants().OfType<Label>().Select(l => l.Text);
								text.AppendLine("row " + ++row + ": " + string.Join(" | ", labels));
							}
							break;
					}
				}
			});
			if (_alert != null)
			{
				text.AppendLine("alert " + _alert.Title + ": " + _alert.Message + " [" + _alert.Accept + "/" + _alert.Cancel + "]");
			}
			return text.ToString();
		}

		private IEnumerable<T> Views<T>() => Page.Descendants().OfType<T>();

		private void WaitIdle()
		{
			while (_loop.Busy && _alert == null)
			{
				Thread.Sleep(10);
			}
			// Lets what the finished handlers posted run too.
			_loop.Invoke(() => { });
		}
	}
}
