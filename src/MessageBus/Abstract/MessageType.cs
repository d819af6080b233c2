/*
 * Message kinds, with None as the default zero value.
 */
namespace Platform.MessageBus.Abstract
{
	public enum MessageType
	{
		None,
		Command,
		Request,
		Response
	}
}
