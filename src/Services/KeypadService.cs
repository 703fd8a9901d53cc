/*
 * Manages the TCP link to one keypad device on port 4353 and turns its packets into events.
 * ConnectToDevice closes any old client, builds a fresh PacketHandler with a new key and connects
 * asynchronously. On success it sends the Cipher first, RSA-encrypted, then loops receives into
 * ParseData. Each send raises _nacks and each Ack lowers it; if any packet is still unacknowledged
 * when the five-second timer fires, the client is closed. A successful Validated reply turns on
 * validated-only sends and a ten-second heartbeat, and CloseClient resets all of this state.
 */
using System;
using System.Net.Sockets;
using brateZa.Comms;
using brateZa.Events;
using Newtonsoft.Json;
using System.Threading;
using System.Security.Cryptography;
using System.Timers;
using EventHandler = brateZa.Events.EventHandler;

namespace brateZa.Services
{
	public class KeypadService : IDisposable
	{
		private TcpClient _client;
		private PacketHandler _packetHandler;
		private readonly int _port;
		private EventHandler _eventHandler;
		private string _selectedDevice;
		private bool _connected;
		private System.Timers.Timer _ackTimer;
		/// <summary>
		/// Number of packets sent minus acks received; changed with Interlocked because sends,
		/// timers and receive callbacks run on different threads.
		/// </summary>
		private int _nacks;
		private System.Timers.Timer _heartbeatTimer;
		private RSAParameters _publicKey;
		private bool _validated;
		private readonly object _sendLock = new object();
		/// <summary>
		/// Five zero bytes sent raw, outside the STX/ETX packet framing.
		/// </summary>
		private byte[] _heartbeatBuffer = new byte[5];

		public KeypadService(EventHandler eventHandler, RSAParameters publicKey)
		{
			_publicKey = publicKey;
			_eventHandler = eventHandler;
			_port = 4353;
			// Restarted on every send, so it fires 5000 ms after the latest send, and every 5000
			// ms after that.
			_ackTimer = new System.Timers.Timer(5000);
			_ackTimer.Elapsed += (sender, e) =>
			{
				// Any packet still unacknowledged at this point ends the connection through
				// CloseClient.
				if (_nacks > 0)
				{
					CloseClient();
				}
			};

			_heartbeatTimer = new System.Timers.Timer(10000);
			_heartbeatTimer.Elapsed += (sender, e) =>
			{
				// Skips the beat once the link is down or the client has been cleared.
				if (_connected && _client != null)
				{
					// Shares the lock with Send, so a heartbeat and a packet never go out at the
					// same time.
					lock (_sendLock)
					{
						_client.Client.Send(_heartbeatBuffer);
					}
				}
			};
		}

		public void ConnectToDevice(string ipAddress)
		{
			// Kept so that CloseClient can name the device in its ConnectionLostEvent.
			_selectedDevice = ipAddress;
			SetupComms(ipAddress);
		}

		private void SetupComms(string device)
		{
			// Closing the old client first resets the validation, ack and heartbeat state for the
			// new link.
			CloseClient();

			// A new handler means a new symmetric key and a new handshake flag, so the first
			// packet on this link is RSA-encrypted again.
			SetupPacketHandler();

			_client = new TcpClient();
			AsyncCallback connectCallback = arConnect =>
			{
				try
				{
					// A failed connect is reported as a lost connection; a null or disposed client
					// means CloseClient ran in the meantime, so the callback just stops.
					_client.EndConnect(arConnect);
				}
				catch(SocketException eSocket)
				{
					_eventHandler.Notify<ConnectionLostEvent>(new ConnectionLostEvent(device));
					return;
				}
				catch(NullReferenceException eNullRef)
				{
					return;
				}
				catch(ObjectDisposedException eDisposed)
				{
					return;
				}

				// Once connected send cipher details
				Send<Cipher>(_packetHandler.GetCipher(), false);

				// Set after the cipher send; because the cipher went first, PacketHandler
				// RSA-encrypted it and later packets can use the symmetric key.
				_connected = true;
				_eventHandler.Notify<ConnectedEvent>(new ConnectedEvent(device));

				// Setup receive buffer
				byte[] buffer = new byte[1000];
				// Declared before it is assigned so the lambda can re-arm itself; the single
				// 1000-byte buffer is reused across receives.
				AsyncCallback clientRx = null;
				clientRx = (arRx) =>
				{
					try
					{
						int rxSize = _client.Client.EndReceive(arRx);
						// A zero-byte receive means the peer closed the connection, so the loop
						// stops.
						if (rxSize > 0)
						{
							// Parsed before re-arming, because the next receive overwrites the
							// shared buffer; ParseData copies the bytes it keeps.
							_packetHandler.ParseData(buffer, rxSize);
							_client.Client.BeginReceive(buffer, 0, buffer.Length, 0, clientRx, null);
						}
						else
						{
							_connected = false;
							_eventHandler.Notify<ConnectionLostEvent>(new ConnectionLostEvent(device));
						}
					}
					catch (CryptographicException eCrypto)
					{
						// A frame that fails to decrypt, or (in the next catch) to decode from
						// Base64, counts as a lost connection; receiving stops but the client
						// stays open.
						_connected = false;
						_eventHandler.Notify<ConnectionLostEvent>(new ConnectionLostEvent(device));
					}
					catch (FormatException eFormat)
					{
						_connected = false;
						_eventHandler.Notify<ConnectionLostEvent>(new ConnectionLostEvent(device));
					}
					catch (SocketException eSocket)
					{
						_connected = false;
						_eventHandler.Notify<ConnectionLostEvent>(new ConnectionLostEvent(device));
					}
					catch (NullReferenceException eNullRef)
					{

					}
					catch(ObjectDisposedException eDisposed)
					{
						
					}
				};
				// Starts the receive loop; each callback re-arms it until the peer closes or an
				// error occurs.
				_client.Client.BeginReceive(buffer, 0, buffer.Length, 0, clientRx, null);
			};

			try
			{
				// Announced before BeginConnect; a SocketException thrown while the connect is
				// starting is reported as NoNetworkEvent.
				_eventHandler.Notify<ConnectingEvent>(new ConnectingEvent(device));
				_client.BeginConnect(device, _port, connectCallback, null);
			}
			catch(SocketException eSocket)
			{
				_eventHandler.Notify<NoNetworkEvent>(new NoNetworkEvent());
			}
		}

