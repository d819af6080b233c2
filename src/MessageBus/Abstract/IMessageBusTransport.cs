/*
 * Contract for a remote bus connection: status flags, remote identity and topics, observed message
 * streams in each direction, raw byte sends and asynchronous disconnect.
 */
using Platform.MessageBus.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Platform.MessageBus.Abstract
{
	public interface IMessageBusTransport
	{
		Task DisconnectAsync(System.Threading.CancellationToken cancellationToken);
		Task WaitUntilFinishedAsync();

		bool IsConnected { get; set; }
		bool IsAuthenticated { get; set; }
		string RemoteHostName { get; set; }
		string RemoteInstance { get; set; }
		IReadOnlyDictionary<string, string> RemoteTopics { get; set; }

		IObservable<IncomingMessage> IncomingMessages { get; }
		IObservable<OutgoingMessage> OutgoingMessages { get; }
		/// <summary>
		/// Sends an already-encoded message; encoding is left to the implementation.
		/// </summary>
		Task SendMessageAsync(byte[] message, System.Threading.CancellationToken cancellationToken);
	}
}
