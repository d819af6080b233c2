#region using directives

using System;
using System.Runtime.Serialization;

#endregion

namespace Platform.Tasks
{
    /// <summary>
    /// Exception type for exceeding a lock count. AsyncReaderWriterLock throws it when a request
    /// would exceed its maximum pending tasks.
    /// </summary>
    public class AsyncLockCountExceededException : Exception
    {
        public AsyncLockCountExceededException()
        {
        }

        public AsyncLockCountExceededException(String message)
            : base(message)
        {
        }

        public AsyncLockCountExceededException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        public AsyncLockCountExceededException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
