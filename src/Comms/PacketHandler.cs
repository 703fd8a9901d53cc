/*
 * Frames and encrypts outgoing packets and decodes incoming ones for the keypad link. Each
 * outgoing packet is the type name, a random id, a colon and the object's JSON. The first packet
 * is encrypted with the device's RSA public key, and every later one with the Rijndael key and IV
 * made in the constructor. The result is then Base64-encoded between STX and ETX bytes. ParseData
 * gathers the bytes between STX and ETX across calls, decrypts each complete frame with that same
 * key and IV, and hands the type name and JSON to OnPacket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Android.Graphics;

namespace brateZa.Comms
{
	public class PacketHandler
	{
		public delegate void OnPacketFunction(string typeName, string json);
		/// <summary>
		/// Receives the type name and JSON body of each decrypted frame; frames are dropped while
		/// it is unset.
		/// </summary>
		public OnPacketFunction OnPacket;
		/// <summary>
		/// Holds the imported device public key, used only to encrypt the first outgoing packet.
		/// </summary>
		private RSACryptoServiceProvider _rsaTx;
		/// <summary>
		/// True until the first MakePacket call; it picks RSA for that one packet only.
		/// </summary>
		private bool _handshaking;
		private byte[] _key;
		private byte[] _iv;
		/// <summary>
		/// Bytes of the frame now being received; null outside a frame, so stray bytes before an
		/// STX are ignored.
		/// </summary>
		private List<byte> _packet;
		private const byte STX = 0x02;
		private const byte ETX = 0x03;
		private const char SEPARATOR = ':';
		/// <summary>
		/// Source of the per-packet ids; ParseData never reads them back, because it keeps only the
		/// text before the first comma.
		/// </summary>
		private Random _random;

		public PacketHandler(RSAParameters txPublicKey)
		{
			_rsaTx = new RSACryptoServiceProvider();
			_rsaTx.ImportParameters(txPublicKey);

			// A fresh Rijndael instance supplies a random key and IV, which stay fixed for the
			// whole life of this handler.
			using (Rijndael rijAlg = Rijndael.Create())
			{
				_key = rijAlg.Key;
				_iv = rijAlg.IV;
			}

			_random = new Random();
			_handshaking = true;
		}

		public Cipher GetCipher()
		{
			return new Cipher(_key, _iv);
		}

		public RSAParameters GetPublicKey()
		{
			// Passing false exports only the public parameters.
			return _rsaTx.ExportParameters(false);
		}

		public byte[] MakePacket<T>(T obj)
		{
			// Example: an Ack with id 42 becomes "Ack,42:{}" before it is encrypted.
			int id = _random.Next(int.MaxValue);
			string msg = JsonConvert.SerializeObject(obj);
			string packet = string.Format("{0},{1}{2}{3}", typeof(T).Name, id, SEPARATOR, msg);

			byte[] cipher;
			if(_handshaking)
			{
				// Passing false to Encrypt selects PKCS#1 v1.5 padding, which limits this first
				// packet to the key size minus 11 bytes.
				byte[] stringBytes = Encoding.UTF8.GetBytes(packet);	
				// cipher with rsa
				cipher = _rsaTx.Encrypt(stringBytes, false);
				// Every later packet uses the symmetric key, which was delivered by this first
				// packet.
				_handshaking = false;
			}
			else
			{
				cipher = Encrypt(packet, _key, _iv);
			}

			// Base64 text contains neither 0x02 nor 0x03, so these bytes mark frame boundaries
			// without ambiguity.
			string final = string.Format("{0}{1}{2}", (char)STX, Convert.ToBase64String(cipher), (char)ETX);
			return Encoding.UTF8.GetBytes(final);
		}

		public void ParseData(byte[] data, int length)
		{
			// Only the first length bytes are read; _packet carries a partial frame over into the
			// next call.
			for (int i = 0; i < data.Length && i < length; i++)
			{
				byte x = data[i];
				switch (x)
				{
					// A new STX throws away any unfinished frame.
					case STX:
						_packet = new List<byte>();
						break;
					case ETX:
						if (_packet != null)
						{
							// Incoming frames are always decrypted with the symmetric key; bad
							// Base64 or bad padding throws FormatException or
							// CryptographicException to the caller.
							string packet = Decrypt(Convert.FromBase64String(Encoding.UTF8.GetString(_packet.ToArray(), 0, _packet.Count)), _key, _iv);
							int splitPoint = packet.IndexOf(SEPARATOR);
							// Requiring splitPoint > 0 means the header must not be empty; a frame
							// with no colon is dropped silently.
							if (OnPacket != null && splitPoint > 0)
							{
								// Example: "AlarmState,123:{...}" yields "AlarmState", and the
								// JSON after the colon is passed on.
								string typeName = packet.Substring(0, splitPoint).Split(',')[0];
								OnPacket(typeName, packet.Substring(splitPoint+1));
							}
							// Cleared even when no handler ran, so bytes are ignored until the
							// next STX.
							_packet = null;
						}
						break;
					default:
						if (_packet != null)
						{
							_packet.Add(x);
						}
						break;
				}
			}
		}

		/// <summary>
		/// Encrypts the text written by StreamWriter (UTF-8) with Rijndael in its default mode,
		/// using PKCS7 padding.
		/// </summary>
		private static byte[] Encrypt(string plainText, byte[] key, byte[] iv)
		{
			byte[] encrypted;

			// Create an Rijndael object
			// with the specified key and IV. 
			using (Rijndael rijAlg = Rijndael.Create())
			{
				SetRijndael(rijAlg, key, iv);
				// Create an encryptor to perform the stream transform.
				ICryptoTransform encryptor = rijAlg.CreateEncryptor(key, iv);

				// Create the streams used for encryption. 
				using (MemoryStream msEncrypt = new MemoryStream())
				{
					SetRijndael(rijAlg, key, iv);
					using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
					{
						using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
						{
							//Write all data to the stream.
							swEncrypt.Write(plainText);
						}

						// Read only after the writer has been disposed, which flushes the final
						// padded block into msEncrypt.
						encrypted = msEncrypt.ToArray();
					}
				}
			}

			// Return the encrypted bytes from the memory stream. 
			return encrypted;
		}

		/// <summary>
		/// The inverse of Encrypt; the key and IV must match the ones the sender used.
		/// </summary>
		private static string Decrypt(byte[] cipherText, byte[] key, byte[] iv)
		{
			string plaintext = null;
			using (Rijndael rijAlg = Rijndael.Create())
			{
				SetRijndael(rijAlg, key, iv);
				ICryptoTransform decryptor = rijAlg.CreateDecryptor(key, iv);
				using (MemoryStream msDecrypt = new MemoryStream(cipherText))
				{
					using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
					{
						using (StreamReader srDecrypt = new StreamReader(csDecrypt))
						{
							// Read the decrypted bytes from the decrypting stream
							//   and place them in a string.
							plaintext = srDecrypt.ReadToEnd();
						}
					}
				}
			}

			return plaintext;
		}

		private static void SetRijndael(Rijndael rijAlg, byte[] key, byte[] iv)
		{
			// Must ensure padding is the same on both ends
			rijAlg.Padding = PaddingMode.PKCS7;
			// Replaces the random key and IV from Rijndael.Create with the handler's shared ones.
			rijAlg.Key = key;
			rijAlg.IV = iv;
		}
	}
}
