using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

/// <summary>
/// Runs every WinForms test body on one thread for the whole test run. Mono's WinForms posts
/// each await continuation to a control made on the first thread that used it, so a window
/// tested from another xunit thread would wait for a thread that no longer pumps.
/// </summary>
internal static class UiThread
{
    private static readonly BlockingCollection<Action> Work = new();

    static UiThread()
    {
        var thread = new Thread(() => { foreach (Action work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }
}
