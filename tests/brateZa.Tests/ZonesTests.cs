/*
 * Tests the Zones page against a panel with two areas and five zones: how each area lists its
 * zones with a colour and blink rate per state, how the keypad dialog enables Arm and Disarm,
 * sends a code and closes, and how delay zones open dialogs and drive tones. Farmer starts that
 * panel with the phone allowed, and Connect waits until the Yard area is enabled. Panel commands
 * change zone states and the tests wait for the screen or the printed output to follow.
 * ArmAndDisarm reads both keypad buttons on the app's thread.
 */
using System.Linq;
using System.Threading;
using Android.Widget;
using Xunit;

namespace brateZa.Tests
{
	public class ZonesTests
	{
		// Area 1 (no name) holds zones 1 and 3, area 2 (Yard) zones 2, 4 and 5; zones 1 and 5 are delay zones.
		const string Farm = @"{ Serial: 'P1004', Version: 'revf', Address: '127.0.0.4',
			Users: [ { UserId: '7', Name: 'Zed', Pin: '1234567890' }, { UserId: '8', Name: 'Amy', Pin: '42' } ],
			Areas: [ { Id: 1, Name: '', ZoneMap: [1, 0, 1] }, { Id: 2, Name: 'Yard', ZoneMap: [0, 1, 0, 1, 1] } ],
			Zones: [ { Name: 'Door', Type: 'AST_Delay', State: 'AZS_Arming' }, { Name: 'Gate', Type: 'AZT_GeneralPurpose', State: 'AZS_Disarmed' },
				{ Name: 'Shed', Type: 'AZT_GeneralPurpose', State: 'AZS_Warning' }, { Name: 'Pond', Type: 'AZT_PIR', State: 'AZS_Cooldown' },
				{ Name: 'Porch', Type: 'AST_Delay', State: 'AZS_Disarmed' } ] }";

		static Panels Farmer()
		{
			// Farm is added to the panels already in the shipped config, and P1004 is allowed
			// before the phone connects.
			var panels = new Panels(Farm);
			panels.Allow("P1004");
			return panels;
		}

		/// <summary>Connects to the farm panel and waits until its zones are known.</summary>
		static void Connect(Phone phone)
		{
			phone.Connect("P1004 (127.0.0.4)");
			Assert.True(phone.Shows("Button \"Yard\"\n"));
		}

		/// <summary>
		/// Returns {Arm enabled, Disarm enabled}; reading through Run keeps the views on the app's
		/// thread.
		/// </summary>
		static bool[] ArmAndDisarm(Phone phone)
		{
			return phone.Host.Run(() => new[] { phone.Host.Find<Button>(Resource.Id.keypad_arm).Enabled, phone.Host.Find<Button>(Resource.Id.keypad_disarm).Enabled });
		}

		[Fact]
		public void AreasShowTheirZonesColouredByStateAndTheLabelFollowsTheConnection()
		{
			using (var panels = Farmer())
			using (var phone = new Phone())
			{
				Connect(phone);
				// Keeps only button and sensor lines and drops their first four characters, the
				// view-number column that TapLine taps by.
				var zones = string.Join("\n", phone.Look.Split('\n').Where(l => l.Contains("Button \"") || l.Contains("SensorView")).Select(l => l.Substring(4).Trim()));
				// The unnamed area 1 is shown as "Unknown" with Door and Shed; Yard lists Gate,
				// Pond and Porch in ZoneMap order. Delay zones (Door, Porch) carry "■". Disarmed
				// is #a4c533 and steady, Arming blinks #ce672e every 200 ms, Warning blinks
				// #c22138 every 200 ms, and Cooldown blinks #ce672e every 1000 ms.
				Assert.Equal(string.Join("\n",
					"Button \"Unknown\"",
					"SensorView \"■\" #ce672e blinking 200ms : Door: Arming",
					"SensorView \"\" #c22138 blinking 200ms : Shed: Warning",
					"Button \"Yard\"",
					"SensorView \"\" #a4c533 : Gate: Disarmed",
					"SensorView \"\" #ce672e blinking 1000ms : Pond: Cooldown",
					"SensorView \"■\" #a4c533 : Porch: Disarmed"), zones);
				// While connected the state label still reads "Discovering".
				Assert.Equal("Discovering", phone.Host.Run(() => phone.Host.Find<TextView>(Resource.Id.stateLabel).Text));

				panels.Command("P1004 zone 1 alarming");
				panels.Command("P1004 zone 2 armed");
				panels.Command("P1004 zone 4 alarmed");
				// Alarming blinks red every 50 ms, Armed is steady red and Alarmed blinks red
				// every 1000 ms.
				Assert.True(phone.Shows("SensorView \"■\" #c22138 blinking 50ms : Door: Alarming"));
				Assert.True(phone.Shows("SensorView \"\" #c22138 : Gate: Armed"));
				Assert.True(phone.Shows("SensorView \"\" #c22138 blinking 1000ms : Pond: Alarmed"));
				var mark = phone.Mark;
				// Tapping a zone shows its state as a toast at the top of the screen.
				phone.TapLine("Pond: Alarmed");
				Assert.True(phone.Printed("toast (top): Alarmed", mark));

				// Without a panel the areas are disabled, and all five zones turn grey #888888
				// with empty text, including the delay marks, and tapping them shows no toast.
				panels.Dispose();
				Assert.True(phone.Shows("stateLabel \"Disconnected\""));
				Assert.Contains("Button \"Yard\" disabled", phone.Look);
				Assert.Equal(5, phone.Look.Split('\n').Count(l => l.Contains("SensorView \"\" #888888")));
				mark = phone.Mark;
				phone.TapLine("SensorView \"\" #888888");
				Thread.Sleep(200);
				Assert.DoesNotContain(phone.Host.Output.Skip(mark), l => l.StartsWith("toast"));
			}
		}

