using System.Threading;
using TitaniumAS.Opc.Client;


namespace OpcUaWrapper.OpcDa;

/// <summary>
/// Runs the TitaniumAS Bootstrap.Initialize once on a dedicated MTA thread before any
/// STA pump thread creates COM objects. A failed attempt resets the flag so a later
/// call can retry.
/// </summary>
public static class TitaniumAsBootstrap
{
    private static int _initialized;

    public static void EnsureInitialized()
    {
        // Only the first caller proceeds; concurrent callers return at once, even before
        // initialization has finished.
        if (Interlocked.CompareExchange(ref _initialized, 1, 0) != 0) return;

        Exception? failure = null;
        var t = new Thread(() =>
        {
            try { Bootstrap.Initialize(); }
            catch (Exception ex) { failure = ex; }
        })
        { IsBackground = true, Name = "OpcDa-Bootstrap-MTA" };
        // Initialize runs in MTA regardless of the calling thread's apartment.
        t.TrySetApartmentState(ApartmentState.MTA);
        t.Start();
        t.Join();

        if (failure is not null)
        {
            // Clearing the flag lets the next call retry instead of treating a failed start as
            // done.
            Interlocked.Exchange(ref _initialized, 0);
            throw failure;
        }
    }
}
