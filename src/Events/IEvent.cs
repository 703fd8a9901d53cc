/*
 * Declares an empty interface with no members, so it serves only as a marker type.
 */
namespace brateZa.Events
{
	public interface IEvent
	{
	}
}
