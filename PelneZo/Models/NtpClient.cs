using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PelneZo.Models
{
	/// <summary>
	/// SNTP client, the network counterpart of GpsTime. The server is named by the NTP_SERVER
	/// environment variable, else pool.ntp.org.
	/// </summary>
	class NtpClient
	{
		private const int NtpPort = 123;
		private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(3);
		private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static async Task GetNetworkTimeAsync(TimeResult timeResult)
		{
			var server = Environment.GetEnvironmentVariable("NTP_SERVER");
			if (string.IsNullOrEmpty(server))
			{
				server = "pool.ntp.org";
			}

			// LI 0, version 3, mode 3 (client)
			var request = new byte[48];
			request[0] = 0x1B;

			var client = new UdpClient();
			// Disposing the client on time-out ends the pending receive.
			using (client.CreateTimeoutScope(AnswerTimeout))
			{
				client.Connect(server, NtpPort);

				var sentSW = timeResult.Stopwatch.ElapsedMilliseconds;
				var sentUtc = DateTime.UtcNow;
				await client.SendAsync(request, request.Length);

				UdpReceiveResult answer;
				try
				{
					answer = await client.ReceiveAsync();
				}
				catch (Exception ex) when (ex is ObjectDisposedException
					|| (ex as SocketException)?.SocketErrorCode == SocketError.OperationAborted)
				{
					// Timed out: timeResult is left untouched.
					return;
				}

				var receivedUtc = DateTime.UtcNow;
				var serverReceived = ReadTimestampMS(answer.Buffer, 32);
				var serverSent = ReadTimestampMS(answer.Buffer, 40);
				var deviceSent = (sentUtc - NtpEpoch).Ticks / TimeSpan.TicksPerMillisecond;
				var deviceReceived = (receivedUtc - NtpEpoch).Ticks / TimeSpan.TicksPerMillisecond;

				timeResult.Latency = timeResult.Stopwatch.ElapsedMilliseconds - sentSW;
				timeResult.LocalTime = receivedUtc.ToLocalTime();
				// Server minus device, in ms.
				timeResult.Delta = ((serverReceived - deviceSent) + (serverSent - deviceReceived)) / 2;
			}
		}

		// NTP timestamp: seconds since 1900 and a 32 bit fraction, big-endian, as ms.
		private static long ReadTimestampMS(byte[] buffer, int offset)
		{
			ulong seconds = 0;
			ulong fraction = 0;
			for (var i = 0; i < 4; i++)
			{
				seconds = (seconds << 8) | buffer[offset + i];
				fraction = (fraction << 8) | buffer[offset + 4 + i];
			}

			return (long)(seconds * 1000 + (fraction * 1000 >> 32));
		}
	}
}