		private void SetupPacketHandler()
		{
			// OnPacket runs on the receive callback's thread, so every event below is raised from
			// that thread.
			_packetHandler = new PacketHandler(_publicKey);
			_packetHandler.OnPacket += (typeName, json) =>
			{
				// An Ack has no body; it only balances the increment made in Send.
				if(typeName == typeof(Ack).Name)  // Acknowledged message
				{
					Interlocked.Decrement(ref _nacks);
					return;
				}

				if (typeName == typeof(Validated).Name)
				{
					// A false Success still raises ValidatedEvent, but sends stay gated and the
					// heartbeat stays stopped.
					Validated val = JsonConvert.DeserializeObject<Validated>(json);
					if(val.Success)
					{
						_validated = true;
						_heartbeatTimer.Start();
					}
					_eventHandler.Notify<ValidatedEvent>(new ValidatedEvent(val.Success));
					return;
				}

				if (typeName == typeof(AlarmUsers).Name)
				{
					AlarmUsers users = JsonConvert.DeserializeObject<AlarmUsers>(json);
					_eventHandler.Notify<AlarmUsersEvent>(new AlarmUsersEvent(users));
					return;
				}

				if (typeName == typeof(AlarmAreas).Name)
				{
					AlarmAreas areas = JsonConvert.DeserializeObject<AlarmAreas>(json);
					_eventHandler.Notify<AlarmAreasEvent>(new AlarmAreasEvent(areas));
					return;
				}

				if (typeName == typeof(AlarmState).Name)
				{
					AlarmState state = JsonConvert.DeserializeObject<AlarmState>(json);
					_eventHandler.Notify<AlarmStatusEvent>(new AlarmStatusEvent(state));
					return;
				}

				if (typeName == typeof(Message).Name)
				{
					Message msg = JsonConvert.DeserializeObject<Message>(json);
					_eventHandler.Notify<MessageEvent>(new MessageEvent(msg.Text));
					return;
				}

				// The CodeAccepted body is never read. Type names that match no branch are
				// ignored.
				if(typeName == typeof(CodeAccepted).Name)
				{
					_eventHandler.Notify<CodeAcceptedEvent>(new CodeAcceptedEvent());
					return;
				}
			};
		}

		/// <summary>
		/// Returns without sending when sendOnlyIfValidated is set before validation, or when there
		/// is no client.
		/// </summary>
		public void Send<T>(T obj, bool sendOnlyIfValidated)
		{
			if(sendOnlyIfValidated && !_validated)
			{
				return;
			}

			try
			{
				if (_client != null)
				{
					// Built outside the lock; on a fresh handler, the first call uses up the RSA
					// handshake whatever T is.
					byte[] packet = _packetHandler.MakePacket<T>(obj);
	
					lock (_sendLock)
					{
						_client.Client.Send(packet);
					}
	
					// Stop followed by Start restarts the five-second countdown from this send.
					_ackTimer.Stop();
					_ackTimer.Start();
					// Each send expects one Ack; the timer closes the link if the count is still
					// above zero when it fires.
					Interlocked.Increment(ref _nacks);
				}
			}
			catch (SocketException eSocket)
			{
				// Only the flag is cleared here; the client stays open and no event is raised.
				_connected = false;
			}
		}

		/// <summary>
		/// Resets validation, ack tracking and the heartbeat before closing; ConnectionLostEvent is
		/// raised only when a client existed, so repeated calls notify once.
		/// </summary>
		public void CloseClient()
		{
			_heartbeatTimer.Stop();
			_validated = false;

			_ackTimer.Stop();
			_nacks = 0;

			_connected = false;

			if (_client != null)
			{
				// Pending connect or receive callbacks may then meet a disposed or null client,
				// and their catch blocks absorb that.
				_client.Close();
				_client.Dispose();
				_client = null;

				_eventHandler.Notify<ConnectionLostEvent>(new ConnectionLostEvent(_selectedDevice));
			}
		}

		public bool IsConnected
		{
			get { return _connected; }
		}


		/// <summary>
		/// Closes the link before disposing both timers.
		/// </summary>
		public void Dispose()
		{
			CloseClient();
			_heartbeatTimer.Dispose();
			_ackTimer.Dispose();
		}
	}
}
