/*
 * Empty packet type; when a packet with its name arrives, it counts as an acknowledgement.
 */
namespace brateZa.Comms
{
	public class Ack
	{
	}
}
