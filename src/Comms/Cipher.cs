/*
 * Carries the symmetric key and IV that are sent to the device once the connection is made.
 */
namespace brateZa.Comms
{
	public class Cipher
	{
		public Cipher(byte[] key, byte[] iv)
		{
			Key = key;
			IV = iv;
		}

		public byte[] Key { get; private set; }
		public byte[] IV { get; private set; }

	}
}