		[Fact]
		public void TheKeypadSendsTheCodeAndClosesWhenThePanelAcceptsIt()
		{
			using (var panels = Farmer())
			using (var phone = new Phone())
			{
				Connect(phone);
				phone.Host.Tap("Yard");
				Assert.True(phone.Shows("dialog \"Yard\""));
				// Amy is chosen first, and both buttons stay disabled before any digit is typed.
				Assert.Contains("item \"Amy\" (chosen)\n", phone.Look);
				Assert.Contains("item \"Zed\"\n", phone.Look);
				Assert.Equal(new[] { false, false }, ArmAndDisarm(phone));

				var mark = phone.Mark;
				phone.Host.Tap("Zed");
				// Eleven key taps give eleven beeps, but the PIN field holds only the first ten
				// digits.
				foreach (var key in "12345678905")
				{
					phone.Host.Tap(key.ToString());
				}
				Assert.Equal(11, phone.Host.Output.Skip(mark).Count(l => l.StartsWith("tone: PropBeep ")));
				Assert.Equal("1234567890", phone.Host.Run(() => phone.Host.Find<TextView>(Resource.Id.keypad_pin).Text));
				// With a PIN typed and nothing in Yard armed, only Arm is enabled.
				Assert.Equal(new[] { true, false }, ArmAndDisarm(phone));

				// One alarming zone flips the buttons to Disarm only; once it is disarmed again,
				// Arm comes back.
				panels.Command("P1004 zone 2 alarming");
				Assert.True(phone.Shows("SensorView \"\" #c22138 blinking 50ms : Gate: Alarming"));
				Assert.Equal(new[] { false, true }, ArmAndDisarm(phone));
				panels.Command("P1004 zone 2 disarmed");
				Assert.True(phone.Host.WaitFor(() => ArmAndDisarm(phone)[0]));

				phone.Host.Tap("Arm");
				Assert.True(phone.Printed("dialog closed: Yard", mark));
				// Arm closes the dialog and sends one Code with Zed's UserId 7, the PIN, area 2
				// and action 1.
				Assert.Equal(1, panels.Count("<- Code {\"Who\":\"7\",\"Pin\":\"1234567890\",\"AreaId\":2,\"RequestedAction\":1}"));
				Assert.Contains(phone.Host.Output.Skip(mark), l => l.StartsWith("tone: CdmaAlertNetworkLite"));
				Assert.True(phone.Shows("SensorView \"\" #c22138 : Gate: Armed"));

				phone.Host.Tap("Yard");
				Assert.True(phone.Shows("item \"Zed\" (chosen)"));
				// A one-digit PIN is refused: a "Wrong PIN" toast, the dialog stays open and the
				// field is cleared.
				phone.Host.Tap("9");
				phone.Host.Tap("Disarm");
				Assert.True(phone.Printed("toast (top): Wrong PIN", mark));
				Assert.Contains("dialog \"Yard\"", phone.Look);
				Assert.Equal("", phone.Host.Run(() => phone.Host.Find<TextView>(Resource.Id.keypad_pin).Text));

				mark = phone.Mark;
				// Losing the panel also closes an open keypad.
				panels.Dispose();
				Assert.True(phone.Printed("dialog closed: Yard", mark));
			}
		}

