// Part of the stand-in for the alarm panel (a device that can't be had here), not the real panel.
// One panel: its TCP listener, its phones' connections, its zones and the phones it allows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Panel
{
	public class AlarmPanel
	{
		private readonly object _lock = new object();  // guards the connections, the pending codes and the zones
		private readonly TcpListener _listener;
		private readonly List<Connection> _connections = new List<Connection>();
		private readonly Dictionary<string, string> _pending = new Dictionary<string, string>();  // TemporaryCode -> DeviceId

		public readonly PanelStandIn Owner;
		public readonly PanelConfig Config;
		public string Serial => Config.Serial;

		public AlarmPanel(PanelStandIn owner, PanelConfig config)
		{
			Owner = owner;
			Config = config;
			_listener = new TcpListener(IPAddress.Parse(config.Address), 4353);
			if (OperatingSystem.IsLinux())
			{
				_listener.Server.SetRawSocketOption(1, 2, BitConverter.GetBytes(1));  // SO_REUSEADDR alone (.NET's ReuseAddress adds SO_REUSEPORT)
			}
			_listener.Start();
			Print(config.Version + " listening on " + config.Address + ":4353");
			for (int i = 0; i < config.Zones.Count; i++)
			{
				Print("  zone " + (i + 1) + ": " + config.Zones[i].Name + " (" + config.Zones[i].Type + ", " + config.Zones[i].State + ")");
			}
			_ = AcceptAsync();
		}

		public void Print(string line) => Owner.Print(Serial + " " + line);

		private async Task AcceptAsync()
		{
			while (true)
			{
				Connection connection;
				try
				{
					connection = new Connection(this, await _listener.AcceptTcpClientAsync());
				}
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
				{
					return;  // stopped
				}
				lock (_lock)
				{
					_connections.Add(connection);
				}
				Print("connection from " + connection.Name);
				_ = Task.Run(connection.RunAsync);
			}
		}

		public void Drop(Connection connection)
		{
			lock (_lock)
			{
				if (_connections.Remove(connection))
				{
					Print("connection from " + connection.Name + " closed");
				}
			}
		}

		public void Handle(Connection connection, string type, string json)
		{
			lock (_lock)
			{
				if (type == "Validate")
				{
					OnValidate(connection, JsonConvert.DeserializeObject<Validate>(json) ?? throw new JsonSerializationException("empty Validate"));
				}
				else if (type == "Code")
				{
					OnCode(connection, JsonConvert.DeserializeObject<Code>(json) ?? throw new JsonSerializationException("empty Code"));
				}
			}
		}

		private void OnValidate(Connection connection, Validate validate)
		{
			connection.Validated = !string.IsNullOrEmpty(validate.DeviceId) && AllowedDevices().Contains(validate.DeviceId);
			connection.Send(new Validated { Success = connection.Validated });
			if (connection.Validated)
			{
				connection.Send(new AlarmUsers { Users = Config.Users.Select(u => (object)new { u.UserId, u.Name }).ToList() });
				connection.Send(new AlarmAreas { Areas = Config.Areas });
				connection.Send(new AlarmState { Sensors = Config.Zones });
			}
			else if (!string.IsNullOrEmpty(validate.TemporaryCode) && !string.IsNullOrEmpty(validate.DeviceId))
			{
				_pending[validate.TemporaryCode] = validate.DeviceId;
			}
		}

		private void OnCode(Connection connection, Code code)
		{
			User user = Config.Users.FirstOrDefault(u => u.UserId == code.Who);
			Area area = Config.Areas.FirstOrDefault(a => a.Id == code.AreaId);
			if (!connection.Validated)
			{
				Print("ignores a Code from " + connection.Name + ", which is not validated");
			}
			else if (user == null || user.Pin != code.Pin)
			{
				connection.Send(new Message { Text = "Wrong PIN" });
			}
			else if (area == null)
			{
				connection.Send(new Message { Text = "Unknown area" });
			}
			else
			{
				for (int i = 0; i < Config.Zones.Count && i < area.ZoneMap.Length; i++)
				{
					if (area.ZoneMap[i] == 1 && (code.RequestedAction == 1 || code.RequestedAction == 2))
					{
						Config.Zones[i].State = code.RequestedAction == 1 ? ZoneState.AZS_Armed : ZoneState.AZS_Disarmed;
					}
				}
				connection.Send(new CodeAccepted());
				SendState();
			}
		}

		// Sends the zones to every validated connection; the caller holds _lock.
		private void SendState()
		{
			foreach (Connection connection in _connections.Where(c => c.Validated).ToList())
			{
				connection.Send(new AlarmState { Sensors = Config.Zones });
			}
		}

		private string AllowFile()
		{
			string folder = Environment.GetEnvironmentVariable("PANEL_DATA");
			return Path.Combine(string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "panel-data") : folder, Serial + ".txt");
		}

		private List<string> AllowedDevices()
		{
			string file = AllowFile();
			return File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l != "").ToList() : new List<string>();
		}

		// Allows the device that sent this temporary code; false if this panel doesn't hold the code.
		public bool Allow(string code)
		{
			lock (_lock)
			{
				if (!_pending.Remove(code, out string deviceId))
				{
					return false;
				}
				string file = AllowFile();
				if (!AllowedDevices().Contains(deviceId))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(file));
					File.AppendAllText(file, deviceId + "\n", Encoding.UTF8);
				}
				Print("allows device " + deviceId + " (code " + code + "), saved in " + file);
				return true;
			}
		}

		public void Revoke()
		{
			lock (_lock)
			{
				File.Delete(AllowFile());
				Print("revoked every allowance");
				foreach (Connection connection in _connections.Where(c => c.HasKey).ToList())
				{
					connection.Validated = false;
					connection.Send(new Validated { Success = false });
				}
			}
		}

		public void SetZone(int number, ZoneState state)
		{
			lock (_lock)
			{
				if (number < 1 || number > Config.Zones.Count)
				{
					Print("has no zone " + number + " (zones 1 to " + Config.Zones.Count + ")");
					return;
				}
				Config.Zones[number - 1].State = state;
				Print("zone " + number + " (" + Config.Zones[number - 1].Name + ") is now " + state);
				SendState();
			}
		}

		// Answers a discovery "?" from this panel's own address to the asker's port 11021.
		public void Announce(IPAddress to)
		{
			byte[] data = Encoding.UTF8.GetBytes("seldafen:" + Serial + "-" + Config.Version);
			try
			{
				using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Config.Address), 0)))
				{
					Print("-> seldafen:" + Serial + "-" + Config.Version + " to " + to + ":11021");
					udp.Send(data, data.Length, new IPEndPoint(to, 11021));
				}
			}
			catch (SocketException e)
			{
				Print("discovery answer failed: " + e.Message);
			}
		}

		public void Stop()
		{
			_listener.Stop();
			lock (_lock)
			{
				_connections.ForEach(c => c.Close());
			}
		}
	}
}
