/*
 * Device reply to validation; a true Success turns on heartbeats and validated-only sends.
 */
namespace brateZa.Comms
{
	public class Validated
	{
		public bool Success;
	}
}
