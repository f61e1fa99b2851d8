// Stand-in: a named Windows mutex is seen by every process of the session, but Mono keeps named
// mutexes inside one process, so BudgieBackupSysTray's single-instance guard could not see a copy
// already running. This Mutex (found before System.Threading.Mutex by the callers) also holds a
// lock on a file named after the mutex in the temp folder, which other processes do see.
internal sealed class Mutex : IDisposable
{
    private readonly System.Threading.Mutex _local;
    private readonly FileStream? _lock;

    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        _local = new System.Threading.Mutex(initiallyOwned, name, out createdNew);
        _lock = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { _lock.Lock(0, 1); }
        catch (IOException)
        {
            createdNew = false;
            _lock.Dispose();
            _lock = null;
        }
    }

    public void ReleaseMutex() => _local.ReleaseMutex();

    public void Dispose()
    {
        _lock?.Dispose();
        _local.Dispose();
    }
}
