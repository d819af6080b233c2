/*
 * Wraps an integer code inside an exception; each constructor matches a base Exception constructor
 * and stores the code next to the message, inner exception or serialized data it passes on.
 */
using System;
using System.Runtime.Serialization;

namespace Platform
{
    public class ErrorCodeException : Exception
    {
        public ErrorCodeException
            (int code)
        {
            Code = code;
        }

        public ErrorCodeException
            (int code, string message)
            : base(message)
        {
            Code = code;
        }

        public ErrorCodeException
            (int code, SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Code = code;
        }

        public ErrorCodeException
            (int code, string message, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }

        /// <summary>
        /// Set only by the constructors, so it cannot change once the exception is built.
        /// </summary>
        public int Code
        {
            get;
            private set;
        }
    }
}
