using System;
using System.IO;
using System.Linq;
using Android.Device;
using Xunit;

// The app binds fixed ports (UDP 11021, the panel's 11020 and 4353), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace brateZa.Tests
{
	/// <summary>The app launched on the Android stand-in, with preferences of its own, as the launcher starts it.</summary>
	public sealed class Phone : IDisposable
	{
		public readonly string Data;
		public Host Host { get; private set; }
		bool _quit;

		public Phone(string data = null, string network = "wifi")
		{
			Data = data ?? Directory.CreateTempSubdirectory("phone").FullName;
			Environment.SetEnvironmentVariable("ANDROID_DATA", Data);
			Environment.SetEnvironmentVariable("ANDROID_SERIAL", "PHONE-1");
			Environment.SetEnvironmentVariable("ANDROID_NETWORK", network);
			Environment.SetEnvironmentVariable("BROADCAST_ADDRESS", "127.0.0.1");
			Host = Host.Launch(typeof(MainActivity).Assembly);
		}

		public string Look => Host.Look();

		/// <summary>Lines printed from this one on.</summary>
		public int Mark => Host.Output.Count;

		public bool Printed(string text, int from = 0, int milliseconds = 15000)
		{
			return Host.WaitFor(() => Host.Output.Skip(from).Any(line => line.Contains(text)), milliseconds);
		}

		public bool Shows(string text, int milliseconds = 15000)
		{
			return Host.WaitFor(() => Host.Look().Contains(text), milliseconds);
		}

		/// <summary>Refresh, then a tap on the panel's entry in the list.</summary>
		public void Connect(string entry)
		{
			Host.Tap("Refresh");
			Assert.True(Shows("item \"" + entry + "\""));
			Host.Tap(entry);
		}

		/// <summary>Taps the view of Look whose line holds this text.</summary>
		public void TapLine(string text)
		{
			var line = Look.Split('\n').First(l => l.Contains(text));
			Host.Tap(int.Parse(line.Trim().Split(' ')[0]));
		}

		public void Quit()
		{
			Host.Quit();
			_quit = true;
		}

		public void Dispose()
		{
			if (!_quit)
			{
				Quit();
			}
			Assert.Null(Host.Output.Find(line => line.StartsWith("crash:")));
		}
	}
}
