/*
 * Harmony prefix on Smelter.OnAddFuel that, when the plugin is active and cooking is on, replaces
 * the vanilla fuel insert with StationTransfer.Fuel; otherwise the original runs.
 */
using HarmonyLib;

namespace ReliableCrafting;

[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
internal static class SmelterFuelPatch
{
    private static bool Prefix(Smelter __instance, Humanoid __1, ItemDrop.ItemData? __2, ref bool __result, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        var plugin = Plugin.Instance; var player = __1 as Player;
        // Checked before the Active and Cooking tests, so RefuseFaultedInput blocks fuelling with
        // a false result even where the plugin would otherwise defer.
        if (__instance.m_fuelItem != null && __instance.m_maxFuel > 0 && plugin != null && plugin.RefuseFaultedInput(player)) { __result = false; return false; }
        if (plugin == null || !plugin.Active(player) || !plugin.Cooking.Value || __instance.m_fuelItem == null || __instance.m_maxFuel <= 0) return true;
        try { return StationTransfer.Fuel(__instance, player, __2, __instance.m_fuelItem, __instance.m_maxFuel, ref __result); }
        catch (System.Exception exception) { plugin.Fault(exception); __result = false; return false; }
    }
}
