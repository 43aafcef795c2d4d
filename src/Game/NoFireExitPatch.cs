using HarmonyLib;

namespace LCF.Game;

/// <summary>
/// While the no_fire_exit rule is on, only the main entrance (entranceId 0)
/// teleports; every other entrance is blocked.
/// </summary>
[HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
internal static class NoFireExitPatch
{
    /// <summary>
    /// Returning false skips TeleportPlayer, so a blocked entrance does nothing. Outside an active
    /// game, every entrance works.
    /// </summary>
    private static bool Prefix(EntranceTeleport __instance)
    {
        return !GameDirector.Active
            || !GameDirector.S.Has("no_fire_exit")
            || __instance.entranceId == 0;
    }
}
