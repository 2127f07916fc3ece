using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PelneZo.Models;
using PelneZoHost;
using Xunit;

// Xamarin.Forms state and NTP_SERVER are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelneZo.Tests
{
	/// <summary>
	/// The app as the stand-in phone starts it, driven by the host's commands.
	/// </summary>
	public class AppTests
	{
		/// <summary>
		/// Deleting preferences.json first stops a new Phone from restoring what an earlier test
		/// saved on sleep.
		/// </summary>
		private static Phone NewPhone()
		{
			File.Delete("preferences.json");
			return new Phone();
		}

		private static string[] Screen(Phone phone) => phone.Show().Split('\n');

		[Fact]
		public void StartStopAndClear()
		{
			var phone = NewPhone();
			var data = phone.Page.Data;

			phone.Run("press Start");
			Assert.True(Data.ValidateGunCode(data.Starts.Single().GunCode));
			Assert.Contains("button Clear (disabled)", Screen(phone));
			phone.Run("wait 300");
			// The pattern accepts 0.10 to 0.90 rather than exactly 0.30, so the loop's timer slack
			// around the 300 ms wait doesn't fail the test.
			Assert.Contains(Screen(phone), line => Regex.IsMatch(line, @"^label 0\.[1-9]0$"));

			phone.Run("press Stop");
			phone.Run("wait 200");
			// The 200 ms wait lets the stop settle before the reading; the further 300 ms must
			// then leave it unchanged.
			var stopped = data.TimerString;
			phone.Run("wait 300");
			Assert.Equal(stopped, data.TimerString);
			Assert.Contains("button Clear", Screen(phone));

			phone.Run("press Clear");
			Assert.Contains("alert Warning: Do you want to clear all results? [Yes/No]", Screen(phone));
			phone.Run("No");
			Assert.Single(data.Starts);
			phone.Run("press Clear");
			phone.Run("Yes");
			Assert.Empty(data.Starts);
			Assert.Null(data.TimerString);
		}

		[Fact]
		public async Task SlowFinalSyncIsNotUsed()
		{
			// Every answer takes 300 ms, over the 200 ms cap of the final sync on Start.
			await NetworkSyncTests.WithSlowServer(() =>
			{
				var phone = NewPhone();
				// The constructor's sync has to succeed here, so the 300 ms delay alone is what
				// makes Start's final sync miss its cap.
				Assert.True(phone.Page.Data.TimeSynced);
				phone.Run("switch 2 on");
				phone.Run("press Start");
				Assert.EndsWith(" !", phone.Page.Data.Status);
				return Task.CompletedTask;
			});
		}

		[Fact]
		public void TappedRowPastesAsKnownCode()
		{
			var phone = NewPhone();
			phone.Run("press Start");
			phone.Run("wait 50");
			phone.Run("press Start");
			// Starts[1] is the second start, shown as row 2, which is what "tap 2" picks.
			var code = phone.Page.Data.Starts[1].GunCode;

			phone.Run("tap 2");
			Assert.Equal($"GunCode {code} copied", phone.Page.Data.Status);
			phone.Run("press GCPaste");
			var screen = Screen(phone);
			Assert.Contains($"editor {code}", screen);
			// Pasting a row's own code as the known code gives that row a result of 0.00.
			Assert.Contains(screen, line => line.StartsWith("row 2: ") && line.EndsWith($" | {code} | 0.00"));

			// Adding 1 always breaks the check, even with carries: 556861 + 1 = 556862 has digit
			// sum 32, not one ending in 1.
			phone.Run("type " + (code + 1));
			Assert.Equal("Bad GunCode checksum", phone.Page.Data.Status);
		}

		[Fact]
		public async Task SyncByGps()
		{
			// The network refuses, so only the GPS can give a time.
			await NetworkSyncTests.WithServer("127.0.0.3", () =>
			{
				var phone = NewPhone();
				// The sync on start already failed against the refusing address.
				Assert.StartsWith("Sync exception", phone.Page.Data.Status);

				phone.Run("switch 1 on");
				phone.Run("press Sync");
				// Same status shape as a network sync: delta after Δ, latency after L, then a
				// number.
				Assert.Matches(@" Δ-?\d+ L\d+ \d+$", phone.Page.Data.Status);
				Assert.True(phone.Page.Data.TimeSynced);
				return Task.CompletedTask;
			});
		}

		[Fact]
		public void SleepSavesAndRestartRestores()
		{
			var phone = NewPhone();
			phone.Run("switch 1 on");
			phone.Run("switch 2 on");
			phone.Run("press Start");
			var code = phone.Page.Data.Starts[0].GunCode;
			phone.Run("type " + code);
			phone.Run("sleep");

			// No delete here, so this Phone reads the preferences.json written by "sleep".
			var restarted = new Phone();
			var screen = Screen(restarted);
			Assert.Contains($"editor {code}", screen);
			Assert.Contains("switch 1 on", screen);
			Assert.Contains("switch 2 on", screen);
			Assert.Contains(screen, line => line.StartsWith("row 1: ") && line.EndsWith($" | {code} | 0.00"));
			Assert.True(restarted.Page.Data.TimerRunning);
			var relaunched = restarted.Page.Data.TimerString;
			restarted.Run("wait 300");
			// A timer that is still running after the restart must change over 300 ms.
			Assert.NotEqual(relaunched, restarted.Page.Data.TimerString);

			restarted.Run("press Stop");
			restarted.Run("sleep");
			restarted.Run("resume");
			// A stopped timer stays stopped across sleep and resume.
			Assert.False(restarted.Page.Data.TimerRunning);
		}
	}
}
