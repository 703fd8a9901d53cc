using System.IO;
using System.Net.Sockets;
using Android.Widget;
using Xunit;

namespace brateZa.Tests
{
	public class LaunchTests
	{
		[Fact]
		public void LaunchShowsSetupThenZonesAndQuitStopsServicesAndSavesState()
		{
			using (var phone = new Phone())
			{
				Assert.StartsWith("pages: [Setup] Zones", phone.Look);
				Assert.Contains("Button broadcast \"Refresh\"", phone.Look);
				Assert.Equal(0, phone.Host.Find<ListView>(Resource.Id.keypadList).Adapter.Count);
				Assert.Contains(phone.Host.Output, line => line.StartsWith("wake lock acquired"));

				phone.Host.Page(1);
				Assert.StartsWith("pages: Setup [Zones]", phone.Look);
				Assert.Contains("TextView stateLabel", phone.Look);

				phone.Quit();
				Assert.Contains(phone.Host.Output, line => line.StartsWith("wake lock released"));
				// Binding port 11021 would throw if the app still held it, so this empty block is
				// the check that the port was freed.
				using (new UdpClient(11021))
				{
				}
				Assert.Contains("\"validated\":\"False\"", File.ReadAllText(Path.Combine(phone.Data, "com.brateza.keypad_preferences.json")));
			}
		}
	}
}
