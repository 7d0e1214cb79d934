/*
 * Carries one member event, its time, member number, event type and key/value args, which are
 * fixed at construction and read by handlers such as Troop's forwarder.
 */
using Checkbox20_CommonTypes;
using Syvetra.Tools;

namespace Checkbox20.Engine;

public class TroopMemberActionEventArgs : EventArgs
{
	public DateTimeOffset TimeStamp { get; private set; }

	public int MemberNumber { get; private set; }

	public CbxEventType EventType { get; private set; }

	public TTKeyValueStr Args { get; private set; }

	public TroopMemberActionEventArgs(DateTimeOffset timeStamp, int memberNumber, CbxEventType eventType, TTKeyValueStr args)
	{
		TimeStamp = timeStamp;
		MemberNumber = memberNumber;
		EventType = eventType;
		Args = args;
	}
}
