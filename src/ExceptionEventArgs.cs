/*
 * Carries one exception as event data, fixed when the object is created.
 */
using System;

namespace Platform
{
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception ex)
        {
            Exception = ex;
        }
        public Exception Exception
        {
            get;
            private set;
        }
    }
}
