// Part of the stand-in for the alarm panel (a device that can't be had here), not the real panel.
// One phone's TCP connection: STX base64 ETX framing, RSA for the first packet, AES-CBC after it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Panel
{
	public class Connection
	{
		private readonly AlarmPanel _panel;
		private readonly TcpClient _client;
		private readonly object _sendLock = new object();
		private Aes _aes;
		private byte[] _iv;

		public readonly string Name;
		public bool Validated;  // guarded by the panel's lock
		public bool HasKey => _aes != null;

		public Connection(AlarmPanel panel, TcpClient client)
		{
			_panel = panel;
			_client = client;
			_client.Client.SendTimeout = 5000;
			Name = client.Client.RemoteEndPoint.ToString();
		}

		public async Task RunAsync()
		{
			byte[] buffer = new byte[4096];
			List<byte> frame = null;  // null outside a frame: heartbeats (zero bytes) are printed, other stray bytes dropped
			try
			{
				int count;
				while ((count = await _client.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
				{
					for (int i = 0; i < count; i++)
					{
						if (buffer[i] == 0x02)
						{
							frame = new List<byte>();
						}
						else if (buffer[i] == 0x03 && frame != null)
						{
							if (!Receive(Encoding.UTF8.GetString(frame.ToArray())))
							{
								return;
							}
							frame = null;
						}
						else if (frame != null)
						{
							frame.Add(buffer[i]);
						}
						else if (buffer[i] == 0 && (i == 0 || buffer[i - 1] != 0))
						{
							_panel.Print("<- heartbeat from " + Name);
						}
					}
				}
			}
			catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
			{
			}
			finally
			{
				Close();
				_panel.Drop(this);
			}
		}

		// Returns false when the packet is bad and the connection is to be closed.
		private bool Receive(string base64)
		{
			try
			{
				byte[] data = Convert.FromBase64String(base64);
				string text;
				lock (_sendLock)
				{
					text = Encoding.UTF8.GetString(_aes == null ? _panel.Owner.Rsa.Decrypt(data, RSAEncryptionPadding.Pkcs1) : _aes.DecryptCbc(data, _iv, PaddingMode.PKCS7));
				}
				int split = text.IndexOf(':');
				string type = split > 0 ? text.Substring(0, split).Split(',')[0] : throw new FormatException("no type name");
				string json = text.Substring(split + 1);
				if (_aes == null)
				{
					Cipher cipher = type == "Cipher" ? JsonConvert.DeserializeObject<Cipher>(json) : null;
					if (cipher == null || cipher.IV == null || cipher.IV.Length != 16)
					{
						throw new FormatException("the first packet must be a Cipher with a key and a 16-byte IV");
					}
					Aes aes = Aes.Create();
					aes.Key = cipher.Key ?? new byte[0];  // a key of a bad size throws
					_iv = cipher.IV;
					_aes = aes;
					_panel.Print("<- Cipher (AES key and IV set) from " + Name);
				}
				else
				{
					_panel.Print("<- " + type + " " + json);
				}
				Send(new Ack());
				_panel.Handle(this, type, json);
				return true;
			}
			catch (Exception e) when (e is FormatException || e is CryptographicException || e is JsonException || e is ArgumentException)
			{
				_panel.Print("bad packet from " + Name + " (" + e.Message + "): " + base64 + "; closing the connection");
				return false;
			}
		}

		public void Send(object message)
		{
			string type = message.GetType().Name;
			string json = JsonConvert.SerializeObject(message);
			byte[] plain = Encoding.UTF8.GetBytes(type + "," + Random.Shared.Next() + ":" + json);
			try
			{
				lock (_sendLock)
				{
					string base64 = Convert.ToBase64String(_aes.EncryptCbc(plain, _iv, PaddingMode.PKCS7));
					_panel.Print("-> " + type + " " + json);
					_client.GetStream().Write(Encoding.ASCII.GetBytes("\u0002" + base64 + "\u0003"));
				}
			}
			catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
			{
				_panel.Print("sending to " + Name + " failed (" + e.Message + "); closing the connection");
				Close();
			}
		}

		public void Close() => _client.Close();
	}
}
