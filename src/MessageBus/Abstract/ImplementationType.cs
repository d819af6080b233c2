/*
 * Seven implementation kinds, covering events, reactive types, methods and delegates.
 */
namespace Platform.MessageBus.Abstract
{
	public enum ImplementationType
	{
		Event,
		Observer,
		Observable,
		Subject,
		Method,
		Func,
		Action
	}
}
