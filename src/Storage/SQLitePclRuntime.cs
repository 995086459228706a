/*
 * Ensures SQLitePCL has a native provider, set up once per process, before SQLite is used, and
 * refuses to run in browser WebAssembly. A volatile flag is checked before and inside a lock.
 */
using System;
using System.Threading;

namespace NextUI.Sync.Storage;

internal static class SQLitePclRuntime
{
    private const string MissingProviderMessage = "You need to call SQLitePCL.raw.SetProvider";
    private static int _initialized;

    public static void EnsureInitialized()
    {
        if (OperatingSystem.IsBrowser())
            throw new PlatformNotSupportedException(
                "SQLite storage is not available in browser-hosted WebAssembly. Use browser storage instead.");

        // Fast path without locking. The second check inside the lock covers threads that waited
        // while another thread was initializing.
        if (Volatile.Read(ref _initialized) == 1)
            return;

        lock (typeof(SQLitePCL.raw))
        {
            if (Volatile.Read(ref _initialized) == 1)
                return;

            // Batteries.Init runs only when no provider is already set, so a provider the host
            // configured earlier is kept.
            if (!HasProvider())
                SQLitePCL.Batteries.Init();

            // Touch one entrypoint so the native provider is exercised before the first
            // normal SQLite operation runs.
            SQLitePCL.raw.sqlite3_libversion_number();
            Volatile.Write(ref _initialized, 1);
        }
    }

    private static bool HasProvider()
    {
        try
        {
            SQLitePCL.raw.sqlite3_libversion_number();
            return true;
        }
        catch (Exception ex) when (IsMissingProvider(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// A missing provider is recognized by its message text. Any other exception from the probe
    /// propagates.
    /// </summary>
    private static bool IsMissingProvider(Exception ex) =>
        ex.Message.Contains(MissingProviderMessage, StringComparison.Ordinal);
}
