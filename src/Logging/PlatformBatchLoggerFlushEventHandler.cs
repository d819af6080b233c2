namespace Platform.Logging
{
    /// <summary>
    /// Handler for a flush request; each handler adds its own flush task to the event arguments.
    /// </summary>
    /// <param name="sender">The sender (null when raised by <see cref="ILoggerExtensions.FlushAsync"/>).</param>
    /// <param name="e">The flush event arguments.</param>
    public delegate void PlatformBatchLoggerFlushEventHandler(object sender, PlatformBatchLoggerFlushEventArgs e);
}
