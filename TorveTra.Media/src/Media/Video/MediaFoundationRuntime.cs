using Vortice.MediaFoundation;

namespace TorveTra.Media.Video;

/// <summary>
///     The Media Foundation platform must be started before any source reader or transform touches it — this is all
///     that lifetime is here, once per process
/// </summary>
public static class MediaFoundationRuntime
{
    private static int s_started;
    public static void Start()
    {
        // Only the first caller starts the platform; later and concurrent callers return at once.
        // A failed start is not retried, since the flag is already set.
        if (Interlocked.Exchange(ref s_started, 1) == 0)
        {
            MediaFactory.MFStartup().CheckError();
        }
    }
}
