namespace Platform.MessageBus.Discovery
{
    using System;

    /// <summary>
    /// EventArgs with Registration.
    /// </summary>
    public class RegistrationEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the <see cref="Registration"/>.
        /// </summary>
        public Registration Registration { get; set; }
    }
}