		[Fact]
		public void TheKeypadClosesAfterTwentySecondsWithoutAKey()
		{
			using (var panels = Farmer())
			using (var phone = new Phone())
			{
				Connect(phone);
				phone.Host.Tap("Yard");
				// The key at 10 s restarts the 20 s wait, so the dialog is still open at 22 s and
				// closes within the next 10 s.
				Thread.Sleep(10000);
				phone.Host.Tap("4");
				Thread.Sleep(12000);
				Assert.Contains("dialog \"Yard\"", phone.Look);
				Assert.True(phone.Printed("dialog closed: Yard", 0, 10000));
			}
		}

		[Fact]
		public void ArmIsRefusedOnAWarningOrWhenAllIsActiveAndDisarmWhenNothingIs()
		{
			using (var panels = Farmer())
			using (var phone = new Phone())
			{
				// Opens the area, types one digit so a PIN exists, reads both buttons, then
				// cancels.
				void Check(string area, bool arm, bool disarm)
				{
					phone.Host.Tap(area);
					phone.Host.Tap("1");
					Assert.Equal(new[] { arm, disarm }, ArmAndDisarm(phone));
					phone.Host.Tap("Cancel");
				}

				Connect(phone);
				// Unknown holds Door arming and Shed in warning, so only Disarm is offered; Yard
				// starts with nothing armed, so only Arm is.
				Check("Unknown", false, true);
				Check("Yard", true, false);
				panels.Command("P1004 zone 2 armed");
				Assert.True(phone.Shows("Gate: Armed"));
				// With Gate armed, Yard offers Disarm and no longer Arm.
				Check("Yard", false, true);
			}
		}

		[Fact]
		public void ADelayZoneInWarningOpensItsAreaOnceAndTwoAreasInWarningOpenNone()
		{
			using (var panels = Farmer())
			using (var phone = new Phone())
			{
				Connect(phone);
				Assert.DoesNotContain("dialog", phone.Look);

				// Door is a delay zone, so its warning opens the unnamed area's keypad, titled
				// "Area not labelled", and plays Dtmf1.
				panels.Command("P1004 zone 1 warning");
				Assert.True(phone.Printed("dialog: Area not labelled"));
				Assert.True(phone.Printed("tone: Dtmf1"));
				panels.Command("P1004 zone 3 armed");
				Assert.True(phone.Shows("Shed: Armed"));
				// Door is still in warning when Porch, Yard's delay zone, enters warning, so with
				// two areas in warning no second dialog opens.
				panels.Command("P1004 zone 5 warning");
				Thread.Sleep(500);
				Assert.Equal(1, phone.Host.Output.Count(l => l.StartsWith("dialog: ")));

				// Once Door is disarmed only Yard is left in warning, so its dialog opens and the
				// first one is closed.
				panels.Command("P1004 zone 1 disarmed");
				Assert.True(phone.Printed("dialog: Yard"));
				Assert.Contains("dialog closed: Area not labelled", phone.Host.Output);
				Assert.Contains("dialog \"Yard\"", phone.Look);
			}
		}

		[Fact]
		public void TheToneFollowsTheMostSevereDelayZone()
		{
			using (var panels = Farmer())
			using (var phone = new Phone())
			{
				// Counts tones of one name printed after a given output mark.
				int Tones(string tone, int from) => phone.Host.Output.Skip(from).Count(l => l.StartsWith("tone: " + tone + " "));

				Connect(phone);
				// Door arming gives PropBeep2, heard 2 or 3 times in 6.5 s.
				Assert.True(phone.Printed("tone: PropBeep2"));
				var mark = phone.Mark;
				Thread.Sleep(6500);
				Assert.InRange(Tones("PropBeep2", mark), 2, 3);

				// Porch alarming outranks Door's warning: CdmaAlertCallGuard plays 4 to 6 times in
				// 5.5 s, and neither lower tone is heard.
				panels.Command("P1004 zone 5 alarming");
				panels.Command("P1004 zone 1 warning");
				Assert.True(phone.Shows("Door: Warning"));
				mark = phone.Mark;
				Thread.Sleep(5500);
				Assert.InRange(Tones("CdmaAlertCallGuard", mark), 4, 6);
				Assert.Equal(0, Tones("Dtmf1", mark) + Tones("PropBeep2", mark));

				// With only Door's warning left, Dtmf1 plays, then no tone follows in the next 2.5
				// s.
				panels.Command("P1004 zone 5 disarmed");
				Assert.True(phone.Printed("tone: Dtmf1", mark));
				mark = phone.Mark;
				Thread.Sleep(2500);
				Assert.Equal(0, phone.Host.Output.Skip(mark).Count(l => l.StartsWith("tone")));

				// Once no delay zone is arming, warning or alarming, the tone is stopped.
				panels.Command("P1004 zone 1 armed");
				Assert.True(phone.Printed("tone stopped", mark));
			}
		}
	}
}
