using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using PelneZo.Controllers;
using PelneZo.Models;
using Xunit;

namespace PelneZo.Tests
{
	/// <summary>
	/// Needs the local NTP server that NTP_SERVER names (README).
	/// </summary>
	public class NetworkSyncTests
	{
		private readonly Data _data = new Data();
		private readonly Control _control;

		public NetworkSyncTests()
		{
			_control = new Control(_data);
		}

		[Fact]
		public async Task SyncsWithTheNtpServer()
		{
			Assert.True(await _control.SyncTimeAsync());

			Assert.True(_data.TimeSynced);
			Assert.Matches(@" Δ-?\d+ L\d+ \d+$", _data.Status);
			Assert.InRange(_control.TimeResult.Delta, -1000, 1000);
		}

		[Fact]
		public async Task SilentServerKeepsThePreviousResult()
		{
			var previous = _control.TimeResult;
			// Nothing answers on this loopback address: each try waits out its time-out.
			using (new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 123)))
			{
				await WithServer("127.0.0.2", async () => Assert.False(await _control.SyncTimeAsync()));
			}

			Assert.Same(previous, _control.TimeResult);
			Assert.False(_data.TimeSynced);
			Assert.StartsWith("Syncing 2", _data.Status);
		}

		[Fact]
		public async Task RefusedServerEndsInAStatus()
		{
			await WithServer("127.0.0.3", async () => Assert.False(await _control.SyncTimeAsync()));

			Assert.StartsWith("Sync exception", _data.Status);
		}

		/// <summary>
		/// Runs the action against 127.0.0.4, which hands each request on to the server that
		/// NTP_SERVER names and answers 300 ms late.
		/// </summary>
		internal static async Task WithSlowServer(Func<Task> action)
		{
			var server = Environment.GetEnvironmentVariable("NTP_SERVER");
			using (var relay = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.4"), 123)))
			{
				// Ends when the relay is disposed.
				_ = Task.Run(async () =>
				{
					while (true)
					{
						var request = await relay.ReceiveAsync();
						await Task.Delay(300);
						using (var upstream = new UdpClient(server, 123))
						{
							await upstream.SendAsync(request.Buffer, request.Buffer.Length);
							var answer = await upstream.ReceiveAsync();
							await relay.SendAsync(answer.Buffer, answer.Buffer.Length, request.RemoteEndPoint);
						}
					}
				});
				await WithServer("127.0.0.4", action);
			}
		}

		internal static async Task WithServer(string server, Func<Task> action)
		{
			var saved = Environment.GetEnvironmentVariable("NTP_SERVER");
			Environment.SetEnvironmentVariable("NTP_SERVER", server);
			try
			{
				await action();
			}
			finally
			{
				Environment.SetEnvironmentVariable("NTP_SERVER", saved);
			}
		}
	}
}
