using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Android.Widget;
using Xunit;

namespace brateZa.Tests
{
	public class ConnectTests
	{
		/// <summary>
		/// Binds the sender to the given address, so the phone sees the datagram come from it, and
		/// list items show that address in parentheses.
		/// </summary>
		static void Answer(string datagram, string from)
		{
			using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
			{
				var bytes = Encoding.UTF8.GetBytes(datagram);
				udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 11021));
			}
		}

		[Fact]
		public void RefreshListsEachPanelOfRevEOrLaterOnce()
		{
			using (var panels = new Panels("{ Serial: 'P1003', Version: 'revd', Address: '127.0.0.3', Users: [], Areas: [], Zones: [] }"))
			using (var phone = new Phone())
			{
				var list = phone.Host.Find<ListView>(Resource.Id.keypadList);
				phone.Host.Tap("Refresh");
				// P1003 announces version revd, and the later count of 3 items leaves it out, as
				// the rev E or later rule in the test's name expects.
				Assert.True(phone.Shows("item \"P1001 (127.0.0.1)\"") && phone.Shows("item \"P1002 (127.0.0.2)\""));

				// P1001-revf repeats a listed panel and must not add a row, P2000-REVZ is new with
				// an upper-case version, P2001 has no version and hello is no answer, so 2 real
				// panels plus P2000 make 3.
				Answer("seldafen:P1001-revf", "127.0.0.1");
				Answer("seldafen:P2000-REVZ", "127.0.0.5");
				Answer("seldafen:P2001", "127.0.0.6");
				Answer("hello", "127.0.0.7");
				Assert.True(phone.Shows("item \"P2000 (127.0.0.5)\""));
				Assert.Equal(3, phone.Host.Run(() => list.Adapter.Count));

				phone.Host.Tap("Refresh");
				Assert.True(phone.Host.WaitFor(() => panels.Count("<- ?") == 2));
				Assert.True(phone.Shows("item \"P1002 (127.0.0.2)\""));
				// This gives late answers time to arrive. Afterwards only the two real panels
				// remain: the forged P2000 is not sent again, and P1003, announced once per
				// question, is still never listed.
				Thread.Sleep(300);
				Assert.Equal(2, phone.Host.Run(() => list.Adapter.Count));
				Assert.Contains("item \"P1001 (127.0.0.1)\"", phone.Look);
				Assert.Equal(2, panels.Count("-> seldafen:P1003-revd"));
			}
		}

		[Fact]
		public void ConnectingSendsTheCipherThenValidateAndAnAllowedPhoneSeesTheAreas()
		{
			using (var panels = new Panels())
			using (var phone = new Phone())
			{
				phone.Connect("P1001 (127.0.0.1)");
				Assert.Contains("toast: Connecting to P1001", phone.Host.Output);

				Assert.True(phone.Shows("dialog \"Validate this phone\""));
				// While validation is pending, the phone has already moved to Zones; the cancel
				// test later expects "[Setup] Zones".
				Assert.StartsWith("pages: Setup [Zones]", phone.Look);
				Assert.Equal(1, panels.Count("<- Cipher (AES key and IV set)"));
				// These lines come from Connection.Receive, which logs each decrypted packet after
				// the Cipher as its type and JSON.
				Assert.Equal(1, panels.Count("<- Validate {\"DeviceId\":\"phone-1\","));
				Assert.Contains("\"Version\":\"1.0\"", panels.StandIn.Log.Find(line => line.Contains("<- Validate")));
				Assert.Contains("Enter this code at the panel", phone.Look);
				var code = phone.Host.Run(() => phone.Host.Find<TextView>(Resource.Id.temporaryCode).Text);
				// Five digits with a first digit from 1 to 9, such as 40213.
				Assert.Matches("^[1-9][0-9]{4}$", code);
				Assert.Contains("\"TemporaryCode\":\"" + code + "\"", panels.StandIn.Log.Find(line => line.Contains("<- Validate")));

				// With no serial, PanelStandIn.Command offers the code to each panel in turn. The
				// panel whose OnValidate stored it as pending adds phone-1 to its allow file.
				panels.Command("allow " + code);
				phone.Host.Tap("OK");
				Assert.True(phone.Shows("Button \"House\""));
				Assert.True(phone.Shows("Button \"Garage\""));
				Assert.DoesNotContain("dialog", phone.Look);
				Assert.Equal(2, panels.Count("<- Validate"));
				Assert.True(phone.Host.Run(() => phone.Host.Find<TextView>(Resource.Id.stateLabel).Text == "Discovering"));
			}
		}

		[Fact]
		public void APanelGoneWhenTappedIsTriedAgainUntilItAnswers()
		{
			using (var panels = new Panels())
			using (var phone = new Phone())
			{
				phone.Host.Tap("Refresh");
				Assert.True(phone.Shows("item \"P1001 (127.0.0.1)\""));
				panels.Dispose();
				phone.Host.Tap("P1001 (127.0.0.1)");
				Assert.True(phone.Printed("toast: Connecting to P1001"));
				// The panel stays away for 1.5 s before panels.Start. The single Validate
				// afterwards shows the phone reached it and validated only once.
				Thread.Sleep(1500);

				panels.Start();
				Assert.True(phone.Shows("dialog \"Validate this phone\""));
				Assert.Equal(1, panels.Count("<- Validate"));
			}
		}

		[Fact]
		public void CancellingValidationForgetsThePanelAndGoesBackToSetup()
		{
			using (var panels = new Panels())
			using (var phone = new Phone())
			{
				phone.Connect("P1001 (127.0.0.1)");
				Assert.True(phone.Shows("dialog \"Validate this phone\""));

				phone.Host.Tap("Cancel");
				Assert.True(phone.Shows("pages: [Setup] Zones"));
				// AlarmPanel.Drop prints " closed" when a connection ends, so this waits for the
				// phone's connection to go.
				Assert.True(phone.Host.WaitFor(() => panels.Count(" closed") == 1));
				// Then 6.5 s pass to check the phone does not reconnect; a new connection would
				// log a second Cipher.
				Thread.Sleep(6500);
				Assert.Equal(1, panels.Count("<- Cipher"));
				Assert.DoesNotContain("dialog", phone.Look);
			}
		}
	}
}
