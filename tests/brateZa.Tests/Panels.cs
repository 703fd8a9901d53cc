using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Panel;

namespace brateZa.Tests
{
	/// <summary>The panel stand-in on loopback, started from the shipped config (plus extra panels), with allowances of its own.</summary>
	public sealed class Panels : IDisposable
	{
		public readonly string Config;
		public readonly string Data;
		public PanelStandIn StandIn { get; private set; }

		public Panels(params string[] extraPanels)
		{
			var config = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "panel.json")));
			foreach (var extra in extraPanels)
			{
				((JArray)config["Panels"]).Add(JObject.Parse(extra));
			}
			Data = Directory.CreateTempSubdirectory("panel").FullName;
			Config = Path.Combine(Data, "panel.json");
			File.WriteAllText(Config, config.ToString());
			Start();
		}

		public void Start()
		{
			Environment.SetEnvironmentVariable("PANEL_DATA", Data);
			StandIn = PanelStandIn.Start(Config);
		}

		/// <summary>The panel allows the test phone, as `allow` would have.</summary>
		public void Allow(string serial)
		{
			File.WriteAllText(Path.Combine(Data, serial + ".txt"), "phone-1\n");
		}

		public void Command(string line)
		{
			StandIn.Command(line);
		}

		public int Count(string text)
		{
			return StandIn.Log.Count(line => line.Contains(text));
		}

		public void Dispose()
		{
			StandIn.Dispose();
		}
	}
}
