namespace Platform.Tasks
{
    /// <summary>
    /// The kind of access a reader/writer lock grants.
    /// </summary>
    public enum AsyncReaderWriterLockType
    {
        None = 0,
        Read,
        Write
    }
}
