/*
 * Pairs a queued request's mode with the subject it waits on and a completion source created at
 * construction; the subject completes that source when it grants the request from its queue.
 */
using System;
using Platform.Extensions;

namespace Platform.Tasks
{
    internal class AsyncReaderWriterLockWaiter
    {
        internal AsyncReaderWriterLockWaiter(AsyncReaderWriterLockSubject subject, AsyncReaderWriterLockType type)
        {
            TaskCompletionSource = new TaskCompletionSource();
            Subject=subject;
            Type=type;
        }

        internal TaskCompletionSource TaskCompletionSource { get; }
        internal AsyncReaderWriterLockType Type { get; }
        internal AsyncReaderWriterLockSubject Subject { get; }
    }
}
