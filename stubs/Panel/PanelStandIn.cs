// Part of the stand-in for the alarm panel (a device that can't be had here), not the real panel.
// The panels of one config file, the UDP discovery they share, the console commands and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Panel
{
	public class PanelStandIn : IDisposable
	{
		private readonly List<string> _log = new List<string>();
		private readonly List<AlarmPanel> _panels = new List<AlarmPanel>();
		private UdpClient _udp;
		private volatile bool _disposed;

		public RSA Rsa { get; private set; }

		public static PanelStandIn Start(string configPath)
		{
			PanelStandIn standIn = new PanelStandIn();
			try
			{
				Config config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(configPath));
				if (config == null || config.Panels == null || config.Panels.Count == 0)
				{
					throw new InvalidDataException(configPath + " names no panel");
				}
				PrivateKey k = JsonConvert.DeserializeObject<PrivateKey>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "privateKey.json")));
				standIn.Rsa = RSA.Create();
				standIn.Rsa.ImportParameters(new RSAParameters { Exponent = k.Exponent, Modulus = k.Modulus, D = k.D, P = k.P, Q = k.Q, DP = k.DP, DQ = k.DQ, InverseQ = k.InverseQ });
				standIn._udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 11020));
				config.Panels.ForEach(p => standIn._panels.Add(new AlarmPanel(standIn, p)));
			}
			catch
			{
				standIn.Dispose();
				throw;
			}
			_ = standIn.DiscoveryAsync();
			return standIn;
		}

		private async Task DiscoveryAsync()
		{
			while (!_disposed)
			{
				try
				{
					UdpReceiveResult received = await _udp.ReceiveAsync();
					if (Encoding.UTF8.GetString(received.Buffer) == "?")
					{
						Print("<- ? from " + received.RemoteEndPoint);
						_panels.ForEach(p => p.Announce(received.RemoteEndPoint.Address));
					}
				}
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
				{
					// closed by Dispose, which ends the loop
				}
			}
		}

		public List<string> Log
		{
			get
			{
				lock (_log)
				{
					return new List<string>(_log);
				}
			}
		}

		public void Print(string line)
		{
			lock (_log)
			{
				_log.Add(line);
				Console.WriteLine(line);
			}
		}

		// [SERIAL] allow CODE | [SERIAL] revoke | [SERIAL] zone N STATE; quit is left to the console loop.
		public void Command(string line)
		{
			List<string> words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
			AlarmPanel named = _panels.FirstOrDefault(p => words.Count > 0 && p.Serial.Equals(words[0], StringComparison.OrdinalIgnoreCase));
			if (named != null)
			{
				words.RemoveAt(0);
			}
			AlarmPanel panel = named ?? _panels[0];
			string verb = words.Count > 0 ? words[0].ToLowerInvariant() : "";
			if (verb == "allow" && words.Count == 2)
			{
				if (named != null ? !named.Allow(words[1]) : !_panels.Any(p => p.Allow(words[1])))
				{
					Print("unknown temporary code " + words[1]);
				}
			}
			else if (verb == "revoke" && words.Count == 1)
			{
				panel.Revoke();
			}
			else if (verb == "zone" && words.Count == 3 && int.TryParse(words[1], out int number) && ParseState(words[2], out ZoneState state))
			{
				panel.SetZone(number, state);
			}
			else if (verb != "quit" && verb != "")
			{
				Print("? " + line.Trim() + " -- commands: [SERIAL] allow CODE | [SERIAL] revoke | [SERIAL] zone N STATE (e.g. armed) | quit");
			}
		}

		private static bool ParseState(string word, out ZoneState state)
		{
			string name = word.StartsWith("AZS_", StringComparison.OrdinalIgnoreCase) ? word : "AZS_" + word;
			return Enum.TryParse(name, true, out state) && Enum.IsDefined(state);
		}

		public void Dispose()
		{
			_disposed = true;
			_udp?.Dispose();
			_panels.ForEach(p => p.Stop());
		}
	}
}
