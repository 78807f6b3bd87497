// Stand-in for the Steam client API (SteamClient, SteamUGC, SteamApps): the Steam client is a host
// program that can't run here, so these members answer from the Workshop catalogue named by
// STEAMWORKS_CATALOGUE and the state file beside it (see LocalSteam).
namespace Steamworks;

public static class SteamClient
{
    // True between a successful Init and Shutdown.
    public static bool IsValid => LocalSteam.Current != null;

    // Throws when no usable catalogue is set, as the real client does when Steam is not running.
    // Results always arrive through RunCallbacks, as with asyncCallbacks false.
    public static void Init(uint appid, bool asyncCallbacks = true) => LocalSteam.Start(appid);

    public static void RunCallbacks() => LocalSteam.Current?.RunCallbacks();

    // Drains the callback queue first, then invalidates.
    public static void Shutdown() => LocalSteam.Stop();
}

public static class SteamUGC
{
    public static bool Download(ulong fileId, bool highPriority = false) => LocalSteam.Get().Download(fileId);
}

public static class SteamApps
{
    public static void MarkContentCorrupt(bool missingFilesOnly) => LocalSteam.Get().MarkContentCorrupt(missingFilesOnly);
}
