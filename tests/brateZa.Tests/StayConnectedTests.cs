using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace brateZa.Tests
{
	public class StayConnectedTests
	{
		/// <summary>
		/// Allow must come before the tap so the panel accepts P1001. A House button line ending in
		/// a bare newline has no " disabled" suffix, so it means the area is usable and the link is
		/// up.
		/// </summary>
		static void Connect(Panels panels, Phone phone)
		{
			panels.Allow("P1001");
			phone.Connect("P1001 (127.0.0.1)");
			Assert.True(phone.Shows("Button \"House\"\n"));
		}

		[Fact]
		public void AValidatedPhoneBeatsEveryTenSecondsAndReconnectsToItsPanelWhenItComesBack()
		{
			using (var panels = new Panels())
			using (var phone = new Phone())
			{
				Connect(panels, phone);
				var validated = Stopwatch.StartNew();
				// Waits up to 13 s for the first heartbeat; the range below keeps it within 10 s
				// plus or minus 1.5 s of validation.
				Assert.True(phone.Host.WaitFor(() => panels.Count("<- heartbeat") == 1, 13000));
				Assert.InRange(validated.ElapsedMilliseconds, 8500, 11500);

				panels.Dispose();
				Assert.True(phone.Shows("stateLabel \"Disconnected\""));
				Thread.Sleep(2000);
				panels.Start();
				Assert.True(phone.Shows("stateLabel \"Discovering\""));
				Assert.True(phone.Shows("Button \"House\"\n"));
				Assert.Equal(1, panels.Count("<- Validate"));
				// The phone returns to its own panel; no connection reaches P1002.
				Assert.Equal(0, panels.Count("P1002 connection from"));
			}
		}

		[Fact]
		public void PausingClosesTheConnectionAndResumingReconnects()
		{
			using (var panels = new Panels())
			using (var phone = new Phone())
			{
				Connect(panels, phone);
				phone.Host.Pause();
				// Pausing must close the socket. The query count taken after the close must not
				// grow over 6 s, so nothing is polled while paused.
				Assert.True(phone.Host.WaitFor(() => panels.Count(" closed") == 1));
				var asked = panels.Count("<- ?");
				Thread.Sleep(6000);
				Assert.Equal(asked, panels.Count("<- ?"));

				phone.Host.Resume();
				// Resuming validates again, so the panel log holds a second Validate.
				Assert.True(phone.Host.WaitFor(() => panels.Count("<- Validate") == 2));
				Assert.True(phone.Shows("Button \"House\"\n"));
			}
		}

		[Fact]
		public void AfterARestartThePanelValidationUserAndAreasComeBack()
		{
			// Only the phone's data folder is carried into the second launch, so everything
			// checked there comes from saved preferences.
			string data;
			using (var panels = new Panels())
			using (var phone = new Phone())
			{
				Connect(panels, phone);
				data = phone.Data;
				phone.Host.Tap("House");
				phone.Host.Tap("Ben");
				foreach (var key in "5678")
				{
					phone.Host.Tap(key.ToString());
				}
				phone.Host.Tap("Arm");
				Assert.True(phone.Shows("Front door: Armed"));
			}

			using (var panels = new Panels())
			using (var phone = new Phone(data, "none"))
			{
				panels.Allow("P1001");
				Assert.StartsWith("pages: Setup [Zones]", phone.Look);
				Assert.Contains("Button \"House\" disabled", phone.Look);
				Assert.True(phone.Printed("toast: No Wi-Fi or Ethernet network"));
				Thread.Sleep(1000);
				Assert.Equal(0, panels.Count("<- ?"));

				// Switching the variable to wifi is enough for the running app to connect within 8
				// s and be validated again.
				Environment.SetEnvironmentVariable("ANDROID_NETWORK", "wifi");
				Assert.True(phone.Shows("Button \"House\"\n", 8000));
				Assert.Contains("Validated {\"Success\":true}", string.Join("\n", panels.StandIn.Log));
				phone.Host.Tap("House");
				// The user picked before the restart comes back as the chosen one.
				Assert.Contains("item \"Ben\" (chosen)", phone.Look);
				phone.Host.Tap("Cancel");

				// After Recreate the House button is there at once and becomes enabled again once
				// the link is back.
				phone.Host.Recreate();
				Assert.Contains("Button \"House\"", phone.Look);
				Assert.True(phone.Shows("Button \"House\"\n"));

				// Revoking the phone on the panel sends it back to Setup with no dialog left open.
				panels.Command("P1001 revoke");
				Assert.True(phone.Shows("pages: [Setup] Zones"));
				Assert.DoesNotContain("dialog", phone.Look);
			}
		}

		[Fact]
		public void APacketLeftUnacknowledgedForFiveSecondsClosesTheConnection()
		{
			// A bare listener on the port the phone connects to, which accepts but never answers.
			var listener = new TcpListener(IPAddress.Parse("127.0.0.9"), 4353);
			listener.Start();
			using (var phone = new Phone())
			using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.9"), 0)))
			{
				var answer = Encoding.UTF8.GetBytes("seldafen:P9-revf");
				udp.Send(answer, answer.Length, new IPEndPoint(IPAddress.Loopback, 11021));
				Assert.True(phone.Shows("item \"P9 (127.0.0.9)\""));
				phone.Host.Tap("P9 (127.0.0.9)");
				using (var client = listener.AcceptTcpClient())
				{
					var sent = Stopwatch.StartNew();
					var buffer = new byte[4096];
					// Drains whatever the phone sends until it closes the stream; the close must
					// come 4.5 to 7 s after the connection was accepted.
					while (client.GetStream().Read(buffer, 0, buffer.Length) > 0)
					{
					}
					Assert.InRange(sent.ElapsedMilliseconds, 4500, 7000);
				}
				Assert.True(phone.Shows("stateLabel \"Disconnected\""));
			}
			listener.Stop();
		}
	}
}
