/*
 * Exception that ModuleHost.StartAsync rethrows without logging it as a start failure.
 */
using System;

namespace Platform.Modules.Implementation
{
    public class ModuleExitException : Exception
    {
        public ModuleExitException()
        {
        }

        public ModuleExitException(string message) : base(message)
        {
        }
    }
}
