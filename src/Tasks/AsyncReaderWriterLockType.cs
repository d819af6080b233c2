namespace Platform.Tasks
{
    /// <summary>
    /// The kind of access a reader/writer lock grants. AsyncReaderWriterLock takes Read and Write;
    /// the upgradable kinds, read or write plus Changable, serve AsyncReaderWriterLockSubject.
    /// </summary>
    public enum AsyncReaderWriterLockType
    {
        None = 0,
        Read,
        Write,
        Changable = 4,
        UpgradableRead = Read | Changable,
        DowngradableWrite = Write | Changable
    }
}
