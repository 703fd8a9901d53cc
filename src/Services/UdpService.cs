/*
 * Finds devices over UDP. Broadcast sends "?" to port 11020, at the address in BROADCAST_ADDRESS
 * or else the limited broadcast address. Start listens on port 11021 for replies. A reply of the
 * form "seldafen:<serial>-<version>" whose version sorts at or after "reve" raises a
 * DeviceBroadcastEvent with the sender's address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using brateZa.Events;
using EventHandler = brateZa.Events.EventHandler;

namespace brateZa.Services
{
	public class UdpService
	{
		private UdpClient _udp;
		private EventHandler _eventHandler;

		public UdpService(EventHandler eventHandler)
		{
			_eventHandler = eventHandler;
		}

		public void Start()
		{
			int port = 11021;
			IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, port);
			_udp = new UdpClient(endPoint);
			AsyncCallback udpRx = null;
			udpRx = (ar) =>
			{
				try
				{
					// EndReceive sets endPoint to the sender, and that address is reported as the
					// device's address.
					byte[] buffer = _udp.EndReceive(ar, ref endPoint);
					string msg = Encoding.UTF8.GetString(buffer);

					if (msg.StartsWith("seldafen:"))
					{
						// Example: "seldafen:ABC-revf" gives serial "ABC" and version "revf"; any
						// further '-' parts are ignored.
						string[] split = msg.Substring("seldafen:".Length).Split('-');
						string serial = split[0];
						string version;
						if (split.Length > 1)
						{
							version = split[1];
						}
						else
						{
							version = null;
						}

						if (!string.IsNullOrEmpty(version))
						{
							// This is a culture-sensitive comparison: "revf" and "revz" pass,
							// while "revd" or a missing version are dropped.
							if (version.ToLower().CompareTo("reve") >= 0)
							{
	
								_eventHandler.Notify<DeviceBroadcastEvent>(new DeviceBroadcastEvent(endPoint.Address.ToString(), serial));
							}
						}
					}
					
					// Listening continues only through this re-arm; the catches below cover the
					// socket being closed by Stop.
					_udp.BeginReceive(udpRx, null);
				}
				catch(ObjectDisposedException eDisposed)
				{
					
				}
				catch(SocketException eSocket) when (eSocket.SocketErrorCode == SocketError.OperationAborted)
				{

				}
				catch(NullReferenceException eNullRef)
				{

				}
			};
			_udp.BeginReceive(udpRx, null);
		}

		public void Stop()
		{
			// Closing ends the receive loop, and the pending callback lands in the disposed or
			// aborted cases caught in Start.
			_udp.Close();
		}
		
		public void Broadcast()
		{
			try
			{
				using (UdpClient client = new UdpClient())
				{
					// BROADCAST_ADDRESS must parse as an IP address; otherwise IPAddress.Parse
					// throws FormatException, which this catch does not handle.
					IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("BROADCAST_ADDRESS") ?? "255.255.255.255"), 11020);
					Byte[] sendBytes = Encoding.UTF8.GetBytes("?");
	
					client.Send(sendBytes, sendBytes.Length, endPoint);
				}
			}
			catch(SocketException eSocket)
			{
				// Send failures are reported as having no network.
				_eventHandler.Notify<NoNetworkEvent>(new NoNetworkEvent());
			}
		}
	}
}
