/*
 * Harmony prefixes on Agent that work with Main.zaWarudo. While it is set, calling Mount switches
 * the mount agent's controller to AI, and Die is skipped: its arguments are queued in
 * Main.agentsToDie so Main can replay them when time resumes. The Tick prefix returns true in
 * every case, so the original Tick always runs.
 */
using HarmonyLib;
using TaleWorlds.MountAndBlade;

namespace ZaWarudo
{
    [HarmonyPatch(typeof(Agent))]
    internal class AgentPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("Tick")]
        public static bool TickPreFix(Agent __instance)
        {
            if (Main.zaWarudo)
            {
                if (__instance.IsMainAgent) return true;
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch("Mount")]
        public static bool MountPreFix(Agent mountAgent)
        {
            if (Main.zaWarudo)
            {
                mountAgent.Controller = Agent.ControllerType.AI;
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch("Die")]
        public static bool DiePreFix(Agent __instance, Blow b, Agent.KillInfo overrideKillInfo = Agent.KillInfo.Invalid)
        {
            if (Main.zaWarudo)
            {
                Main.agentsToDie.Add(new Main.AgentToDie(__instance, b, overrideKillInfo));
                // Returning false skips the original Die. Main clears zaWarudo before replaying
                // the queue, so the replayed call passes through here.
                return false;
            }
            return true;
        }
    }
}
