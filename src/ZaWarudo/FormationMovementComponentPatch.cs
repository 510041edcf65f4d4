/*
 * While Main.zaWarudo is set, this prefix returns false so the original AdjustSpeedLimit is
 * skipped. Otherwise the original runs unchanged.
 */
using HarmonyLib;
using TaleWorlds.MountAndBlade;

namespace ZaWarudo
{
    [HarmonyPatch(typeof(FormationMovementComponent))]
    internal class FormationMovementComponentPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("AdjustSpeedLimit")]
        private static bool AdjustSpeedLimitPreFix(FormationMovementComponent __instance)
        {
            if (Main.zaWarudo)
                return false;

            return true;
        }
    }
}
