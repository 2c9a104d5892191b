// Stand-in for the FastConnect API: it records the number of reconnects in progress that it is
// given, where the real API would tell the session client engine.
namespace FastConnectAPISupport
{
    public static class FastConnectSupport
    {
        public static int ReconnectsInProgress { get; private set; }

        public static void InitialiseFcIsReconnectInProgressSessionSupport(int sessionCount)
        {
            ReconnectsInProgress = sessionCount;
        }
    }
}
